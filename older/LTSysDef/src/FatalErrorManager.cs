/*
 * Sends fatal error text to one process-wide destination chosen by SetMethod, which defaults to
 * the Windows event log; NONE drops messages.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace LTSysDef
{
	public enum EFatalErrorMethod { NONE, CONSOLE, EVENT_LOG, MESSAGE_BOX }

	public class FatalErrorManager
	{
		static EFatalErrorMethod method = EFatalErrorMethod.EVENT_LOG;
		const string eventSourceName = "ListTei4";
		const string eventLogName = "Application";

		public static void SetMethod(EFatalErrorMethod met)
		{
			method = met;
		}

		public static void Report(string msg)
		{
			switch (method)
			{
				case EFatalErrorMethod.NONE: return;
				case EFatalErrorMethod.CONSOLE:
					System.Console.WriteLine(msg);
					break;
				case EFatalErrorMethod.EVENT_LOG:
					using (EventLog log = new EventLog())
					{
						log.Source = eventSourceName;
						log.Log = eventLogName;
						// Text over 4096 characters keeps its first 4096 and gains a note of how many
						// trailing characters were removed, e.g. 5000 keeps 4096 and reports 904.
						if (msg.Length > 4096)
						{
							msg = string.Format("{0}\r\n\r\n\r\nメッセージが長すぎるため末尾の{1}文字を削除", msg.Substring(0, 4096), msg.Length - 4096);
						}
						// Written as a warning under source ListTei4 in the Application log.
						log.WriteEntry(msg, EventLogEntryType.Warning);
					}
					break;
				case EFatalErrorMethod.MESSAGE_BOX:
					MessageBox.Show(msg);
					break;
			}
		}
		/*
		 * 2006/08/28 追加
		 */
		public static void NonErrorReport(string msg)
		{

		}
	}
}
