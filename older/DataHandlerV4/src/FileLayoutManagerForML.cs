/*
 * Builds the paths of one list's data under a port's base directory, with every name starting with
 * mlid. Plain files sit directly in the base directory, and per-list folders such as logs and
 * threads sit in base/mlid. Numbered names use fmt's zero padding, and the thread-path methods
 * create their folders on demand.
 */
using System;
using System.IO;

namespace DataHandlerV4
{
	/// <summary>
	/// MLのデータ配置に関わる定数などはここに集める
	/// </summary>
	public class FileLayoutManagerForML
	{
		readonly FileLayoutManagerForPort baseLayout;
		readonly string mlid;

		// このクラス限定
		static string fmt (int val, int digits)
		{
			// Left-pads with zeros to the given number of digits, e.g. fmt(42, 8) gives
			// "00000042". Longer values come back whole. A short value with more than 8 digits
			// requested would overrun the pad string and throw.
			string ret = System.Convert.ToString (val);
			if (ret.Length < digits)
				ret = "00000000".Substring (0, digits - ret.Length) + ret;
			return ret;
		}
		
		public string GetCounterFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".counter.ml4";
		}
		public string GetInboxFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".inbox.ml4";
		}
		public string GetCmdInboxFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".cmdinbox.ml4";
		}
		public string GetReferPatchsFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".refpat.ml4";
		}
		public string GetMessageThreadReverseIndexFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".mtrev.ml4";
		}
		private void checkOutboxCounter (int counter)
		{
			if (counter < 0)
				throw new InvalidOperationException ("負のメッセージ番号に対応するファイル名は生成できません。");
		}
		public string GetOutboxFileName (int counter)
		{
			checkOutboxCounter (counter);
			// Each outbox file covers a block of 100 message numbers: counter 12345 maps to block
			// 123, i.e. mlid.outbox00000123.ml4, and numbers 0 to 99 share block 0.
			return baseLayout.BaseDirectory + mlid + ".outbox" + fmt (counter / 100, 8) + ".ml4";
		}
		public string GetDelMsgFileName (int counter)
		{
			checkOutboxCounter (counter);
			return baseLayout.BaseDirectory + mlid + ".delmsg" + fmt (counter / 100, 8) + ".ml4";
		}
		public string GetAllOutboxFileNameWildcard ()
		{
			return baseLayout.BaseDirectory + mlid + ".outbox*.ml4";
		}
		public string GetEtcOutboxFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".etcoutbox.ml4";
		}
		public string GetAccessLogFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".accesslog.ml4";
		}
		public System.IO.DirectoryInfo GetLogDBDirectory ()
		{
			// Only builds the DirectoryInfo for base/mlid/logs; no folder is created here.
			return new System.IO.DirectoryInfo (Path.Combine (Path.Combine (baseLayout.BaseDirectory, mlid), "logs"));
		}
		public string GetBasicInfoFileName ()
		{
			return baseLayout.BaseDirectory + mlid + ".basicinfo.ml4";
		}
		/// <summary>
		/// Creates base/mlid and base/mlid/threads if missing, so both GetMessageThreadFileName and
		/// the wildcard getter have this side effect.
		/// </summary>
		private string getMessageThreadDirectory ()
		{
			string mldir = Path.Combine (baseLayout.BaseDirectory, mlid);
			if (!Directory.Exists (mldir))
				Directory.CreateDirectory (mldir);
			
			string dir = Path.Combine (mldir, "threads");
			if (!Directory.Exists (dir))
				Directory.CreateDirectory (dir);
			return dir;
		}
		public string GetMessageThreadFileName (int messageThreadID)
		{
			return Path.Combine (getMessageThreadDirectory(), fmt (messageThreadID, 8) + ".ml4");
		}
		private static bool is8digitString (string s)
		{
			if (s.Length != 8)
				return false;
			for (int i = 0; i < s.Length; i++)
				if (s[i] < '0' || s[i] > '9')
					return false;
			return true;
		}
		public static bool IsMessageThreadFileName (string filename)
		{
			// Checks only the name without directory and extension: 00000042.ml4 passes, while
			// 0042.ml4 and 0000004a.ml4 do not.
			return is8digitString (Path.GetFileNameWithoutExtension(filename));
		}
		public string GetMessageThreadFileNameWildCard ()
		{
			return Path.Combine (getMessageThreadDirectory(), "????????.ml4");
		}

		public FileLayoutManagerForML (FileLayoutManagerForPort baseLayout, string mlid)
		{
			this.baseLayout = baseLayout;
			this.mlid = mlid;
		}
	}
}
