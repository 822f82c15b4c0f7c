/*
 * Opens a FileStream and retries about once a second when an IOException occurs. It makes at most
 * 60 attempts and then gives up with FileShareTimeOutException. The opened stream is exposed
 * through BaseStream.
 */
using System;
using System.IO;

namespace LTSysDef
{
    public class FileStreamWithWait
    {
        /// <summary>
        /// 指定したファイルを開きます。IO 例外が起きた場合
        /// 約 6 0 秒間最大 1 秒おきに繰り返し、それでもだめならタイムアウト例外を起こします。
        /// </summary>
        public FileStreamWithWait(String path, FileMode mode, FileAccess access, FileShare share)
        {
            const Int32 retries = 60;
            Int32 retryCount;
            for (retryCount = 0; retryCount < retries; retryCount++)
            {
                try
                {
                    baseStream = new FileStream(path, mode, access, share);
                }
                catch (FileNotFoundException)
                {
                    // FileNotFoundException derives from IOException, so this clause must come
                    // first. It rethrows at once, without any retry.
                    throw;
                }
                catch (IOException e)
                {
                    FatalErrorManager.NonErrorReport(e.ToString());
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                    continue;
                }
                // Success leaves the loop with retryCount below 60.
                break;
            }
            // retryCount reaches 60 only when all attempts failed.
            if (retryCount == retries)
            {
                throw new FileShareTimeOutException("File Share Time Out: " + path);
            }
        }

        FileStream baseStream;
        public FileStream BaseStream
        {
            get
            {
                return baseStream;
            }
        }
    }
    
}
