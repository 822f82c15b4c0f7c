/*
 * Sends fatal-error messages to one destination that all callers share. SetMethod chooses the
 * destination, and the Application event log is the default. With NONE, Report does nothing.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace LTSysDef
{
    public class FatalErrorManager
    {
        private static EFatalErrorMethod method = EFatalErrorMethod.EVENT_LOG; //初期化
        private const string eventSourceName = "ListTei4";
        private const string eventLogName = "Application";

        public static void SetMethod(EFatalErrorMethod met)
        {
            method = met;
        }

        public static void Report(string msg)
        {
            switch (method)
            {
                case EFatalErrorMethod.CONSOLE:
                    Console.WriteLine(msg);
                    break;
                case EFatalErrorMethod.EVENT_LOG:
                    using (EventLog el = new EventLog())
                    {
                        el.Source = eventSourceName;
                        el.Log = eventLogName;
                        // The text is cut to its first 4096 characters, and a note gives the
                        // number removed. For example, a 5000-character message keeps 4096
                        // characters and reports 904 removed.
                        if (msg.Length > 4096)
                        {
                            msg = string.Format("{0}\r\n\r\n\r\nメッセージが長すぎるため末尾の{1}文字を削除",
                                msg.Substring(0, 4096),
                                msg.Length - 4096);
                        }
                        el.WriteEntry(msg, EventLogEntryType.Warning);
                    }
                    break;
                case EFatalErrorMethod.MESSAGE_BOX:
                    MessageBox.Show(msg);
                    break;
                case EFatalErrorMethod.EXCEPTION:
                    // With EXCEPTION, the caller's flow stops here.
                    throw new LTFatalErrorException(msg);
            }
        }

        /// <summary>
        /// FileStreamWithWait calls this for each failed attempt; its body is empty, so those
        /// messages go nowhere.
        /// </summary>
        public static void NonErrorReport(string msg)
        {
        }
    }
}
