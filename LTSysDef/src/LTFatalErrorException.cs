/*
 * Exception that FatalErrorManager.Report throws when the method is EXCEPTION.
 */
using System;

namespace LTSysDef
{
    /// <summary>
    /// 許容できないエラーが発生したことを通知する例外
    /// </summary>
    public class LTFatalErrorException : Exception
    {
        public LTFatalErrorException() { }

        public LTFatalErrorException(string msg) : base(msg) { }

        public LTFatalErrorException(string msg, Exception ex) : base(msg, ex) { }
    }
}
