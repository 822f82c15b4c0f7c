/*
 * Stores the installation base directory, given a trailing separator if it lacks one, and the web
 * directory, which defaults to base plus "www" only when exactly an empty string is passed: with
 * separator '/', "/opt/app" gives "/opt/app/www".
 */
namespace DataHandlerV4
{
	public class FileLayoutManagerForInstalled
	{
		readonly string baseDirectory;
		readonly string wwwDirectory;

		public string BaseDirectory 
		{
			get
			{
				return baseDirectory;
			}
		}

		public string GetWWWDirectory()
		{
			return wwwDirectory;
		}

		public string GetMimeTypeFileName()
		{
			return BaseDirectory + "mime_types.txt";
		}

		public FileLayoutManagerForInstalled(
			string baseDirectory,
			string wwwDirectory)
		{
			if(baseDirectory.Length > 0 && 
				baseDirectory[baseDirectory.Length - 1] != System.IO.Path.DirectorySeparatorChar)
			{
				baseDirectory += System.IO.Path.DirectorySeparatorChar;
			}
			this.baseDirectory = baseDirectory;
			if(wwwDirectory == string.Empty)
				this.wwwDirectory = baseDirectory + "www";
			else
				this.wwwDirectory = wwwDirectory;
		}
	}
}
