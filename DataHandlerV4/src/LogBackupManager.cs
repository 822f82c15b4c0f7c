/*
 * Rotates a log file once it grows past a size limit by renaming it to its own name with an
 * 8-digit extension one above the highest existing backup. On request, every numbered backup but
 * the highest is deleted. All work runs under a lock on the type, so callers in one process take
 * turns.
 */
using System.IO;

namespace DataHandlerV4
{
	public class LogBackupManager
	{
		private static bool isPeriodPlus8digitString(string s)
		{
			if(s.Length != 9) return false;	
			if(s[0] != '.') return false;	
			for(int i = 1; i < s.Length; i++)
			{
				if(s[i] < '0' || s[i] > '9') return false;
			}
			return true;
		}
		public static bool IsBackupFile(string fullpath)
		{
			return isPeriodPlus8digitString(Path.GetExtension(fullpath));
		}
		private static string[] getBackupPaths(string fullpath)
		{
			// The pattern name.* also matches the live log and other extensions, so callers filter
			// with isPeriodPlus8digitString.
			return Directory.GetFiles(Path.GetDirectoryName(fullpath), 
				Path.GetFileNameWithoutExtension(fullpath) + ".*"); 
		}
		private static int getLastBackupNumber(string fullpath)
		{
			string[] paths = getBackupPaths(fullpath);
			// Starting at -1 makes the first backup number 00000000.
			int lastnum = -1;
			foreach(string path in paths)
			{
				string ext = Path.GetExtension(path);
				if(isPeriodPlus8digitString(ext))
				{
					int n = int.Parse(ext.Substring(1));
					if(n > lastnum) lastnum = n;
				}
			}
			return lastnum;
		}
		private static void removeWithoutNewOne(string fullpath)
		{
			string[] paths = getBackupPaths(fullpath);
			int lastnum = getLastBackupNumber(fullpath);
			foreach(string path in paths)
			{
				string ext = Path.GetExtension(path);
				if(isPeriodPlus8digitString(ext))
				{
					int n = int.Parse(ext.Substring(1));
					if(n != lastnum) File.Delete(path);
				}
			}
		}
		public static void BackupAndRemoveLogs(string fullpath, bool removeRequest, long standardSize)
		{
			lock(typeof(LogBackupManager))
			{
				if(removeRequest) 
					removeWithoutNewOne(fullpath);

				if(File.Exists(fullpath) == false) return;
				if(new FileInfo(fullpath).Length <= standardSize) return;

				int lastnum = getLastBackupNumber(fullpath);
				// Example: "app.log" with backup "app.00000003" becomes "app.00000004"; the ".log"
				// extension is replaced, not kept.
				string newBackupPath = Path.ChangeExtension(fullpath, 
					string.Format("{0:d8}", lastnum + 1));
				File.Move(fullpath, newBackupPath);
				if(removeRequest)
					removeWithoutNewOne(fullpath);
			}
		}	
	}
}
