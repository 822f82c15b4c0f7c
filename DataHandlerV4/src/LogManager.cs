/*
 * Runs a mailing list's message store. AppendOutbox first appends each message in transfer-safe
 * form to its 100-message outbox file, then, unless the check flag is set, indexes it in the log
 * database and the thread manager; ReCreateLogs rebuilds both indexes from those outbox files.
 * Reads pass through to the log database, and content headers are rewritten by the reference
 * corrections that ReplaceMessageRefer stores in referPatchs. ReCreateLogs, AppendOutbox,
 * DeleteMessage and the removal and refer-replacement methods lock this instance; reCreateLogs
 * takes no lock itself.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Threading;
using LTSysDef;
using LTUtil;
using ListTeiPublicExceptions;

namespace DataHandlerV4
{
	/// <summary>
	/// Thread-safe
	/// </summary>
	public class LogManager
	{
		/// <summary>
		/// When this returns true, AppendOutbox writes only the outbox file and skips the log
		/// database and thread index.
		/// </summary>
		CheckFlag checkFlagDontCreateLogDirectory;
		LogDataBase logDB;
		FileLayoutManagerForML fileLayout;
		DeletedMessageNumberDataBases deletedMessageNumberDB;
		MessageThreadManager messageThreadManager;
		/// <summary>
		/// Maps a message number to the number its reference should point to; patchHeader applies
		/// it to headers on read.
		/// </summary>
		ReferPatchs referPatchs;

		private void patchHeader(MailHeaders headers)
		{
			string countString = headers["X-Mail-Count"];
			// A missing, blank or non-numeric X-Mail-Count leaves the headers unchanged.
			if(countString == null) return;
			if(countString.Trim().Length == 0) return;
			int orgCount;
			try
			{
				orgCount = int.Parse(countString);
			}
			catch(FormatException)
			{
				return;
			}

			if(referPatchs.ContainsKey(orgCount) == false) return;
			string replacedMessageID = "";
			int replacedNumber = referPatchs[orgCount];
			// A negative target, or one absent from the log database, passes an empty message id
			// to ReplaceReferenceMessageNumber.
			if(replacedNumber >= 0 && logDB.HasMessage(replacedNumber))
			{
				// Reads from logDB directly rather than through GetContentHeader, so the target's
				// own header is not patched here.
				MailHeaders replacedHeader = logDB.GetContentHeader(replacedNumber);
				replacedMessageID = replacedHeader["Message-Id"];
			}
			MessageReferences.ReplaceReferenceMessageNumber(headers, replacedMessageID);
		}

		public string GetAttachedFileLocalPath(int count, int order)
		{
			return logDB.GetAttachedFileLocalPath(count, order);
		}
		public string GetAttachFileName(int count, int order)
		{
			return logDB.GetAttachFileName(count, order);
		}
		public MailHeaders GetContentHeader(int count)
		{
			// The headers are patched on every call, so callers see corrected references rather
			// than the stored ones.
			MailHeaders m = logDB.GetContentHeader(count);
			patchHeader(m);
			return m;
		}
		public string GetFirstTextBody(int count)
		{
			return logDB.GetFirstTextBody(count);
		}
		public MailHeaders GetFirstTextHeader(int count)
		{
			return logDB.GetFirstTextHeader(count);
		}
		public string GetImportStyleMessage(int count)
		{
			return logDB.GetImportStyleMessage(count);
		}
		public string GetMainHeader(int count)
		{
			return logDB.GetMainHeader(count);
		}
		public int GetMinMessageCount()
		{
			return logDB.GetMinMessageCount();
		}
		public int GetMaxMessageCount()
		{
			return logDB.GetMaxMessageCount();
		}
		public int GetNumberOfAttachesWithoutFirstText(int count)
		{
			return logDB.GetNumberOfAttachesWithoutFirstText(count);
		}
		public byte[] GetRawMessage(int count)
		{
			return logDB.GetRawMessage(count);
		}
		public int[] GetReferencedNumbers(int messageNumber)
		{
			return logDB.GetReferencedNumbers(messageNumber);
		}
		public int GetNumberOfAttaches(int count)
		{
			return logDB.GetNumberOfAttaches(count);
		}
		public string GetTypeString(int count, int order)
		{
			return logDB.GetTypeString(count, order);
		}
		public bool HasMessage(int count)
		{
			return logDB.HasMessage(count);
		}
		public bool IsFirstTextOrder(int count, int order)
		{
			return logDB.IsFirstTextOrder(count, order);
		}

		/// <summary>
		/// Takes no lock of its own; ReCreateLogs wraps it after clearing the indexes.
		/// </summary>
		public void reCreateLogs(string mlid, string[] outboxPaths, DeletedMessageNumberDataBases deldb, ReferPatchs referPatchs)
		{
			// Sorts the caller's array in place; the zero-padded bucket numbers in the names make
			// text order match numeric order, so messages replay bucket by bucket in ascending
			// order.
			Array.Sort(outboxPaths);
			foreach(string path in outboxPaths)
			{
				StringBuilder sb = new StringBuilder();
				// ISO-8859-1 maps each byte to one character, so converting back with GetBytes
				// below restores the original bytes.
				using(StreamReader fs = new StreamReader(path, LTUtil.MyEncoding.GetEncoding("ISO-8859-1")))					
				{
					while(true)
					{
						string s = fs.ReadLine();
						if(s == null) break;
						// A line holding only "." ends one message, matching the terminator
						// appendOutboxFile writes.
						if(s.Equals("."))
						{
							byte[] rb = LTUtil.MyEncoding.GetEncoding("ISO-8859-1").GetBytes(sb.ToString());
							TransferSafeInetMail tsmail;
							using(MemoryStream ms  = new MemoryStream(rb))
								tsmail = TransferSafeInetMail.Parse(ms, true);
							// Patching before conversion makes the rebuilt index carry corrected
							// references.
							patchHeader(tsmail.Headers);
							
							InetMail mail;
							try
							{
								mail = tsmail.ToInetMail();
							}
							catch(NotSupportedContentTransferEncodingException ex)
							{
								//未対応符号化方式。
								//tsmailの生のもので、原因明示データでくるみ、Content-Transfer-Encodingは7bit固定とする。
								mail = new InetMail();
								// For an unsupported transfer encoding, a substitute plain-text
								// mail is built on a clone of the headers, holding a notice, the
								// exception text and the raw message in Base64.
								mail.Headers = (MailHeaders)tsmail.Headers.Clone();
								mail.Headers["Content-Transfer-Encoding"] = "7bit";
								mail.Headers["Content-Type"] = "text/plain; charset=iso-2022-jp";
								StringBuilder body = new StringBuilder();
								body.Append("　このメールは扱えないため、変換できませんでした。\r\n");
								body.Append("\r\n");
								body.Append(ex.ToString());
								body.Append("\r\n\r\n");
								body.Append(Base64.ToLimitedLengthBase64Text(tsmail.ToString(), CodeConvert.EncodingTransparent, 72));
								mail.Body = body.ToString();
							}
							string idstring = mail.Headers["X-Mail-Count"];
							// Messages without a count are left out of the indexes; a count that
							// is not a number makes int.Parse throw and ends the rebuild.
							if(idstring != null && idstring.Trim().Length != 0)
							{
								int messageNumber = int.Parse(idstring);
								appendOutboxRelatedInfo(tsmail, mail, messageNumber, mlid);
								// Deletions are replayed after indexing; DeleteMessage locks this
								// instance again, which Monitor allows on the same thread, and
								// adds the number to deletedMessageNumberDB, the same store
								// ReCreateLogs passes as deldb.
								if(deldb.IsDeleted(messageNumber))
								{
									DeleteMessage(messageNumber, deldb.GetReasonString(messageNumber));
								}
							}
							sb = new StringBuilder();
						}
						else
						{
							sb.Append(s);
							sb.Append("\r\n");
						}
					}
				}
			}
		}
		/// <summary>
		/// Locks this manager, as its appends and deletions do, then logDB, then
		/// messageThreadManager; any other path taking these must use the same order to avoid
		/// deadlock.
		/// </summary>
		public void ReCreateLogs(string mlid, string[] outboxPaths)
		{
			lock(this)
			lock(logDB)
			{
				lock(messageThreadManager)
				{
					// DirectoryInfo.Delete(true) removes the log database directory recursively
					// and throws DirectoryNotFoundException if it does not exist; thread data is
					// removed next, then everything is replayed from the outbox files.
					logDB.LogDBDirectory.Delete(true); 
					messageThreadManager.DeletePermanent();
					reCreateLogs(mlid, outboxPaths, deletedMessageNumberDB, referPatchs);
				}
			}
		}
		public void DeleteMessage(int messageNumber, string reason)
		{
			lock(this)
			{
					// The number is recorded in the deleted-number store before the log database
					// marks it, both under the instance lock.
					deletedMessageNumberDB.Add(messageNumber, reason);
					logDB.DeleteMessage(messageNumber, reason);
			}
		}
		public bool IsDeletedMessage(int messageNumber)
		{
			return deletedMessageNumberDB.IsDeleted(messageNumber);
		}

		/// <summary>
		/// Opens the counter's bucket file for appending with FileShare.None, writes the mail, then
		/// the "." terminator line that reCreateLogs splits on.
		/// </summary>
		private void appendOutboxFile(TransferSafeInetMail tsmail, InetMail mail, int counter, string mlid)
		{
			// 自局宛メールは必ずBase64、iso-2022-jpでエンコードしていることを前提とする。
			FileStreamWithWait stream = new FileStreamWithWait(fileLayout.GetOutboxFileName(counter),
			  FileMode.Append, FileAccess.Write, FileShare.None);
			try
			{
				StreamWriter writer = new StreamWriter(stream.BaseStream, LTUtil.MyEncoding.GetEncoding("ISO-8859-1"));
				//Content-Transfer-Encodingの原因明示データに対応するために
				//一貫してTransferSafeInetMailを使用する。
				tsmail.Write(writer, true);
				writer.Write(".");
				writer.Write("\r\n");
				writer.Close();
			}
			finally
			{
				// Closing the base stream here also covers the case where writing throws before
				// writer.Close runs.
				stream.BaseStream.Close();
			}
		}
		private void appendOutboxRelatedInfo(TransferSafeInetMail tsmail, InetMail mail, 
		  int counter, string mlid)
		{
			logDB.AppendOutbox(tsmail, mail, counter, mlid);
			MailHeaders refed = null;
			int refedNumber = MessageReferences.GetReferenceMessageNumber(tsmail.Headers, mlid);
			if(refedNumber >= 0)
			{
				try
				{
					// Uses GetContentHeader so the referenced header carries patches; a referenced
					// message whose file is missing leaves refed null for AddRefer.
					refed = this.GetContentHeader(refedNumber);
				}
				catch(FileNotFoundException)
				{
				}
			}
			messageThreadManager.AddRefer(tsmail.Headers, refed);
		}
		public void AppendOutbox(InetMail mail, int counter, string mlid)
		{
			lock(this)
			{
				//Content-Transfer-Encodingの原因明示データに対応するために
				//一貫してTransferSafeInetMailを使用する。
				TransferSafeInetMail tsmail = mail.ToTransferSafeInetMail();
				// The outbox file is written first and always, so a later ReCreateLogs can rebuild
				// any index the flag skipped.
				this.appendOutboxFile(tsmail, mail, counter, mlid);
				if(checkFlagDontCreateLogDirectory.Invoke() == false) 
					this.appendOutboxRelatedInfo(tsmail, mail, counter, mlid);
			}
		}

		public static string GetDelMsgFullPath(string outboxFullPath)
		{
			string fileName = Path.GetFileName(outboxFullPath);
			// Replaces the last "outbox" in the file name with "delmsg" and keeps the directory:
			// "ml1.outbox00000012.ml4" becomes "ml1.delmsg00000012.ml4".
			int replacePoint = fileName.LastIndexOf("outbox");
			if(replacePoint < 0) 
				throw new InvalidOperationException(
					"正しいoutboxファイル名ではありません: " + outboxFullPath);
			string delMsgName = fileName.Substring(0, replacePoint) + 
				"delmsg" +
				fileName.Substring(replacePoint + SpecialLayoutNames.KEYWORD_outbox.Length);
			string dirOfOutbox = Path.GetDirectoryName(outboxFullPath);
			return Path.Combine(dirOfOutbox, delMsgName);
		}

		public static int GetOutboxBaseNumber(string outboxFullPath)
		{
			string fileName = Path.GetFileName(outboxFullPath);
			int startPoint = fileName.LastIndexOf("outbox");
			// Requires 8 characters after the last "outbox"; "ml1.outbox00000012.ml4" yields 12 *
			// 100 = 1200, while "ml1.etcoutbox.ml4" has too few and throws
			// InvalidOperationException.
			if(startPoint < 0 || 
				startPoint + SpecialLayoutNames.KEYWORD_outbox.Length + 8 > fileName.Length) 
				throw new InvalidOperationException(
					"正しいoutboxファイル名ではありません: " + outboxFullPath);
			try
			{
				string numstr = fileName.Substring(startPoint + SpecialLayoutNames.KEYWORD_outbox.Length, 8);
				return int.Parse(numstr) * 100;
			}
			catch(FormatException)
			{
				throw new InvalidOperationException(
					"正しいoutboxファイル名ではありません: " + outboxFullPath);
			}
		}
		public string[] GetOutboxPaths()
		{
			lock(this)
			{
				string[] paths = Directory.GetFiles(
					Path.GetDirectoryName(fileLayout.GetAllOutboxFileNameWildcard()),
					Path.GetFileName(fileLayout.GetAllOutboxFileNameWildcard()));
				Array.Sort(paths);
				ArrayList resultList = new ArrayList();
				for(int i = 0; i < paths.Length; i++)
				{
					try
					{
						// Called only as a check: names whose number part does not parse are
						// dropped from the result.
						GetOutboxBaseNumber(paths[i]);
						resultList.Add(paths[i]);
					}
					catch(InvalidOperationException){}
				}
				return (string[])resultList.ToArray(typeof(string));
			}
		}
		public void RemoveOutboxPermanent(int baseNumber)
		{
			lock(this)
			{
				string fileName = fileLayout.GetOutboxFileName(baseNumber);
				int i;
				// Visits the 100 numbers of the bucket, e.g. 1200 to 1299 for baseNumber 1200.
				for(i = 0; i < 100; i++)
				{
					if(HasMessage(baseNumber + i))
					{
						// The header is read before DeleteMessagePermanent so the thread manager
						// can still drop the message's reference.
						MailHeaders header = GetContentHeader(baseNumber + i);
						messageThreadManager.RemoveReferPermanent(header);
						logDB.DeleteMessagePermanent(baseNumber + i);
					}
				}
				// File.Delete raises no error for a missing file, so a bucket without a delmsg
				// file still completes.
				File.Delete(fileName);
				File.Delete(GetDelMsgFullPath(fileName));
				deletedMessageNumberDB.RemoveDB(baseNumber);
			}
		}
		public void RemoveOutboxAutomatic(int numberOfMessagesToLeft)
		{
			lock(this)
			{
				// Example: keeping 250 messages gives 250 / 100 + 1 = 3 newest files kept, so with
				// 10 outbox files the 7 oldest are removed. Any value below 100 gives 1 and is
				// rejected.
				int numberOfOutboxFilesToLeft = numberOfMessagesToLeft / 100 + 1;
				if(numberOfOutboxFilesToLeft <= 1) 
					throw new InvalidOperationException(
						"過去メッセージの自動削除時に残すメッセージ数は100より小さくできません。");
			
				// GetOutboxPaths locks this instance again, which the same thread may do, and
				// returns the paths oldest first.
				string[] outboxPaths = GetOutboxPaths();
				int i;
				for(i = 0; i < outboxPaths.Length - numberOfOutboxFilesToLeft; i++)
				{
					int baseNumber = GetOutboxBaseNumber(outboxPaths[i]);
					RemoveOutboxPermanent(baseNumber);
				}
			}
		}

		public int[] GetNewThreadIDs(int numberOfResults)
		{
			return messageThreadManager.GetNewThreadIDs(numberOfResults);
		}
		public string GetThreadName(int threadID)
		{
			return messageThreadManager.GetThreadName(threadID);
		}
		public int GetThreadMessageCount(int threadID)
		{
			return messageThreadManager.GetThreadMessageCount(threadID);
		}
		public DateTime GetThreadCreatedDate(int threadID)
		{
			return messageThreadManager.GetThreadCreatedDate(threadID);
		}
		public DateTime GetThreadLastDate(int threadID)
		{
			return messageThreadManager.GetThreadLastDate(threadID);
		}
		public bool IsMessageThreadID(int threadID)
		{
			return messageThreadManager.IsMessageThreadID(threadID);
		}
		public int GetThreadMessageNumber(int threadID, int orderInMessageThread)
		{
			return messageThreadManager.GetMessageNumberInThread(threadID, orderInMessageThread);
		}
		public int GetNumberOfMessageThreadIDs()
		{
			return messageThreadManager.GetNumberOfMessageThreadIDs();
		}
		public int[] GetMessageThreadIDs(int index, int length)
		{
			return messageThreadManager.GetMessageThreadIDs(index, length);
		}

		/// <summary>
		/// Recursively collects every message in the thread whose reply chain leads back to
		/// srcMessageNumber, depending on how deep the chain goes. A message already listed is
		/// skipped, so a reference cycle ends.
		/// </summary>
		private void listUpReferedMessageNumbers(int oldMessageThreadID, ArrayList list, int srcMessageNumber, string idName)
		{
			int count = messageThreadManager.GetThreadMessageCount(oldMessageThreadID);
			for(int i = 0; i < count; i++)
			{
				int messageNumber = messageThreadManager.GetMessageNumberInThread(oldMessageThreadID, i);
				if(logDB.HasMessage(messageNumber))
				{
					MailHeaders header = GetContentHeader(messageNumber);
					int referedNumber = MessageReferences.GetReferenceMessageNumber(header, idName);
					if(referedNumber == srcMessageNumber && !list.Contains(messageNumber))
					{
						list.Add(messageNumber);
						listUpReferedMessageNumbers(oldMessageThreadID, list, messageNumber, idName);
					}
				}
			}
		}
		private void replaceMessageThreadRefer(int srcMessageNumber, int oldDstMessageNumber, int newDstMessageNumber, string idName)
		{
			// Collects the source and every message in its thread that replies to it, directly or
			// through others, then re-links each one in ascending number order from its current
			// patched header.
			ArrayList relatedMessageNumbers = new ArrayList();
			relatedMessageNumbers.Add(srcMessageNumber);
			int messageThreadID = messageThreadManager.GetThreadID(srcMessageNumber);
			listUpReferedMessageNumbers(messageThreadID, relatedMessageNumbers, srcMessageNumber, idName);
			relatedMessageNumbers.Sort();
			foreach(int messageNumber in relatedMessageNumbers)
			{
				MailHeaders header = GetContentHeader(messageNumber);
				int referedNumber = MessageReferences.GetReferenceMessageNumber(header, idName);
				// A message that still has a reference is re-attached through ReplaceRefer to its
				// target's header; one without gets RemoveRefer.
				if(referedNumber >= 0)
				{
					MailHeaders referedHeader = GetContentHeader(referedNumber);
					messageThreadManager.ReplaceRefer(header, referedHeader);
				}
				else
				{
					messageThreadManager.RemoveRefer(header);
				}
			}
		}
		public void ReplaceMessageRefer(int srcMessageNumber, int dstMessageNumber, string idName)
		{
			lock(this)
			{
				// The old target is read before the patch is stored, because afterwards
				// GetContentHeader would already apply the patch; if the source is not in the log
				// database, it stays -1.
				int oldDstMessageNumber = -1;
				if(logDB.HasMessage(srcMessageNumber))
				{
					MailHeaders header = this.GetContentHeader(srcMessageNumber);
					oldDstMessageNumber = MessageReferences.GetReferenceMessageNumber(header, idName);
				}
				// Example: message 120 replying to 100 and redirected to 110 stores 120 -> 110 and
				// saves it with Update; the log database and then the thread index are updated
				// after that.
				referPatchs[srcMessageNumber] =  dstMessageNumber;
				referPatchs.Update();
				logDB.ReplaceMessageRefer(srcMessageNumber, oldDstMessageNumber, dstMessageNumber);
				replaceMessageThreadRefer(srcMessageNumber, oldDstMessageNumber, dstMessageNumber, idName);
			}
		}

		public LogManager(FileLayoutManagerForML fileLayout, CheckFlag checkFlagDontCreateLogDirectory)
		{
			this.fileLayout = fileLayout;
			this.checkFlagDontCreateLogDirectory = checkFlagDontCreateLogDirectory;
			this.logDB = new LogDataBase(fileLayout.GetLogDBDirectory());
			this.deletedMessageNumberDB = new DeletedMessageNumberDataBases(fileLayout);
			this.messageThreadManager = new MessageThreadManager(fileLayout);
			this.referPatchs = new ReferPatchs(fileLayout);
		}
	}
}
