/*
 * IOException raised by FileStreamWithWait when a file stays locked through every retry.
 */
namespace LTSysDef
{
	/// <summary>
	/// FileShareTimeOutException の概要の説明です。
	/// </summary>
	public class FileShareTimeOutException : System.IO.IOException
	{
		public FileShareTimeOutException( string s ) :
			base( s )
		{}
	}
}
