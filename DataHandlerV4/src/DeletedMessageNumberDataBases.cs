/*
 * Routes deletion records for any message number to the store for its block of 100. For example,
 * 1234 goes to the store for base 1200 as partial number 34. Each per-block store is created on
 * first use and cached by base number, and RemoveDB drops a block from the cache and moves its
 * file aside.
 */
using System.Collections;
using System.IO;

namespace DataHandlerV4 {
	/// <summary>
	/// DeletedMessageNumberDataBases の概要の説明です。
	/// </summary>
	public class DeletedMessageNumberDataBases {
		readonly FileLayoutManagerForML fileLayout;
		readonly Hashtable cache = new Hashtable();

		/// <summary>
		/// Integer division truncates, so 1299 and 1200 both give 1200. A negative number gives a
		/// negative remainder, which the per-block store then rejects.
		/// </summary>
		private int getBaseNumber(int messageNumber) {
			return (messageNumber / 100) * 100;
		}

		/// <summary>
		/// Creating under the lock ensures each block gets one cached instance, so Add calls on
		/// that block share one table and one file.
		/// </summary>
		private DeletedMessageNumberDataBase getDB(int messageNumber){
			lock(this){
				if(cache[getBaseNumber(messageNumber)] != null){
					return (DeletedMessageNumberDataBase)
						cache[getBaseNumber(messageNumber)];
				}else{
					DeletedMessageNumberDataBase deletedMessageNumberDataBase;
					deletedMessageNumberDataBase =
						new DeletedMessageNumberDataBase(fileLayout, getBaseNumber(messageNumber));
					cache[getBaseNumber(messageNumber)] = deletedMessageNumberDataBase;
					return deletedMessageNumberDataBase;
				}
			}
		}

		public void Add(int messageNumber, string reason) {
			getDB(messageNumber).Add(messageNumber % 100, reason);
		}

		public bool IsDeleted(int messageNumber) {
			return getDB(messageNumber).IsDeleted(messageNumber % 100);
		}

		public string GetReasonString(int messageNumber) {
			return getDB(messageNumber).GetReasonString(messageNumber % 100);
		}

		/// <summary>
		/// After the cache entry is removed and the file is renamed to .bak, the next access for
		/// this block loads from a missing file and starts with an empty table.
		/// </summary>
		public void RemoveDB(int messageNumber){
			lock(this){
				if(cache[getBaseNumber(messageNumber)] != null){
					cache.Remove(getBaseNumber(messageNumber));
				}
				string fname = this.fileLayout.GetDelMsgFileName(getBaseNumber(messageNumber));
				string bakname = Path.ChangeExtension(fname,".bak");
				if (File.Exists(fname)) {
					File.Delete(bakname);
					File.Move(fname,bakname);
				}
			}
		}

		public DeletedMessageNumberDataBases(FileLayoutManagerForML fileLayout){
			this.fileLayout = fileLayout;
		}
	}
}
