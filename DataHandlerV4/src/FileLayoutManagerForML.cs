/*
 * Derives each per-list file path by joining the port layout's base directory, the mlid and a
 * fixed suffix. Outbox and deleted-message files are split into buckets of 100 message numbers,
 * each named by an 8-digit zero-padded bucket index. Thread files are named by the 8-digit thread
 * id inside mlid/threads, which is created on demand.
 */
using System;


namespace DataHandlerV4
{
	public class FileLayoutManagerForML
	{
		readonly FileLayoutManagerForPort baseLayout;
		readonly string mlid;		

		/// <summary>
		/// Left-pads with zeros cut from an 8-zero string, so a digits value above 8 throws when
		/// padding is needed; values already that long stay unchanged. Example: fmt(12, 8) gives
		/// "00000012".
		/// </summary>
		private static string fmt(int val, int digits)
		{
			string sval = System.Convert.ToString(val);
			if(sval.Length < digits)
			{
				sval = "00000000".Substring(0, digits - sval.Length) + sval;
			}
			return sval;
		}

		public string GetCounterFileName()
		{
			return baseLayout.BaseDirectory + mlid + ".counter.ml4";
		}
		public string GetInboxFileName()
		{
			return baseLayout.BaseDirectory + mlid + ".inbox.ml4";
		}
		public string GetCmdInboxFileName()
		{
			return baseLayout.BaseDirectory + mlid + ".cmdinbox.ml4";
		}
		public string GetReferPatchsFileName()
		{
			return baseLayout.BaseDirectory + mlid + ".refpat.ml4";
		}
		public string GetMessageThreadReverseIndexFileName()
		{
			return baseLayout.BaseDirectory + mlid + ".mtrev.ml4";
		}

		private void checkOutboxCounter(int counter)
		{
			if(counter < 0) throw new InvalidOperationException(
				"負のメッセージ番号に対応するファイル名は生成できません。");
		}

		public string GetOutboxFileName(int counter)
		{
			checkOutboxCounter(counter);
			// Counter 1234 gives bucket 12, so mlid.outbox00000012.ml4 holds 1200 to 1299;
			// LogManager.GetOutboxBaseNumber reverses this by reading the 8 digits and multiplying
			// by 100.
			return baseLayout.BaseDirectory + mlid + ".outbox" + fmt(counter / 100, 8) + ".ml4";
		}
		public string GetDelMsgFileName(int counter)
		{
			checkOutboxCounter(counter);
			return baseLayout.BaseDirectory + mlid + ".delmsg" + fmt(counter / 100, 8) + ".ml4";
		}
		public string GetAllOutboxFileNameWildcard()
		{
			return baseLayout.BaseDirectory + mlid + ".outbox*.ml4";
		}
		public string GetEtcOutboxFileName()
		{
			return baseLayout.BaseDirectory + mlid + ".etcoutbox.ml4";
		}
		public string GetAccessLogFileName() 
		{
			return baseLayout.BaseDirectory + mlid + ".accesslog.ml4";
		}
		public System.IO.DirectoryInfo GetLogDBDirectory()
		{ 
			return new System.IO.DirectoryInfo(
				System.IO.Path.Combine(
				System.IO.Path.Combine(baseLayout.BaseDirectory, mlid), "logs"));
		}
		public string GetBasicInfoFileName()
		{
			return baseLayout.BaseDirectory + mlid + ".basicinfo.ml4";
		}
		/// <summary>
		/// Creates the list directory and its threads subdirectory if missing, so both thread-file
		/// methods touch the disk even when only a name is wanted.
		/// </summary>
		private string getMessageThreadDirectory()
		{
			string dirpath = System.IO.Path.Combine(baseLayout.BaseDirectory, mlid);
			if(System.IO.Directory.Exists(dirpath) == false) 
				System.IO.Directory.CreateDirectory(dirpath);
			string thdirpath = System.IO.Path.Combine(dirpath, "threads");
			if(System.IO.Directory.Exists(thdirpath) == false)
				System.IO.Directory.CreateDirectory(thdirpath);
			return thdirpath;
		}
		public string GetMessageThreadFileName(int messageThreadID)
		{
			return System.IO.Path.Combine(getMessageThreadDirectory(), 
				fmt(messageThreadID, 8) + ".ml4");
		}
		private static bool is8digitString(string s)
		{
			if(s.Length != 8) return false;
			for(int i = 0; i < s.Length; i++)
			{
				if(s[i] < '0' || s[i] > '9') return false;
			}
			return true;
		}
		/// <summary>
		/// True only when the name, after the directory and last extension are removed, is exactly
		/// 8 ASCII digits: "00000042.ml4" passes, "0000004a.ml4" does not.
		/// </summary>
		public static bool IsMessageThreadFileName(string filename)
		{
			return is8digitString(
				System.IO.Path.GetFileNameWithoutExtension(filename));
		}
		public string GetMessageThreadFileNameWildCard()
		{
			// The pattern matches any 8-character name, so IsMessageThreadFileName is still needed
			// to check for digits.
			return System.IO.Path.Combine(getMessageThreadDirectory(), "????????.ml4");
		}
		public FileLayoutManagerForML(FileLayoutManagerForPort baseLayout, string mlid)
		{
			this.baseLayout = baseLayout;
			this.mlid = mlid;
		}
	}
}
