/*
 * Opens a FileStream, retrying once a second for up to 60 attempts while opening fails with an
 * IOException such as a sharing violation; callers take the open stream from BaseStream.
 */
using System;
using System.IO;
using System.Threading;

namespace LTSysDef
{
	/// <summary>
	/// FileStreamWithWait の概要の説明です。
	/// </summary>
	public class FileStreamWithWait
	{
		private FileStream baseStream;
		public FileStream BaseStream{ get{ return this.baseStream; } }
		
		public FileStreamWithWait( string path, FileMode mode, FileAccess access, FileShare share )
		{
			for( int i = 0; i < 60; i++ )
			{
				try
				{
					this.baseStream = new FileStream( path, mode, access, share );
				}
				catch( FileNotFoundException )
				{
					// A missing file fails at once rather than being retried.
					throw;
				}
				catch( DirectoryNotFoundException )
				{
					// So does a missing folder.
					throw;
				}
				catch( IOException ex )
				{
					FatalErrorManager.NonErrorReport(ex.ToString());
					Thread.Sleep( TimeSpan.FromSeconds( 1.0 ) );
					continue;
				}
				return;
			}
			throw new FileShareTimeOutException( "File Share Time Out: " + path );
		}
	}
}
