/*
 * Holds the installation's base directory, ending in the directory separator unless it is empty,
 * plus the www directory and the mime_types.txt path derived from it.
 */
namespace DataHandlerV4
{
	/// <summary>
	/// インストールされているファイルを操作する
	/// </summary>
	public class FileLayoutManagerForInstalled
	{
		private readonly string baseDirectory;
		private readonly string wwwDirectory;
		public string BaseDirectory { get { return baseDirectory; } }
		public string GetWWWDirectory ()
		{
			return wwwDirectory;
		}
		public string GetMimeTypeFileName ()
		{
			return baseDirectory + "mime_types.txt";
		}
		public FileLayoutManagerForInstalled (string baseDirectory, string wwwDirectory)
		{
			if (baseDirectory.Length > 0 && baseDirectory[baseDirectory.Length - 1] != System.IO.Path.DirectorySeparatorChar)
				baseDirectory = baseDirectory + System.IO.Path.DirectorySeparatorChar;
			this.baseDirectory = baseDirectory;
			if (wwwDirectory == string.Empty)
				this.wwwDirectory = baseDirectory + "www";
			else
				this.wwwDirectory = wwwDirectory;
		}
	}
}
