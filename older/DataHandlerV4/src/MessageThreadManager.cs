/*
 * Groups archived messages into reply threads using three structures: a list of thread IDs, a
 * reverse index from message number to thread ID, and thread objects cached through weak
 * references. Adding a message either starts a new thread, whose ID is the message's own number,
 * or appends it to the thread of the message it replies to. Removing a message either takes it out
 * of its thread or, when it heads the thread, deletes that thread's file and rebuilds the
 * remaining messages as a new thread. Public methods that change state lock the manager and then
 * call the private helpers. Each helper saves the reverse index with Update after changing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using LTUtil;
using LTSysDef;
using ListTeiPublicExceptions;

namespace DataHandlerV4 {

	public class MessageThreadManager {
		private readonly FileLayoutManagerForML layoutML;
		private MessageThreadIDList list = null;
		private MessageThreadReverseIndex reverseIndex = null;
		/// <summary>
		/// Maps a thread ID to a WeakReference to its MessageThread. An entry may be collected at
		/// any time, so getMessageThread falls back to loading the thread again.
		/// </summary>
		private Hashtable messageThreadCache = new Hashtable();

		public MessageThreadManager(FileLayoutManagerForML layoutML) {
			this.layoutML = layoutML;
			this.list = new MessageThreadIDList(layoutML);
			this.reverseIndex = new MessageThreadReverseIndex(layoutML);
		}

		/// <summary>
		/// Returns the cached thread while its weak reference still has a target. Otherwise it
		/// builds a MessageThread from the layout and caches a fresh weak reference to it. A
		/// FileNotFoundException during that build becomes MessageThreadNotFoundException, and
		/// IsMessageThreadID depends on that conversion.
		/// </summary>
		private DataHandlerV4.MessageThread getMessageThread(int messageThreadID) {
			lock (this) {
				try {
					if (this.messageThreadCache[messageThreadID] != null && ((WeakReference)this.messageThreadCache[messageThreadID]).IsAlive) {
						// Target is checked again because the object can be collected after IsAlive
						// has returned true.
						if (((WeakReference)this.messageThreadCache[messageThreadID]).Target != null) {
							return (DataHandlerV4.MessageThread)((WeakReference)this.messageThreadCache[messageThreadID]).Target;
						}
					}

					DataHandlerV4.MessageThread t = new DataHandlerV4.MessageThread(messageThreadID, this.layoutML);
					WeakReference weakref = new WeakReference(t);
					this.messageThreadCache[messageThreadID] = weakref;
					return t;
				} catch (FileNotFoundException) {
					throw new MessageThreadNotFoundException("メッセージスレッドID "
						+ messageThreadID + " のメッセージスレッドは見つかりません。");
				}
			}
		}

		/// <summary>
		/// Clears the in-memory list, index and cache first, then deletes every file matching the
		/// thread-file wildcard and the reverse index file. ReCreateLogs calls this before it
		/// replays the archives.
		/// </summary>
		public void DeletePermanent() {
			lock (this) {
				list.Clear();
				reverseIndex.Clear();
				messageThreadCache.Clear();

				string wildcard = layoutML.GetMessageThreadFileNameWildCard();
				foreach (string f in Directory.GetFiles(Path.GetDirectoryName(wildcard), Path.GetFileName(wildcard))) {
					File.Delete(f);
				}
				File.Delete(layoutML.GetMessageThreadReverseIndexFileName());
			}
		}

		/// <summary>
		/// Does nothing for a message missing from the reverse index. Example: thread 120 holds
		/// 120, 121 and 125. Removing 121 only edits the thread and saves it. Removing 120 deletes
		/// thread 120's file and builds a thread from 121 and 125, and every remaining member is
		/// pointed at the new thread in the index.
		/// </summary>
		private void removeMessageFromMessageThread(MailHeaders targetMessageHeaders) {
			int targetNum = DataHandlerV4.MessageThread.GetMessageNumberFromHeader(targetMessageHeaders);
			if (!reverseIndex.ContainsKey(targetNum)) {
				return;
			}
			int threadID = reverseIndex[targetNum];
			try {
				DataHandlerV4.MessageThread t = getMessageThread(threadID);
				if (t.IsFirstMessageNumber(targetNum)) {
					list.Remove(threadID);
					messageThreadCache.Remove(threadID);
					File.Delete(layoutML.GetMessageThreadFileName(threadID));
					// A thread whose only message was its head leaves nothing to rebuild.
					if (t.Count > 1) {
						DataHandlerV4.MessageThread newMt = t.CreateMessageThreadWithoutFirstMessage();
						list.Add(newMt.MessageThreadID);
						for (int i = 0; i < newMt.Count; i++) {
							reverseIndex[newMt[i]] = newMt.MessageThreadID;
						}
						reverseIndex.Update();
						messageThreadCache.Add(newMt.MessageThreadID, new WeakReference(newMt));
					}
				} else {
					t.RemoveByMessageNumber(targetNum);
					t.Update();
				}
			} catch (MessageThreadNotFoundException) {
			}

			// The index entry is dropped even when the thread file could not be found, so the
			// message no longer maps to any thread.
			reverseIndex.Remove(targetNum);
			reverseIndex.Update();
		}

		/// <summary>
		/// The new thread's ID is the message number itself, which is the rule LogManager relies on
		/// to recognise a thread's head.
		/// </summary>
		private void addNewMessageThread(MailHeaders targetMessageHeaders) {
			int targetNum = DataHandlerV4.MessageThread.GetMessageNumberFromHeader(targetMessageHeaders);
			list.Add(targetNum);
			DataHandlerV4.MessageThread t = new DataHandlerV4.MessageThread(targetNum, targetMessageHeaders, this.layoutML);
			messageThreadCache[targetNum] = new WeakReference(t);
			reverseIndex[targetNum] = targetNum;
			reverseIndex.Update();
		}

		/// <summary>
		/// Falls back to a new thread in two cases: the referred message has no thread, or the
		/// thread refuses the append through AvailableAppend. Otherwise the message joins the
		/// thread in date order and is mapped to that thread's ID.
		/// </summary>
		private void appendReferMessageThread(MailHeaders targetMessageHeaders, MailHeaders referMessageHeaders) {
			int referNum = DataHandlerV4.MessageThread.GetMessageNumberFromHeader(referMessageHeaders);
			if (!reverseIndex.ContainsKey(referNum)) {
				addNewMessageThread(targetMessageHeaders);
				return;
			}

			int threadID = reverseIndex[referNum];
			DataHandlerV4.MessageThread t = getMessageThread(threadID);
			int targetNum = DataHandlerV4.MessageThread.GetMessageNumberFromHeader(targetMessageHeaders);
			if (!t.AvailableAppend(targetNum)) {
				addNewMessageThread(targetMessageHeaders);
				return;
			}

			t.AppendAndSort(targetNum, DataHandlerV4.MessageThread.GetDateFromHeader(targetMessageHeaders));
			t.Update();

			reverseIndex[targetNum] = threadID;
			reverseIndex.Update();
		}

		public void DeleteMessageFromMessageThread(MailHeaders targetMessageHeaders) {
			lock (this) {
				removeMessageFromMessageThread(targetMessageHeaders);
			}
		}

		/// <param name="targetMessageHeaders">新しく到着したメール</param>
		public void AddRefer(MailHeaders targetMessageHeaders, MailHeaders referMessageHeaders) {
			lock (this) {
				// A null parent header means no parent is known, so the message heads its own
				// thread.
				if (referMessageHeaders == null) {
					addNewMessageThread(targetMessageHeaders);
				} else {
					appendReferMessageThread(targetMessageHeaders, referMessageHeaders);
				}
			}
		}

		/// <summary>
		/// Removes the message and files it again under the new parent. The lock is taken again
		/// inside AddRefer, which is allowed because Monitor locks are reentrant for the same
		/// thread.
		/// </summary>
		public void ReplaceRefer(MailHeaders targetMessageHeaders, MailHeaders referMessageHeaders) {
			lock (this) {
				removeMessageFromMessageThread(targetMessageHeaders);
				this.AddRefer(targetMessageHeaders, referMessageHeaders);
			}
		}

		/// <summary>
		/// Passing a null parent makes the message the head of a new thread of its own.
		/// </summary>
		public void RemoveRefer(MailHeaders targetMessageHeaders) {
			this.ReplaceRefer(targetMessageHeaders, null);
		}

		/// <summary>
		/// Takes the message out of threading without adding it back, for use when its archive is
		/// purged.
		/// </summary>
		public void RemoveReferPermanent(MailHeaders targetMessageHeaders) {
			lock (this) {
				removeMessageFromMessageThread(targetMessageHeaders);
			}
		}

		public int GetThreadID(int messageNumber) {
			// Takes no lock, so it reads the index as it stands at the time of the call.
			return (int)reverseIndex[messageNumber];
		}

		public int GetThreadMessageCount(int messageThreadID) {
			DataHandlerV4.MessageThread t = getMessageThread(messageThreadID);
			return t.Count;
		}

		/// <summary>
		/// An out-of-range index inside the thread is reported as InvalidOperationException, with
		/// the original exception kept as the inner one.
		/// </summary>
		public int GetMessageNumberInThread(int messageThreadID, int index) {
			try {
				DataHandlerV4.MessageThread t = getMessageThread(messageThreadID);
				return (int)t[index];
			}catch(ArgumentOutOfRangeException exc) {
				throw new System.InvalidOperationException(index.ToString()+"はメッセージスレッドに存在しないインデックス番号です。",exc);
			}
		}

		/// <summary>
		/// Decides existence by attempting a load and treating MessageThreadNotFoundException as
		/// absent.
		/// </summary>
		public bool IsMessageThreadID(int messageThreadID) {
			try {
				getMessageThread(messageThreadID);
				return true;
			}catch(MessageThreadNotFoundException){
				return false;
			}
		}

		/// <summary>
		/// Monitor.Enter(MessageThreadManager) してから呼んでください。
		/// </summary>
		public int[] GetNewThreadIDs(int numberOfResults) {
			// Walks message numbers downward from the highest one in the index and collects
			// distinct thread IDs until numberOfResults is reached, so threads with the newest
			// messages come first. Example: 10→5, 9→9, 8→5 with numberOfResults 2 gives [5, 9]. A
			// count of zero or less returns an empty array.
			ArrayList arr = new ArrayList();

			int last = reverseIndex.MaxKey;
			while(last >= 0 && arr.Count < numberOfResults) {
				if(reverseIndex.ContainsKey(last)) {
					int threadID = reverseIndex[last];
					if(!arr.Contains(threadID)) {
						arr.Add(threadID);
					}
				}
				last--;
			}

			return (int[])arr.ToArray(typeof(int));
		}

		public string GetThreadName(int threadID) {
			DataHandlerV4.MessageThread t = getMessageThread(threadID);
			return t.Name;
		}

		public DateTime GetThreadCreatedDate(int threadID) {
			DataHandlerV4.MessageThread t = getMessageThread(threadID);
			return t.CreatedDate;
		}

		public DateTime GetThreadLastDate(int threadID) {
			DataHandlerV4.MessageThread t = getMessageThread(threadID);
			return t.LastDate;
		}

		public int GetNumberOfMessageThreadIDs() {
			int count;
			lock (this) {
				count = list.Count;
			}
			return count;
		}

		public int[] GetMessageThreadIDs(int index, int length) {
			int[] arr;
			lock (this) {
				// Clamps the range to the list. Example: with 10 IDs, index 8 and length 5 give 2
				// entries, and an index past the end gives none.
				int len = Math.Max(0, Math.Min(list.Count - index, length));
				arr = new int[len];
				for (int i = 0; i < len; i++) {
					arr[i] = list[i + index];
				}
			}
			return arr;
		}
	}
}
