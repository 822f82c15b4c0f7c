/*
 * Holds one port's base directory and derives the port-wide files (systemdef, etcoutbox, other
 * access log) and a wildcard matching every list's basicinfo file. The constructor adds a trailing
 * separator so that the getters can append names directly.
 */
namespace DataHandlerV4
{
	/// <summary>
	/// １つのポートを担当するサーバーのファイル配置を管理します。
	/// </summary>
	public class FileLayoutManagerForPort
	{
		private readonly string baseDirectory;
		public string BaseDirectory { get { return baseDirectory; } }
		/// <summary>
		/// Returns a drive prefix such as C: when the second character is a colon, otherwise an
		/// empty string.
		/// </summary>
		public string BaseDrive {
			get {
				if (baseDirectory.Length < 2)
					return "";
				if (baseDirectory[1] != ':')
					return "";
				return baseDirectory.Substring (0, 2);
			}
		}
		public string GetOtherEtcOutboxFileName ()
		{
			return baseDirectory + "etcoutbox.ml4";
		}
		public string GetOtherAccessLogFileName ()
		{
			return baseDirectory + "other_accesslog.ml4";
		}
		public string GetSystemDefFileName ()
		{
			return baseDirectory + "systemdef.ml4";
		}
		public string GetAllBasicInfoFileNameWildcard ()
		{
			return baseDirectory + "*.basicinfo.ml4";
		}
		public FileLayoutManagerForPort (string baseDirectory)
		{
			if (baseDirectory.Length > 0 && baseDirectory[baseDirectory.Length - 1] != System.IO.Path.DirectorySeparatorChar)
				baseDirectory = baseDirectory + System.IO.Path.DirectorySeparatorChar;
			this.baseDirectory = baseDirectory;
		}
	}

}
