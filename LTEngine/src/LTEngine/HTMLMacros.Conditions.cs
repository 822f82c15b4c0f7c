/*
 * Holds several small engine helpers that share no state with one another. HTMLMacros answers
 * named yes/no conditions from a mailing list's or the port's settings, picks a stylesheet URL,
 * and parses integer and flag parameters. ServerErrorRecorder keeps one outcome per list, and
 * ServerErrorManager mails the super admin while holding back identical repeats.
 * ByteCountedOutputStream counts the bytes written through a wrapped stream. LTManual reads page
 * metadata from HTML files in a directory and groups the pages by class, in page order.
 */
using System;
using System.Web;
using System.Xml;
using System.IO;
using System.Collections;
using System.Text;
using System.Security.Cryptography;

using DataHandlerV4;

using LTSysDef;
using LTUtil;

namespace LTEngine
{
	/// <summary>
	/// 出力に関するManager
	/// </summary>
	public partial class HTMLMacros {
		/// <summary>
		/// paramTableをもとにして条件が満たされればtrue, 満たされなければfalse
		/// </summary>
		public bool CheckCondition(string condName, Hashtable paramTable) {
			// Condition names are matched exactly, and each list-based branch looks up the list
			// from paramTable; any name not handled here falls through to false.
			if (condName == "beforecheckall") {
				ML4OneML mldb = myGetOneML(paramTable);
				// Within an enabled beforecheck, the multipart-only flag chooses between this
				// condition and the next one, so at most one of the two is true.
				return mldb.BasicInfoDB.YesNoProperty("beforecheck") && !mldb.BasicInfoDB.YesNoProperty("beforecheckmultipartonly");
			}
			if (condName == "beforecheckmultipartonly") {
				ML4OneML mldb = myGetOneML(paramTable);
				return mldb.BasicInfoDB.YesNoProperty("beforecheck") && mldb.BasicInfoDB.YesNoProperty("beforecheckmultipartonly");
			}
			if (condName == "commandmailenabled") {
				ML4OneML mldb = myGetOneML(paramTable);
				return ! mldb.BasicInfoDB.YesNoProperty("disablecommandmail");
			}
			if (condName == "medit_enabled") {
				ML4OneML mldb = myGetOneML(paramTable);
				return mldb.BasicInfoDB.YesNoProperty("meditenabled");
			}
			if (condName == "have_public_ml") {
				string urlHostName = Util.SafetyGet(paramTable, "URL-HOST-NAME");
				StringBuilder msg = new StringBuilder("");
				// Scans every list and returns true at the first one that is valid for the
				// request's host and marked publicml; having no lists gives false.
				foreach (ML4OneML mldb in contentsObj) {
					if (contentsObj.IsValidHost(mldb, urlHostName) && mldb.BasicInfoDB.YesNoProperty("publicml")) {
						return true;
					}
				}
			
				return false;
			}
			
			// あえて, else branchは作らない.
			return false;
		}

		/*
		  優先順位   ML4OneML.BasicInfoDB.cssurl --> Contents.OnePortDB.cssurl --> null
		*/
		public string GetCssUrl(Hashtable paramTable) {
			ML4OneML mldb = ml3Body.GetOneML(paramTable);
			// When no list is found, or the list's cssurl is an empty string, the port-level value
			// is used instead.
			if (mldb != null) {
				string s = mldb.BasicInfoDB.GetProperty("cssurl");
				if (s.Length > 0) {
					return s;
				}				
			}
			return ml3Body.ContentsObj.OnePortDB.GetProperty("cssurl");
		}

		private class WriteLogParsers {
			/// <summary>
			/// A blank or whitespace-only value keeps defaultValue; text that is not a number
			/// raises WriteLogParsersException with the value HTML-escaped, and an out-of-range
			/// number raises OverflowException, which is not caught here.
			/// </summary>
			public static int IntParser(Hashtable paramTable, string targetName, int defaultValue) {
				int value = defaultValue;
				string valueString = Util.SafetyGet(paramTable, targetName);
				if (valueString.Trim().Length > 0) {
					try {
						value = int.Parse(valueString);
					}
					catch (System.FormatException) {
						throw new ListTeiPublicExceptions.WriteLogParsersException(targetName+"="+Html.PlaneToHtmlForText(valueString) + "を整数として解釈できません。");
					}
				}
				return value;
			}

			public static bool ZeroOneParser(Hashtable paramTable, string targetName, bool defaultValue) {
				bool value = defaultValue;
				string valueString = Util.SafetyGet(paramTable, targetName);
				if (valueString.Trim().Length > 0) {
					try {
						// Any nonzero integer counts as true, so "2" or "-1" give true as well as
						// "1".
						value = (int.Parse(valueString) != 0);
					}
					catch (System.FormatException) {
						throw new ListTeiPublicExceptions.WriteLogParsersException(targetName+"="+Html.PlaneToHtmlForText(valueString) + "を0または1の整数として解釈できません。");
					}
				}
				return value;
			}
		}		
	}

	/// <summary>
	/// BBSがだめだったら, そのまさにその瞬間にエラー出してしまうが, それがない場合に、
	/// エラーをためて, あととりあえず履歴として残すとか言うこと．
	/// </summary>
	public class ServerErrorRecorder {

		// returns whether a success record is found. No record means it is not succeeded.
		public bool IsSucceeded(ML4OneML mldb) {
			// Each list is in one of three states: not recorded means false, recorded with null
			// means succeeded, and recorded with an exception means false.
			if (! table.Contains(mldb)) { return false; }
			return table[mldb]==null;
		}

		public string GetExceptionReport() {
			StringBuilder sb = new StringBuilder();
			// Joins the ToString text of each stored exception, with a blank line after each and
			// successes skipped; the order follows Hashtable enumeration.
			foreach (ML4OneML mldb in table.Keys) {
				if (table[mldb] != null) {
					sb.Append(((Exception)table[mldb]).ToString());
					sb.Append("\r\n\r\n");
				}
			}
			return sb.ToString();
		}
		
		private Hashtable table = new Hashtable();	// hashtable of {ML4OneML, Exception}

		public void SetSucceeded(ML4OneML mldb) {
			// Hashtable.Add throws on a duplicate key, so each list can be recorded only once,
			// whether as a success or as a failure.
			table.Add(mldb, null);
		}

		public void SetException(ML4OneML mldb, Exception ex) {
			table.Add(mldb, ex);
		}
		
	}

	/// <summary>Managing Error Message. For the use of Backup Server.</summary>
	public class ServerErrorManager {
		private const int repeatCount = 100;
		/// <summary>
		/// Sentinel used as the comparison key, so all disk-low messages count as the same message
		/// whatever their bodies say.
		/// </summary>
		private const string specialDiskLowMessage="$$$diskLowMessage$$$";
		private string lastMessage=null;
		private int   lastMessageCount=0;

		private void rawSendAMessage(OnePortDataBase onePortDB, string subject, string body, bool diskLow) {
			// With no SMTP servers, only the body goes to FatalErrorManager and the subject is
			// dropped.
			if (onePortDB.GetSMTPServerList().Count == 0) {
				FatalErrorManager.Report(body);
				return;
			}
			InetMail mail = new InetMail();
			mail.Headers.Add("From"   , onePortDB.GetSuperAdminIDAndPassword().ID);
			mail.Headers.Add("To"     , onePortDB.GetSuperAdminIDAndPassword().ID);
			mail.Headers.Add("Subject", subject);
			mail.Headers.Add("MIME-Version", "1.0");
			mail.Headers.Add("Content-Type", "text/plain; charset=iso-2022-jp");
			mail.Headers.Add("Date", RFC2822.createMailDateFromDate(System.DateTime.Now));
			mail.Body = body;		
			// Under the disk-low condition the mail is sent but not appended to the outbox.
			if (!diskLow) {
				onePortDB.AppendGeneralEtcOutbox(mail);
			}
			MultiSmtp multiSmtp = new MultiSmtp(onePortDB.GetSMTPServerList(), onePortDB.MailServerTimeout());
			multiSmtp.setVerbose(Verbose.Enable);
			ArrayList recipients = new ArrayList();
			recipients.Add(onePortDB.GetSuperAdminIDAndPassword().ID);
			// The super admin ID is both the envelope sender and the only recipient.
			multiSmtp.sendMail(mail.ToTransferSafeInetMail(), onePortDB.GetSuperAdminIDAndPassword().ID, recipients);
			// Polls once a second until every server finishes. An interrupt is only logged, and
			// waiting continues.
			while (true) {
				if (multiSmtp.isAllDone()) break;
				try {
					System.Threading.Thread.Sleep(new System.TimeSpan(System.TimeSpan.TicksPerSecond));
				}
				catch (System.Threading.ThreadInterruptedException ex) {
					Verbose.WriteLine(ex);
				}
			}
			// A server error or any rejected recipient ends in CommunicateException, and a
			// rejection message lists each rejected address on its own line.
			if (multiSmtp.hasError()) {
				throw new ListTeiPublicExceptions.CommunicateException(multiSmtp.getErrMsg());
			}
			ArrayList errors = multiSmtp.getNoSuchUsers();
			if (errors.Count != 0) {
				string message = "Sending A Mail Error: NoSuchUsers: \r\n";
				foreach (object noSuchUser in errors) { message += noSuchUser + "\r\n"; } 
				throw new ListTeiPublicExceptions.CommunicateException(message);
			}
		}

		/// <summary>
		/// clear diskLowMessage state.
		/// </summary>
		public void ClearDiskLowState() {
			// Clearing the key lets the next disk-low message go out at once instead of counting
			// as a repeat.
			if (lastMessage == specialDiskLowMessage) { lastMessage=null; }
		}

		/// <summary>send a message to administrator if needed.</summary>
		public void SendAMessage(OnePortDataBase onePortDB, string subject, string body, bool diskLowCondition, bool diskLowMessage) {
			string compareMessage = body;
			if (diskLowMessage) { compareMessage = specialDiskLowMessage; }
			// Example: the first message is sent with the count at 0, identical calls 2 to 100
			// raise the count to 99 without sending, and call 101 reaches 100, so it sends with
			// the repeat notice and resets. lastMessage is updated before sending, so an exception
			// from the send does not cause a retry for the same text.
			if (lastMessage != compareMessage) {
				lastMessageCount = 0;
				lastMessage = compareMessage;
				rawSendAMessage(onePortDB, subject, body, diskLowCondition);
			} else {
				lastMessageCount ++;
				if (lastMessageCount >= repeatCount) {
					string extendedBody = "下記のメッセージが" + repeatCount.ToString() + "回繰り返されたので報告します。\r\n\r\n";
					lastMessageCount = 0;
					rawSendAMessage(onePortDB, subject, extendedBody + body, diskLowCondition);
				}
			}
		}
	} // class ServerErrorManager

	public delegate void WriteAccessLogEntry (string hostName, string rfc931, string userName, string dateTime, string Request, int httpStatus, int contentLength, Hashtable @params);

	/// <summary> The ByteCountedOutputStream classes counts the output bytes, since it's constructed.</summary>
	public class ByteCountedOutputStream : System.IO.Stream
	{
		override public bool CanRead { get { return false; } }
		override public bool CanWrite { get { return os.CanWrite; } }
		override public bool CanSeek { get { return false; } }
		/// <summary>
		/// Length and Position come from the wrapped stream; they are not the byte counter.
		/// </summary>
		override public long Length { get { return os.Length; } }
		override public long Position {
			get { return os.Position; }
			set { os.Position = value; }
		}
		override public int Read (System.Byte [] buffer, int offset, int count) { throw new System.NotSupportedException("Read not supported"); }
		override public long Seek (long offset, System.IO.SeekOrigin origin) { throw new System.NotSupportedException("Seek not supported"); }
		override public void SetLength (long value) { throw new System.NotSupportedException("SetLength not supported"); }

		private System.IO.Stream os;
		private	long outputBytes;

		public ByteCountedOutputStream(System.IO.Stream os) {
			outputBytes = 0;
			this.os = os;
		}

		override public void Close() {
			os.Close();
		}
		override public void Flush() {
			os.Flush();
		}
		/// <summary>
		/// The count goes up by len only after the wrapped Write returns, so a write that throws
		/// leaves the count unchanged.
		/// </summary>
		override public void Write(byte[] b, int off, int len) {
			os.Write(b, off, len);
			outputBytes += len;
		}
		public void WriteByte(int b) {
			os.WriteByte((byte)b);
			outputBytes++;
		}
		/// <summary>
		/// Routes through the int overload so each byte is counted exactly once.
		/// </summary>
		override public void WriteByte(byte b) {
			WriteByte((int)b);
		}
		/// <summary>
		/// Starts a new count from zero; otherwise the count runs from construction.
		/// </summary>
		public virtual void resetCounter() {
			outputBytes = 0;
		}
		public virtual long getOutputBytes() {
			return outputBytes;
		}
	}//end ByteCountedOutputStream

	/// <summary>
	/// 一つの文書ファイルのタイトル、ページタイトル、ページ順序を持つ構造体です。
	/// </summary>
	public class DocumentItem : System.IComparable {
		public readonly string FileTitle;
		public readonly string Title;
		public readonly int    SortingOrder;
		public int CompareTo(object obj) {
			// Sorts ascending by SortingOrder; items with equal order may come out in any order,
			// since ArrayList.Sort is not stable.
			return SortingOrder - ((DocumentItem)obj).SortingOrder;
		}
		public DocumentItem(string fileTitle, string title, int sortingOrder) {
			FileTitle = fileTitle;
			Title = title;
			SortingOrder = sortingOrder;
		}
	}
	
	/// <summary>
	/// ページ順序を持つ、ファイルのリストです。
	/// </summary>
	public class LTManual { 
		private const string xmlns = "http://www.sellavio.co.jp/xmlns/ltmacro/";
		private const string xmlnsXHTML = "http://www.w3.org/1999/xhtml";
		private System.Collections.Hashtable classList = new System.Collections.Hashtable();

		public LTManual(string wwwDirectory) {
			// Only the top directory is searched. Files with no namespaced document element or no
			// XHTML title are skipped. A document element with no class attribute, or an order
			// attribute that is not an integer, makes the constructor throw.
			string[] files = System.IO.Directory.GetFiles(wwwDirectory, "*.html");
			foreach (string file in files) {
				System.Xml.XmlDocument xmlDoc = DOMLoad.FromFile(file);
				XmlNodeList documentElementNodes = xmlDoc.GetElementsByTagName("document", xmlns);
				if (documentElementNodes.Count == 0) { continue; }
				string className = documentElementNodes[0].Attributes["class"].Value;
				// Pages without an order attribute get 100, so explicitly ordered pages below 100
				// come first.
				int sortingOrder = 100;
				XmlAttribute orderAttr = documentElementNodes[0].Attributes["order"];
				if (orderAttr != null) {
					sortingOrder = int.Parse(orderAttr.Value.Trim());
				}
				XmlNodeList titleNodes = xmlDoc.GetElementsByTagName("title", xmlnsXHTML);
				if (titleNodes.Count == 0) { continue; }
				string title = titleNodes[0].InnerText;
				add(className, System.IO.Path.GetFileName(file), title, sortingOrder);
			}
			// Sorting is done once, after all files are loaded, so each per-class list is already
			// in order when it is returned.
			sortLists();
		}

		private void add(string className, string fileTitle, string title, int sortingOrder) {
			// Creates the per-class list when the first page of that class is added.
			if (classList[className] == null) {
				classList.Add(className, new System.Collections.ArrayList());
			}
			((System.Collections.ArrayList)classList[className]).Add(new DocumentItem(fileTitle, title, sortingOrder));
		}

		private void sortLists() {
			foreach (string className in classList.Keys) {
				System.Collections.ArrayList arrayList = ((System.Collections.ArrayList)classList[className]);
				arrayList.Sort();
			}
		}

		public System.Collections.ArrayList GetDocumentItemList(string className) {
			// Returns null for a class name that no page used.
			return (System.Collections.ArrayList)classList[className];
		}
		
	} // LTManual

	internal class JISAutoDetect
	{
		internal static System.String checkArray(sbyte[] ar, int off, int len)
		{
			// Returns "UTF-8" for any input; the array arguments are not read.
			return "UTF-8";
		}
	} // class JISAutoDetect
	
} // namespace LTEngine
