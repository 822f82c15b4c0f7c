/*
 * Maps port numbers to data subfolders named like LTPort[8080] under DataManager's root. It parses
 * names back to numbers, lists and checks existing ports, and moves a port's folder into a
 * numbered backup. Each call re-reads the root path.
 */
using System;
using System.IO;

namespace LTSysDef
{
	public class PortDirectoryHandler
	{
		const string header = "LTPort";
		const string numberOpen = "[";
		const string numberClose = "]";

		/// <summary>
		/// Reads the text between the first [ and first ]; "LTPort[12]" gives 12, while a missing
		/// bracket, empty brackets, ] before [, or non-numeric text give -1.
		/// </summary>
		public static int GetPortNumberFromListTeiServiceName(string name)
		{
			int openIndex = name.IndexOf(numberOpen);
			int closeIndex = name.IndexOf(numberClose);

			if (openIndex < 0) return -1;
			if (closeIndex < 0) return -1;
			if (closeIndex - openIndex <= 1) return -1;

			try
			{
				return int.Parse(name.Substring(openIndex + 1, closeIndex - openIndex - 1));
			}
			catch (FormatException)
			{
				return -1;
			}
			catch (OverflowException)
			{
				return -1;
			}
		}
		/// <summary>
		/// Needs the LTPort prefix and a positive number, so LTPort[0] is rejected.
		/// </summary>
		public static bool IsListTeiServiceName(string name)
		{
			if (!name.StartsWith(header)) return false;
			if (GetPortNumberFromListTeiServiceName(name) <= 0) return false;
			return true;
		}

		public static string CreateListTeiServiceName(int portNumber)
		{
			return header + numberOpen + portNumber.ToString() + numberClose;
		}

		public static bool IsCreatedPortNumber(int portNumber)
		{
			// The wildcard only pre-filters; each name is still fully checked.
			DirectoryInfo[] dirs = DataManager.DataRootDirectory.GetDirectories(header + "*");
			foreach (DirectoryInfo dir in dirs)
			{
				if (!IsListTeiServiceName(dir.Name)) continue;
				if (portNumber == GetPortNumberFromListTeiServiceName(dir.Name)) return true;
			}
			return false;
		}
		public static int[] GetPorts()
		{
			System.Collections.ArrayList ret = new System.Collections.ArrayList();
			string[] dirs = Directory.GetDirectories(DataManager.DataRootDirectory.FullName);
			foreach (string dir in dirs)
			{
				string name = Path.GetFileName(dir);

				if (IsListTeiServiceName(name))
				{
					ret.Add(GetPortNumberFromListTeiServiceName(name));
				}
			}
			// Ports come back in the order the directory listing gives, unsorted.
			return (int[])ret.ToArray(typeof(int));
		}

		public static void BackupPortFiles(int portNumber)
		{
			string name = CreateListTeiServiceName(portNumber);

			string path = Path.Combine(DataManager.DataRootDirectory.FullName, name);
			string backupPath = Path.Combine(DataManager.DataRootDirectory.FullName, "deleted");
			if (!Directory.Exists(backupPath))
			{
				Directory.CreateDirectory(backupPath);
			}
			// Tries name_backup_0, _1 and so on under "deleted", moving the folder to the first
			// unused name so earlier backups are kept.
			int i = 0;
			while (true)
			{
				string dst = Path.Combine(backupPath, name + "_backup_" + i.ToString());
				if (!Directory.Exists(dst))
				{
					Directory.Move(path, dst);
					return;
				}
				i++;
			}
		}
	}
}
