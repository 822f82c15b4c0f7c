/*
 * Holds the port-wide base directory, given a trailing separator when it lacks one, and joins
 * shared file names onto it by plain concatenation.
 */
namespace DataHandlerV4
{
	public class FileLayoutManagerForPort
	{
		readonly string baseDirectory;

		public string BaseDirectory 
		{
			get
			{
				return baseDirectory;
			}
		}

		public string BaseDrive
		{
			get
			{
				//とりあえずドライブ名を返す。
				//UNIXなら空文字列を返す。
				if(baseDirectory.Length < 2) return "";
				// A colon as the second character marks a drive: "C:\data\" gives "C:", while
				// "/var/ml/" gives an empty string.
				if(baseDirectory[1] != ':') return "";
				return baseDirectory.Substring(0, 2);
			}
		}

		public string GetOtherEtcOutboxFileName()
		{
			return baseDirectory + "etcoutbox.ml4";
		}
		public string GetOtherAccessLogFileName()
		{
			return baseDirectory + "other_accesslog.ml4";
		}
		public string GetSystemDefFileName()
		{
			return baseDirectory + "systemdef.ml4";
		}
		public string GetAllBasicInfoFileNameWildcard()
		{
			return baseDirectory + "*.basicinfo.ml4";
		}

		public FileLayoutManagerForPort(string baseDirectory)
		{
			// An empty directory stays empty, so names built from it are relative.
			if(baseDirectory.Length > 0 && 
				baseDirectory[baseDirectory.Length - 1] != System.IO.Path.DirectorySeparatorChar)
			{
				baseDirectory += System.IO.Path.DirectorySeparatorChar;
			}
			this.baseDirectory = baseDirectory;
		}
	}
}
