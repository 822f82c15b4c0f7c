/*
 * Rotates a log file into numbered backups. A backup is a sibling file with the same base name and
 * an extension made of a period and eight digits. When the log is larger than standardSize, it is
 * renamed to the next backup number. A remove request deletes every backup except the
 * highest-numbered one. All of this runs under a lock on the type.
 */
using System.IO;

using ListTeiPublicExceptions;

namespace DataHandlerV4 {
	public class LogBackupManager {
		static bool isPeriodPlus8digitString(string s) {
			if(s.Length != 9) {
				return false;
			}
			if(s[0] != '.') {
				return false;
			}
			for(int i = 1; i < s.Length; i++) {
				if(s[i] < '0' || s[i] > '9') {
					return false;
				}
			}
			return true;
		}

		public static bool IsBackupFile(string fullpath) {
			return isPeriodPlus8digitString(Path.GetExtension(fullpath));
		}

		static string[] getBackupPaths(string fullpath) {
			return Directory.GetFiles(Path.GetDirectoryName(fullpath), Path.GetFileNameWithoutExtension(fullpath) + ".*");
		}

		/// <summary>
		/// バックアップが１つもないときは-1が返る
		/// </summary>
		static int getLastBackupNumber(string fullpath) {
			// With no backups the result is -1, so the first backup gets number 00000000.
			string[] strs = getBackupPaths(fullpath);
			int max = -1;
			foreach(string file in strs) {
				string ex = Path.GetExtension(file);
				if(isPeriodPlus8digitString(ex)) {
					int num = int.Parse(ex.Substring(1));
					if(num > max) {
						max = num;
					}
				}
			}
			return max;
		}

		static void removeWithoutNewOne(string fullpath) {
			string[] strs = getBackupPaths(fullpath);
			int max = getLastBackupNumber(fullpath);
			foreach(string file in strs) {
				string ex = Path.GetExtension(file);
				if(isPeriodPlus8digitString(ex)) {
					int num = int.Parse(ex.Substring(1));
					if(num != max) {
						File.Delete(file);
					}
				}
			}
		}

		public static void BackupAndRemoveLogs(string fullpath, bool removeRequest, long standardSize) {
			lock(typeof(LogBackupManager)) {
				if(removeRequest) {
					removeWithoutNewOne(fullpath);
				}

				if(!File.Exists(fullpath)) {
					return;
				}

				FileInfo info = new FileInfo(fullpath);
				if(info.Length <= standardSize) {
					return;
				}


				int maxnum = getLastBackupNumber(fullpath);
				// Example: with access.00000003 present, access.log becomes access.00000004,
				// because ChangeExtension replaces ".log".
				string newpath = Path.ChangeExtension(fullpath, string.Format("{0:d8}", maxnum + 1));
				File.Move(fullpath, newpath);
				// Running this after the rename leaves only the backup just made.
				if(removeRequest) {
					removeWithoutNewOne(fullpath);
				}
			}
		}
	}
}
