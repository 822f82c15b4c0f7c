/*
 * Groups messages into threads and keeps three pieces of state: the thread ID list, a persisted
 * reverse index from message number to thread ID, and a weak-reference cache of loaded
 * MessageThread objects. A new thread takes its first message's number as its ID. Adding a message
 * appends it to the referenced message's thread if that message is indexed and the thread accepts
 * it; otherwise it starts a new thread. Removing a message drops it from its thread, or, if it is
 * the first message, deletes the thread and moves the rest to a new one. Public mutators take the
 * instance lock, and the private helpers rely on the caller holding it.
 */
using System;
using ListTeiPublicExceptions;
using LTUtil;
using System.Collections;
using System.IO;

namespace DataHandlerV4 {
	public class MessageThreadManager {
		readonly FileLayoutManagerForML layoutML;

		private MessageThreadIDList list;
		private MessageThreadReverseIndex reverseIndex;

		/// <summary>
		/// Weak references let unused threads be collected. On a miss, getMessageThread reloads the
		/// thread from its file.
		/// </summary>
		private Hashtable  messageThreadCache = new Hashtable();
		/// <summary>
		/// Returns the cached thread if it is still alive, otherwise loads it and caches it again.
		/// A missing thread file comes out as MessageThreadNotFoundException.
		/// </summary>
		private MessageThread getMessageThread(int messageThreadID){
			lock(this){
				// キャッシュにあるか確認する
				try{
					WeakReference wr = (WeakReference)messageThreadCache[messageThreadID];
					if(wr != null && wr.IsAlive){
						MessageThread cached = (MessageThread)wr.Target;
						// Target can become null after IsAlive returns true if a collection runs
						// in between, so it is checked again before use.
						if (cached != null) {
							return cached;
						}
					}

					MessageThread mt = new MessageThread(messageThreadID, layoutML);
					WeakReference newValue = new WeakReference(mt);
					messageThreadCache[messageThreadID] = newValue;
					return mt;
				}catch(FileNotFoundException){
					throw new MessageThreadNotFoundException("メッセージスレッドID " + messageThreadID.ToString() + " のメッセージスレッドは見つかりません。");
				}
			}
		}

		/// <summary>
		///記事全消去に伴うメッセージスレッド情報全消去
		/// </summary>
		public void DeletePermanent(){
			lock(this){
				list.Clear();
				reverseIndex.Clear();
				messageThreadCache.Clear();

				// The wildcard path is split into a directory and a file-name pattern because
				// Directory.GetFiles takes them separately.
				string tgpath = layoutML.GetMessageThreadFileNameWildCard();
				string[] threadFiles = System.IO.Directory.GetFiles(Path.GetDirectoryName(tgpath), Path.GetFileName(tgpath));
				foreach (string fname in threadFiles) {
					File.Delete(fname);
				}
				// The list and reverse index were only cleared in memory; the reverse index file
				// is remaining here.
				File.Delete(layoutML.GetMessageThreadReverseIndexFileName());
			}
		}

		/// <summary>
		///記事をメッセージスレッドから取り除く。
		/// </summary>
		/// <param name="targetMessageHeaders">取り除く対象となるMailHeaders</param>
		private void freeMessageFromMessageThread(MailHeaders targetMessageHeaders){
			// A message that is not in the reverse index belongs to no thread, so there is nothing
			// to change.
			int targetMessageNumber = MessageThread.GetMessageNumberFromHeader(targetMessageHeaders);

			if(!reverseIndex.ContainsKey(targetMessageNumber)){ //そもそもスレッド連鎖に参加してない人は抜ける
				return;
			}
			int threadID = reverseIndex[targetMessageNumber];

			try{
				MessageThread thread = this.getMessageThread(threadID);

				// Removing a thread's first message ends the thread, because the thread's ID is
				// that message's number.
				if (thread.IsFirstMessageNumber(targetMessageNumber)) {

					//スレッド全削除。スレッド番号は失われスレッドは終了。
					list.Remove(threadID);
					messageThreadCache.Remove(threadID);
					// The thread file is deleted, but the in-memory thread is still used below to
					// build the thread for the remaining messages.
					File.Delete(layoutML.GetMessageThreadFileName(threadID));

					//スレッドの流れのように意味があるかはともかく、
					//消えたスレッド中の他の記事は次のスレッドに再配置する。
					if (thread.Count > 1) {
						// Every remaining message is re-indexed to the new thread's ID, and the
						// index is saved before the new thread is cached.
						MessageThread remaining = thread.CreateMessageThreadWithoutFirstMessage();
						list.Add(remaining.MessageThreadID);

						for (int i = 0; i < remaining.Count; i++) {
							reverseIndex[remaining[i]] = remaining.MessageThreadID;
						}
						reverseIndex.Update(); //先にリバースインデックスを更新

						// Hashtable.Add, unlike the indexer, throws if this ID is already a key in
						// the cache.
						messageThreadCache.Add(remaining.MessageThreadID,new WeakReference(remaining));
					}

				}else{

					//スレッドから記事削除。スレッド番号は維持。
					thread.RemoveByMessageNumber(targetMessageNumber);	
					// Saves the shortened thread; its ID and the other messages' index entries
					// stay as they are.
					thread.Update();
				}

			}catch(MessageThreadNotFoundException){
				//nothing for as it's intentional
			}

			//逆引きインデックスを削除
			reverseIndex.Remove(targetMessageNumber);
			// Runs whether or not the thread was found, so the removed message's index entry is
			// always removed and saved, even when its thread file is missing.
			reverseIndex.Update();
		}

		/// <summary>
		///新しいスレッドを作る
		///新しいスレッドの最初の記事番号は、記事Xの番号とする。
		///<remarks>新しい記事を処理するときに呼ぶ</remarks>
		///</summary>
		/// <param name="targetMessageHeaders"></param>
		private void addNewMessageThread(MailHeaders targetMessageHeaders){
			// The thread ID equals the message number. For example, message 57 starts thread 57,
			// and reverseIndex[57] becomes 57.
			int messageNumber = MessageThread.GetMessageNumberFromHeader(targetMessageHeaders);
			list.Add(messageNumber);
			MessageThread thread = new MessageThread(messageNumber,targetMessageHeaders, layoutML);
			messageThreadCache[messageNumber] = new WeakReference(thread);

			reverseIndex[messageNumber] = messageNumber;
			reverseIndex.Update();
		}

		/// <summary>
		///記事Xの親記事Yが逆引きインデックスから得られたスレッドの中にいて、
		///そのスレッドに追加できるならば、スレッドにXを追加する。
		///そうでなければ、新しいスレッドを作る。
		/// </summary>
		/// <param name="targetMessageHeaders">Append対象のヘッダ</param>
		/// <param name="referMessageHeaders">Append対象メッセージが返信関係にある記事のヘッダ</param>
		private void appendReferMessageThread(MailHeaders targetMessageHeaders, MailHeaders referMessageHeaders){
			// A referenced message that is in no thread cannot be joined, so the new message
			// starts its own thread.
			int referMessageNumber = MessageThread.GetMessageNumberFromHeader(referMessageHeaders);

			if(!reverseIndex.ContainsKey(referMessageNumber)){
				addNewMessageThread(targetMessageHeaders); //新規スレッド
				return;
			}
			int threadID = reverseIndex[referMessageNumber];
			MessageThread thread = this.getMessageThread(threadID);

			int targetMessageNumber = MessageThread.GetMessageNumberFromHeader(targetMessageHeaders);
			// When the thread refuses the message, a new thread is started instead of appending.
			if (!thread.AvailableAppend(targetMessageNumber)) {
				addNewMessageThread(targetMessageHeaders); //新規スレッド
				return;
			}
			// The thread is sorted by the message's date and saved before the reverse index
			// records the new member.
			thread.AppendAndSort(
				targetMessageNumber,
				MessageThread.GetDateFromHeader(targetMessageHeaders));
			thread.Update();
			reverseIndex[targetMessageNumber] = threadID;
			reverseIndex.Update();
		}

		/// <summary>
		///記事の取り消し
		/// </summary>
		/// <param name="targetMessageHeaders">取り消し対象のヘッダ</param>
		public void DeleteMessageFromMessageThread(MailHeaders targetMessageHeaders){
			lock(this){
				this.freeMessageFromMessageThread(targetMessageHeaders);
			}
		}
		
		/// <summary>
		///記事Xをスレッドに追加する。参照先がなければ新しいスレッドを作る。
		/// </summary>
		/// <param name="targetMessageHeaders">追加する記事</param>
		/// <param name="referMessageHeaders">追加する記事の参照先</param>
		public void AddRefer(MailHeaders targetMessageHeaders, MailHeaders referMessageHeaders){
			lock(this){
				if (referMessageHeaders == null) {
					this.addNewMessageThread(targetMessageHeaders);	
				} else {
					this.appendReferMessageThread(targetMessageHeaders, referMessageHeaders);
				}
			}
		}

		/// <summary>
		///記事Xを今のスレッドから取り除き、新しい参照に従ってスレッドに追加し直す。
		///</summary>
		/// <param name="targetMessageHeaders">変更対象となる記事のヘッダ</param>
		/// <param name="referMessageHeaders">変更対象の記事の新しい参照</param>
		public void ReplaceRefer(MailHeaders targetMessageHeaders, MailHeaders referMessageHeaders){
			// The old placement is removed before the new one is added. AddRefer takes the same
			// lock again, which Monitor allows for the thread that already holds it.
			lock(this){
				this.freeMessageFromMessageThread(targetMessageHeaders);
				this.AddRefer(targetMessageHeaders, referMessageHeaders);
			}
		}
		
		/// <summary>
		/// 記事Xの参照を外し、Xを新しいスレッドに置く
		/// </summary>
		public void RemoveRefer(MailHeaders targetMessageHeaders){
			// Passing null makes AddRefer start a new thread whose ID is this message's number.
			this.ReplaceRefer( targetMessageHeaders, null);
		}

		/// <summary>
		/// 記事Xをスレッドリストから取り除く。
		/// </summary>
		public void RemoveReferPermanent(MailHeaders targetMessageHeaders){
			lock(this){
				this.freeMessageFromMessageThread(targetMessageHeaders);
			}
		}
		
		/// <summary>
		/// 記事Xが所属するメッセージスレッドIDを返す
		/// </summary>
		public int GetThreadID(int messageNumber){
			// Throws InvalidOperationException from the index if the message is in no thread.
			return this.reverseIndex[messageNumber];
		}

		/// <summary>
		/// メッセージスレッドIDを持つスレッドのメッセージ数を返す。
		/// </summary>
		public int GetThreadMessageCount(int messageThreadID){
			MessageThread thread =this.getMessageThread(messageThreadID);
			return thread.Count;
		}

		/// <summary>
		/// メッセージスレッドIDを持つスレッドindex番目にあるメッセージのメッセージ番号を返す
		/// </summary>
		/// <param name="messageThreadID"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		public int GetMessageNumberInThread(int messageThreadID, int index){
			// An out-of-range index is rethrown as InvalidOperationException, with the original
			// exception kept as the inner exception.
			try{
				MessageThread thread =this.getMessageThread(messageThreadID);
				return thread[index];
			}catch(System.ArgumentOutOfRangeException f){
				throw new InvalidOperationException(index + "はメッセージスレッドに存在しないインデックス番号です。",f);
			}
		}
		
		/// <summary>
		/// メッセージスレッドIDがあるかどうか。
		/// メッセージスレッドは存在するときtrueを返す。
		/// 非存在のスレッドIDを指定したときは、例外ではなくfalseを返す。
		/// </summary>
		/// <param name="messageThreadID"></param>
		/// <returns></returns>
		public bool IsMessageThreadID(int messageThreadID){
			// A successful check also loads the thread into the cache as a side effect.
			try{
				this.getMessageThread(messageThreadID);
				return true;
			}catch(MessageThreadNotFoundException){
				return false;
			}
		}

		/// <summary>
		///新規スレッドのリストを逆向きに作成
		/// </summary>
		public int[] GetNewThreadIDs(int numberOfResults){
			// Walks message numbers from the highest indexed one down to 0 and collects each
			// thread ID once, in order of its newest message. For example, with {10→3, 9→9, 8→3,
			// 5→5} and numberOfResults 2, the result is [3, 9]. An empty index has MaxKey -1, so
			// the result is empty.
			ArrayList results = new ArrayList();
			for (int i = reverseIndex.MaxKey; (i >= 0)  && (results.Count < numberOfResults); i--) {
				if(reverseIndex.ContainsKey(i)){
					int tid = reverseIndex[i];
					if (!results.Contains(tid)) {
						results.Add(tid);	
					}
				}
			}
			return (int[])results.ToArray(typeof(int));
		}
		
		//スレッドの名前
		public string GetThreadName(int threadID){
			MessageThread thread = this.getMessageThread(threadID);
			return thread.Name;
		}

		//スレッドの作成された日付
		public DateTime GetThreadCreatedDate(int threadID){
			MessageThread thread = this.getMessageThread(threadID);
			return thread.CreatedDate;
		}

		//スレッドの最終更新日付
		public DateTime GetThreadLastDate(int threadID){
			MessageThread thread = this.getMessageThread(threadID);
			return thread.LastDate;
		}

		public int GetNumberOfMessageThreadIDs(){
			lock(this){
				return list.Count;
			}
		}

		public int[] GetMessageThreadIDs( int index, int length){
			lock(this){
				// Clamps the slice to the list. For example, Count 10, index 8 and length 5 give 2
				// IDs, and an index of 10 or more gives none.
				int numberOfIDs = Math.Max(0, Math.Min(list.Count - index, length));

				int[] threadIDs = new int[numberOfIDs];
				for (int i = 0; i < numberOfIDs; i++) {
					threadIDs[i] = list[i + index];
				}
				return threadIDs;
			}
		}

		/// <summary>
		/// Both the thread list and the reverse index are loaded from the layout's files when the
		/// manager is built.
		/// </summary>
		public MessageThreadManager(FileLayoutManagerForML layoutML){
			this.layoutML = layoutML;
			this.list = new MessageThreadIDList(layoutML);
			this.reverseIndex = new MessageThreadReverseIndex(layoutML);
		}
	}
}
