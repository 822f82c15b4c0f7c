/*
 * IOException raised when a file stays unopenable through every retry.
 */
namespace LTSysDef
{
    public class FileShareTimeOutException : System.IO.IOException
    {
        public FileShareTimeOutException(string s) : base(s) { }
    }
}
