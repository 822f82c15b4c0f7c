/*
 * Serves the mail archive through a log database, a deleted-message database, the thread manager
 * and a patch table of corrected reply links. AppendOutbox always appends a sent mail to the
 * outbox file chosen by its counter, ending the mail with a "." line. Unless the check flag says
 * otherwise, it also records the mail in the log database and in the threads. ReCreateLogs wipes
 * the log database and the threads, then replays every outbox file in name order, splitting on
 * those "." lines and applying recorded deletions again. ReplaceMessageRefer stores a corrected
 * parent in the patch table. GetContentHeader and the replay apply stored patches to each header
 * they read. Purging treats an outbox file as holding the 100 counters that start at the base
 * number taken from its name.
 */
using System;
using System.Collections;
using System.IO;

using LTUtil;
using LTSysDef;
using ListTeiPublicExceptions;

using System.Text;

namespace DataHandlerV4 {
	/// <summary>
	/// LogManagerでのメッセージスレッドは、messageThreadIDとmessageNumberとが一致していれば
	/// スレッドの先頭がmessageNumberのメッセージであることを表します。
	/// </summary>
	public class LogManager {
		/// <summary>
		/// When Invoke returns true, AppendOutbox writes only the outbox file and skips the log
		/// database and the threads.
		/// </summary>
		CheckFlag checkFlagDontCreateLogDirectory;
		LogDataBase logDB;
		FileLayoutManagerForML fileLayout;
		DeletedMessageNumberDataBases deletedMessageNumberDB;
		MessageThreadManager messageThreadManager;
		/// <summary>
		/// Maps a message counter to the counter of its corrected parent, persisted with Update.
		/// </summary>
		ReferPatchs referPatchs;

		/// <summary>
		///  メッセージを生成する際に、同時に送られた親が未到着の子メッセージに、到着した親のメッセージ番号を
		///  反映させます。
		/// </summary>
		private void patchHeader(MailHeaders headers) {
			// A header with no X-Mail-Count, or one that does not parse as a number, is left
			// unchanged, because that count is the key into referPatchs.
			string str = headers["X-Mail-Count"];
			if (str==null || str.Trim().Length == 0) {
				return;
			}

			int count;
			try {
				count = int.Parse(str);
			}catch(FormatException){
				return;
			}
			// Example: with referPatchs[1205] = 1190 and message 1190 present, message 1205's
			// reference is rewritten to 1190's Message-Id. If the patched parent is negative or
			// missing from the log database, the initial empty id is passed instead.
			if (referPatchs.ContainsKey(count)) {
				string id = "";
				int originalMailCounter = referPatchs[count];
				if (originalMailCounter >= 0 && this.logDB.HasMessage(originalMailCounter)) {
					MailHeaders headersOfOriginalMail = logDB.GetContentHeader(originalMailCounter);
					id = headersOfOriginalMail["Message-Id"];
				}
				MessageReferences.ReplaceReferenceMessageNumber(headers, id);
			}
		}

		public string GetAttachedFileLocalPath(int count, int order) {
			return logDB.GetAttachedFileLocalPath(count, order);
		}

		public string GetAttachFileName(int count, int order) {
			return logDB.GetAttachFileName(count, order);
		}

		public MailHeaders GetContentHeader(int count) {
			// Patching on every read means stored corrections take effect for all callers without
			// rewriting the stored message.
			MailHeaders headers = logDB.GetContentHeader(count);
			patchHeader(headers);
			return headers;
		}

		public string GetFirstTextBody(int count) {
			return logDB.GetFirstTextBody(count);
		}

		public MailHeaders GetFirstTextHeader(int count) {
			return logDB.GetFirstTextHeader(count);
		}

		public string GetImportStyleMessage(int count) {
			return logDB.GetImportStyleMessage(count);
		}

		public string GetMainHeader(int count) {
			return logDB.GetMainHeader(count);
		}

		public int GetMinMessageCount() {
			return logDB.GetMinMessageCount();
		}

		public int GetMaxMessageCount() {
			return logDB.GetMaxMessageCount();
		}

		public int GetNumberOfAttachesWithoutFirstText(int count) {
			return logDB.GetNumberOfAttachesWithoutFirstText(count);
		}

		public byte[] GetRawMessage(int count) {
			return logDB.GetRawMessage(count);
		}

		public int[] GetReferencedNumbers(int messageNumber) {
			return logDB.GetReferencedNumbers(messageNumber);
		}

		public int GetNumberOfAttaches(int count) {
			return logDB.GetNumberOfAttaches(count);
		}

		public string GetTypeString(int count, int order) {
			return logDB.GetTypeString(count, order);
		}

		public bool HasMessage(int count) {
			return logDB.HasMessage(count);
		}

		public bool IsFirstTextOrder(int count, int order) {
			return logDB.IsFirstTextOrder(count, order);
		}

		/// <summary>
		/// リファレンスを置き換えただけで何も削除していない以上、self-lockを二重にかけても大丈夫
		/// なはずです。逆に何かを削除しなければならない場合はダメですけれど。
		/// </summary>
		public void reCreateLogs(string mlid, string[] outboxPaths, DeletedMessageNumberDataBases deldb, ReferPatchs referPatchs) {
			// Sorting makes the replay follow file-name order. Each file is read as ISO-8859-1 so
			// that each byte maps to one char and back again. Lines are gathered with CRLF until a
			// "." line ends a message, and text after the last "." is discarded.
			Array.Sort(outboxPaths);

			foreach(string outboxFile in outboxPaths) {
				StringBuilder sb = new StringBuilder();
				StreamReader reader = new StreamReader(outboxFile,MyEncoding.GetEncoding("ISO-8859-1"));
				try {
					while(true) {
						string str = reader.ReadLine();
						if(str == null) {
							break;
						}
						if(str.Equals(".")) {
							byte[] bs = MyEncoding.GetEncoding("ISO-8859-1").GetBytes(sb.ToString());
							TransferSafeInetMail tsmail;
							using(MemoryStream input = new MemoryStream(bs)) {
								tsmail = TransferSafeInetMail.Parse(input, true);
							}

							// The patch is applied before conversion so that the log database and
							// the threads see the corrected parent.
							patchHeader(tsmail.Headers);
							InetMail mail;
							try {
								mail = tsmail.ToInetMail();
							}catch(NotSupportedContentTransferEncodingException exc) {
								mail = new InetMail();
								mail.Headers = (MailHeaders)tsmail.Headers.Clone();
								mail.Headers["Content-Transfer-Encoding"] = "7bit";
								mail.Headers["Content-Type"] = "text/plain; charset=iso-2022-jp";

								StringBuilder sb2 = new StringBuilder();
								sb2.Append("\u3000このメールは扱えないため、変換できませんでした。\r\n");
								sb2.Append("\r\n");
								sb2.Append(exc.ToString());
								sb2.Append("\r\n\r\n");
								sb2.Append(Base64.ToLimitedLengthBase64Text(tsmail.ToString(), CodeConvert.EncodingTransparent, 72));


								mail.Body = sb2.ToString();
							}

							string countstr = mail.Headers["X-Mail-Count"];
							if(countstr != null && countstr.Trim().Length > 0) {
								int counter = int.Parse(countstr);

								appendOutboxRelatedInfo(tsmail, mail, counter, mlid);
								// The log database was wiped, so deletions recorded in deldb are
								// applied again through DeleteMessage.
								if(deldb.IsDeleted(counter)) {
									DeleteMessage(counter, deldb.GetReasonString(counter));
								}
							}

							// A fresh buffer starts the next message.
							sb = new StringBuilder();
						} else {
							sb.Append(str);
							sb.Append("\r\n");
						}
					}
				} finally {
					reader.Close();
				}
			}
		}

		public void ReCreateLogs(string mlid, string[] outboxPaths) {
			// Locks this manager, as its appends and deletions do, then the log database and then
			// the thread manager, which is the order any other code taking these locks should
			// follow. It deletes the log directory recursively and all thread files before the
			// replay rebuilds them.
			lock(this)
			lock(logDB) {
				lock(this.messageThreadManager) {
					logDB.LogDBDirectory.Delete(true);
					messageThreadManager.DeletePermanent();
					reCreateLogs(mlid, outboxPaths, deletedMessageNumberDB, referPatchs);
				}
			}
		}

		/// <summary>
		/// 削除したメッセージは、FileSystemWatcherには通知できないので、FileSystemWatcherを
		/// 使う場合は、LogManagerは、ポーリングしないとならない。
		/// </summary>
		public void DeleteMessage(int messageNumber, string reason) {
			// Records the deletion in the deleted-number database and marks it in the log
			// database. The outbox file keeps the message, which lets a replay delete it again.
			lock(this) {
				deletedMessageNumberDB.Add(messageNumber,reason);
				logDB.DeleteMessage(messageNumber,reason);
			}
		}

		/// <summary>
		/// 削除したメッセージは、FileSystemWatcherには通知できないので、FileSystemWatcherを
		/// 使う場合は、LogManagerは、ポーリングしないとならない。
		/// </summary>
		public bool IsDeletedMessage(int messageNumber) {
			return deletedMessageNumberDB.IsDeleted(messageNumber);
		}

		/// <summary>
		/// Opens the outbox file for this counter in append mode with no sharing. It writes the
		/// transfer-safe form and then "." plus CRLF, the terminator that reCreateLogs splits on.
		/// </summary>
		private void appendOutboxFile(TransferSafeInetMail tsmail, InetMail mail, int counter, string mlid) {
			//wait for other operation
			FileStreamWithWait fsw = new FileStreamWithWait(fileLayout.GetOutboxFileName(counter),
				FileMode.Append, FileAccess.Write, FileShare.None);
		
			try {
				StreamWriter writer = new StreamWriter(fsw.BaseStream,
						MyEncoding.GetEncoding("ISO-8859-1"));

				//count position
				long top = writer.BaseStream.Position;

				//Write mail content
				tsmail.Write(writer, true);
				
				//end stab
				writer.Write(".");
				writer.Write("\r\n");
				writer.Close();

			} finally {
				// Closes the file stream when writing throws before writer.Close is reached.
				fsw.BaseStream.Close();
			}
		}

		private void appendOutboxRelatedInfo(TransferSafeInetMail tsmail, InetMail mail, int counter, string mlid) {
			// The log entry is written first, so the lookup of the parent header below reads from
			// the same database.
			logDB.AppendOutbox(tsmail, mail, counter,mlid);

			MailHeaders referHeader = null;
			int refCount = MessageReferences.GetReferenceMessageNumber(tsmail.Headers,mlid);
			// Only a non-negative reference number is looked up. Otherwise referHeader stays null
			// and the mail starts a new thread.
			if(refCount >= 0) {
				try {
					referHeader = GetContentHeader(refCount);
				}catch(System.IO.FileNotFoundException){
					//参照先のメール番号が古くて、削除されている可能性あり。
				}
			}
			// A referred message that has been purged also leaves referHeader null, so the mail
			// heads its own thread.
			messageThreadManager.AddRefer(tsmail.Headers,referHeader);
		}

		public void AppendOutbox(InetMail mail,int counter,string mlid) {
			lock(this) {
				// The outbox file is written even when the log directory is not to be created, so
				// ReCreateLogs can rebuild the log later.
				TransferSafeInetMail tsmail = mail.ToTransferSafeInetMail();
				appendOutboxFile(tsmail,mail,counter,mlid);
			
				if(!checkFlagDontCreateLogDirectory.Invoke()) {
					appendOutboxRelatedInfo(tsmail,mail,counter,mlid);
				}
			}
		}

		/// <summary>
		/// outboxファイルのフルパスから、削除フラグ管理ファイルのフルパスを取得します。
		/// </summary>
		public static string GetDelMsgFullPath(string outboxFullPath) {
			// Replaces the last "outbox" in the file name with "delmsg" and keeps the directory.
			// Example: "xoutbox12345678.ml4" becomes "xdelmsg12345678.ml4". A name without
			// "outbox" throws.
			string basename = System.IO.Path.GetFileName(outboxFullPath);
			int pos = basename.LastIndexOf("outbox");
			if(pos < 0) {
				throw new System.InvalidOperationException("正しいoutboxファイル名ではありません: " + outboxFullPath);
			}

			string delmsgbasename = basename.Substring(0, pos) + "delmsg" + basename.Substring(pos + "outbox".Length);
			return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outboxFullPath), delmsgbasename);
		}

		/// <summary>
		/// outboxファイルのファイル名から、ベースとなるメール番号を求めます。
		/// </summary>
		public static int GetOutboxBaseNumber(string outboxFullPath) {
			// Parses the 8 characters after the last "outbox" and multiplies them by 100. Example:
			// "xoutbox00000123.ml4" gives 123, so the base number is 12300. A name too short for 8
			// characters, or with text that does not parse, throws InvalidOperationException.
			string basename = System.IO.Path.GetFileName(outboxFullPath);
			int pos = basename.LastIndexOf("outbox");
			if(pos < 0 || pos + "outbox".Length + 8 > basename.Length) {
				throw new System.InvalidOperationException("正しいoutboxファイル名ではありません: " + outboxFullPath);
			}

			string counts;
			try {
				counts = basename.Substring(pos + "outbox".Length, 8);
				return int.Parse(counts) * 100; //日付のみを取得
			} catch(FormatException){
				throw new System.InvalidOperationException("正しいoutboxファイル名ではありません: " + outboxFullPath);
			}
		}

		/// <summary>
		/// MLディレクトリにあるoutboxファイルのFullパス一覧を返します。
		/// ファイル名のフォーマットがあっていない場合には、この一覧に含まれません。
		/// </summary>
		public string[] GetOutboxPaths() {
			// Lists files matching the outbox wildcard, sorts them by name, and keeps only those
			// whose names yield a base number.
			lock(this) {
				string[] arr = Directory.GetFiles(Path.GetDirectoryName(fileLayout.GetAllOutboxFileNameWildcard()),
					Path.GetFileName(fileLayout.GetAllOutboxFileNameWildcard()));

				Array.Sort(arr);

				ArrayList fixedarr = new ArrayList();
				for(int i = 0; i < arr.Length; i++) {
					try {
						int baseNumber = GetOutboxBaseNumber(arr[i]);
						fixedarr.Add(arr[i]);
					}catch(InvalidOperationException){
					}
				}
				return (string[])fixedarr.ToArray(typeof(string));
			}
		}

		/// <summary>
		/// outboxファイル、DelmsgDB、ログDBを削除します。
		/// </summary>
		public void RemoveOutboxPermanent(int baseNumber) {
			// For each of the 100 counters starting at baseNumber that still exists, it unthreads
			// the message and then deletes it from the log database. The header is read before the
			// deletion because unthreading needs it. Then it removes the outbox file, its delmsg
			// file and the deleted-number database for that base.
			lock(this) {
				string outboxFile = fileLayout.GetOutboxFileName(baseNumber);
				for(int i = 0; i < 100; i++) {
					if(HasMessage(baseNumber + i)) {
						MailHeaders header = GetContentHeader(baseNumber + i);
						messageThreadManager.RemoveReferPermanent(header);
						logDB.DeleteMessagePermanent(baseNumber + i);
					}
				}
				File.Delete(outboxFile);
				File.Delete(GetDelMsgFullPath(outboxFile));
				deletedMessageNumberDB.RemoveDB(baseNumber);
			}
		}

		/// <summary>
		/// 指定された数になるまで、過去メッセージを自動削除します。１００の倍数単位
		/// でしか削除できないので、numbersOfMessagesで指定した数より多めに残ります。
		/// たとえば、500を指定すると、600残るかもしれません。
		/// </summary>
		public void RemoveOutboxAutomatic(int numberOfMessagesToLeft) {
			lock(this) {
				// Keeps n/100 + 1 of the sorted outbox files and removes the lowest-sorting rest.
				// Example: n = 500 keeps 6, so with 10 files the first 4 are removed. Any n below
				// 100 gives 1 and throws. When the number to keep is at least the file count,
				// nothing is removed.
				int divided = numberOfMessagesToLeft / 100 + 1;
				if(divided <= 1) {
					throw new InvalidOperationException("過去メッセージの自動削除時に残すメッセージ数は100より小さくできません。");
				}

				string[] arr = this.GetOutboxPaths();
				for(int i = 0; i < arr.Length - divided; i++) {
					int baseNum = GetOutboxBaseNumber(arr[i]);
					this.RemoveOutboxPermanent(baseNum);
				}
			}

		}

		/// <summary>
		/// The thread queries below pass straight to the thread manager without taking the
		/// LogManager lock.
		/// </summary>
		public int[] GetNewThreadIDs(int numberOfResults) {
			return messageThreadManager.GetNewThreadIDs(numberOfResults);
		}

		public string GetThreadName(int threadID) {
			return messageThreadManager.GetThreadName(threadID);
		}

		public int GetThreadMessageCount(int threadID) {
			return messageThreadManager.GetThreadMessageCount(threadID);
		}

		public System.DateTime GetThreadCreatedDate(int threadID) {
			return messageThreadManager.GetThreadCreatedDate(threadID);
		}

		public System.DateTime GetThreadLastDate(int threadID) {
			return messageThreadManager.GetThreadLastDate(threadID);
		}

		public bool IsMessageThreadID(int threadID) {
			return messageThreadManager.IsMessageThreadID(threadID);
		}

		public int GetThreadMessageNumber(int threadID, int orderInMessageThread) {
			return messageThreadManager.GetMessageNumberInThread(threadID, orderInMessageThread);
		}

		public int GetNumberOfMessageThreadIDs() {
			return messageThreadManager.GetNumberOfMessageThreadIDs();
		}

		public int[] GetMessageThreadIDs(int index, int length) {
			return messageThreadManager.GetMessageThreadIDs(index, length);
		}

		/// <summary>
		/// oldMessageThreadID に属するメールの中から、srcMessageNumberを参照している
		/// メッセージを、その子孫も含めてlistに追加します。
		/// </summary>
		private void listUpReferedMessageNumbers(int oldMessageThreadID, ArrayList list, int srcMessageNumber, string idName) {
			// Scans every message in the thread. Each one whose reference resolves to
			// srcMessageNumber is added, and the scan then repeats with that message as the
			// source, so descendants are collected depth first. Example: in thread 100, if 101
			// refers to 100 and 102 refers to 101, starting at 100 adds 101 and then 102.
			int threadMessagesCount = messageThreadManager.GetThreadMessageCount(oldMessageThreadID);
			for(int i = 0; i < threadMessagesCount; i++) {
				int messageNumber = messageThreadManager.GetMessageNumberInThread(oldMessageThreadID, i);
				// Messages no longer in the log database are skipped.
				if(this.logDB.HasMessage(messageNumber)) {
					MailHeaders headerChild = GetContentHeader(messageNumber);
					int referNumberChild = MessageReferences.GetReferenceMessageNumber(headerChild, idName);
					if(referNumberChild == srcMessageNumber) { //子一段階目なら
						list.Add(messageNumber);
						listUpReferedMessageNumbers(oldMessageThreadID,list, messageNumber, idName);
					}
				}
			}
		}

		/// <summary>
		/// srcMessageNumberのメッセージと、それを親とするツリーのメッセージを、
		/// それぞれの現在の参照先に従ってメッセージスレッドに付け直します。
		/// srcMessageが属するスレッドが変わることもあり、この場合は、srcMessageを親とするツリーが
		/// すべて一緒に移動します。
		/// </summary>
		private void replaceMessageThreadRefer(int srcMessageNumber, int oldDstMessageNumber, int newDstMessageNumber, string idName) {

			// Gathers the source message and its descendants within its current thread. Sorting
			// puts them in ascending number order, so a message is filed again before any
			// higher-numbered reply to it. Each message is then attached under its current,
			// patched parent, or made a thread head when it has no parent.
			ArrayList list = new ArrayList();
			list.Add(srcMessageNumber);
			int threadID = messageThreadManager.GetThreadID(srcMessageNumber);
			listUpReferedMessageNumbers(threadID,list,srcMessageNumber,idName);
			list.Sort();
			foreach(int messageNumber in list) {
				MailHeaders header = GetContentHeader(messageNumber);
				int referID = MessageReferences.GetReferenceMessageNumber(header, idName);
				if(referID >= 0) {
					MailHeaders refHeader = this.GetContentHeader(referID);
					messageThreadManager.ReplaceRefer(header, refHeader);
				} else {
					//参照先が見当らない場合
					messageThreadManager.RemoveRefer(header);
				}
				//ここではRefer-Idに変更はなし
			}
		}


		public void ReplaceMessageRefer(int srcMessageNumber, int dstMessageNumber, string idName) {
			//現在参照先を持っているメッセージを、新規の参照に置き換える。
			lock(this) {
				// Stays -1 when the source message is not in the log database.
				int destOfSrcMessageNumber = -1;
				if(logDB.HasMessage(srcMessageNumber)) {
					MailHeaders srcHeaders = this.GetContentHeader(srcMessageNumber);
					destOfSrcMessageNumber = MessageReferences.GetReferenceMessageNumber(srcHeaders, idName);
				}
				// The patch must be saved before replaceMessageThreadRefer runs, because that
				// method reads headers through GetContentHeader, which applies referPatchs.
				this.referPatchs[srcMessageNumber] = dstMessageNumber;
				this.referPatchs.Update();

				logDB.ReplaceMessageRefer(srcMessageNumber, destOfSrcMessageNumber, dstMessageNumber);
				replaceMessageThreadRefer(srcMessageNumber, destOfSrcMessageNumber, dstMessageNumber, idName);
			}
		}

		/// <summary>
		/// Every component is built from the same layout, and the log database uses the layout's
		/// log directory.
		/// </summary>
		public LogManager(FileLayoutManagerForML fileLayout, CheckFlag checkFlagDontCreateLogDirectory) {
			this.fileLayout = fileLayout;
			this.checkFlagDontCreateLogDirectory = checkFlagDontCreateLogDirectory;
			logDB = new LogDataBase(fileLayout.GetLogDBDirectory());
			deletedMessageNumberDB = new DeletedMessageNumberDataBases(fileLayout);
			messageThreadManager = new MessageThreadManager(fileLayout);
			referPatchs = new ReferPatchs(fileLayout);
		}
	}
}
