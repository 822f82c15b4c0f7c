/*
 * Keeps the port's collection of ML4OneML objects, loaded at construction from every basic-info
 * file in the parameter directory that matches the layout's wildcard. Membership checks, adds and
 * removes take the instance lock. Enumeration runs over a shallow copy, so callers can iterate
 * while lists are added or removed. Removing a list also moves its files into a fresh numbered
 * folder under "deleted".
 */
using System;
using System.IO;
using System.Collections;

namespace DataHandlerV4
{
	/// <summary>
	/// MLのコレクション
	/// </summary>
    public class Contents : IEnumerable
	{
		/// <summary>
		/// Holds ML4OneML objects and is read or changed only under lock(this).
		/// </summary>
		private ArrayList mlList = new ArrayList();

		public readonly OnePortDataBase OnePortDB;
		public readonly FileLayoutManagerForPort FileLayout;
		public readonly string SchemaDirectory;

		public Contents(OnePortDataBase onePortDB, string paramDirectory, string schemaDirectory)
		{
			lock(this)
			{
				FileLayout = new FileLayoutManagerForPort(paramDirectory);
				SchemaDirectory = schemaDirectory;

				OnePortDB = onePortDB;
				// 基本設定ファイルを取り込む
				string[] mlfilelist = Directory.GetFiles(
					paramDirectory,
					Path.GetFileName(FileLayout.GetAllBasicInfoFileNameWildcard()));
				// One ML4OneML is built per matching file, and an exception from any constructor
				// aborts loading the collection.
				foreach(string basicInfoFullPath in mlfilelist)
				{
					mlList.Add(new ML4OneML(basicInfoFullPath, FileLayout, schemaDirectory));
				}
			}
		}

		/// <summary>
		/// リストのコピーを返す。アンマーシャルド。
		/// </summary>
		/// <returns></returns>
		public IEnumerator GetEnumerator()
		{
			// The clone copies only the list, so the enumerator sees a fixed set of the same
			// ML4OneML objects. The lock keeps AddML and RemoveML out while it is copied.
			lock(this)
			{
				return ((ArrayList)mlList.Clone()).GetEnumerator();
			}
		}

		public bool IsVirtualHostName(string host)
		{
			lock(this)
			{
				foreach(ML4OneML mldb in mlList)
				{
					// Compared case-insensitively; a list whose virtualhostname is empty matches
					// only an empty host.
					if(mldb.BasicInfoDB.GetProperty("VIRTUALHOSTNAME").ToUpper() ==  host.ToUpper())
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool IsValidHost(ML4OneML mldb, string host)
		{
			// A list without a virtual host accepts any host that no list claims as its virtual
			// host, while a list with one accepts only that name, ignoring case.
			string virtualhost = mldb.BasicInfoDB.GetProperty("virtualhostname");
			if(virtualhost.Length == 0)
			{
				return !IsVirtualHostName(host);
			}
			else
			{
				return virtualhost.ToUpper().Equals(host.ToUpper());
			}
		}

		public void AddML(ML4OneML mldb)
		{
			lock(this)
			{
				mlList.Add(mldb);
			}
		}

		private void backupMLFiles(string mlid)
		{
			string backupDirectory = Path.Combine(FileLayout.BaseDirectory, "deleted");
			if(!Directory.Exists(backupDirectory))
			{
				Directory.CreateDirectory(backupDirectory);
			}
			string backupSubDirectory;
			int n = 0;
			// Takes the first unused suffix, so repeated deletions of one ID go to _backup_0,
			// _backup_1 and so on.
			for(;; n++)
			{
				backupSubDirectory = Path.Combine(backupDirectory, mlid + "_backup_" + n.ToString());
				if(!Directory.Exists(backupSubDirectory)) break;
			}
			if(!Directory.Exists(backupSubDirectory))
			{
				Directory.CreateDirectory(backupSubDirectory);
			}

			// MLのDBとログアーカイブ  *.ml4, *.数字8つ
			string[] ExtPatterns = {".ml4", ".????????"};
			foreach(string ExtPattern in ExtPatterns)
			{
				// For example, the first pattern becomes the ID, then ".*", then ".ml4", and the
				// second swaps in the eight '?' extension.
				string filePattern = mlid + ".*" + ExtPattern;
				string[] files = Directory.GetFiles(FileLayout.BaseDirectory, filePattern);
				foreach(string fileFrom in files)
				{
					string fileTo = Path.Combine(backupSubDirectory, Path.GetFileName(fileFrom));
					File.Move(fileFrom, fileTo);
				}
			}

			// 送受信アーカイブ
			{
				// The send and receive archive directory, named after the ID, is moved whole.
				string directoryFrom = Path.Combine(FileLayout.BaseDirectory, mlid);
				if(Directory.Exists(directoryFrom))
				{
					Directory.Move(directoryFrom, Path.Combine(backupSubDirectory, mlid));
				}
			}
		}

		public void RemoveML(ML4OneML mldb)
		{
			lock(this)
			{
				// The list leaves the collection before its files are moved, and both steps happen
				// under the same lock.
				mlList.Remove(mldb);
				backupMLFiles(mldb.BasicInfoDB.IDName);
			}
		}
	}
}
