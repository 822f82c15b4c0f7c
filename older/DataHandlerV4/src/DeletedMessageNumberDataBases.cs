/*
 * Routes whole message numbers to per-block deleted-number tables, one table per 100 numbers,
 * creating and caching each block's table on first use. Each call splits the number into a block
 * base and a position within that block.
 */
using System.Collections;
using System.IO;

namespace DataHandlerV4 {
	/// <summary>
	/// 削除されたメッセージ番号を覚えるデータベース群。
	/// </summary>
	public class DeletedMessageNumberDataBases {
		private readonly Hashtable cache = new Hashtable();

		private readonly FileLayoutManagerForML fileLayout;
		
		private int getBaseNumber(int messageNumber){
			// 12345 gives base 12300 and position 45. A negative number such as -5 gives base 0
			// and position -5, which the block table rejects with an exception.
			return messageNumber / 100 * 100;
		}
		private DeletedMessageNumberDataBase getDB(int messageNumber){
			lock(this){
				// Checked and filled under the lock so concurrent callers share one table per
				// block.
				if(cache[getBaseNumber(messageNumber)] != null){
					return (DeletedMessageNumberDataBase)cache[getBaseNumber(messageNumber)];
				}
				DeletedMessageNumberDataBase newDB =
					new DeletedMessageNumberDataBase(fileLayout, getBaseNumber(messageNumber));
				cache[getBaseNumber(messageNumber)] = newDB;
				return newDB;
			}
		}
		/// <summary>
		/// 削除されたメッセージ番号を追加する
		/// </summary>
		/// <param name="messageNumber"></param>
		/// <param name="reason"></param>
		public void Add(int messageNumber, string reason){
			DeletedMessageNumberDataBase db = getDB(messageNumber);
			db.Add(messageNumber % 100, reason);
		}
		/// <summary>
		/// 指定された部分メッセージ番号が削除されているかどうかを調べる。
		/// </summary>
		/// <param name="messageNumber"></param>
		/// <returns>指定された部分メッセージ番号が削除されたメッセージ番号ならばtrue</returns>
		public bool IsDeleted(int messageNumber){
			DeletedMessageNumberDataBase db = getDB(messageNumber);
			return db.IsDeleted(messageNumber % 100);
		}
		/// <summary>
		/// 削除されたメッセージ番号の削除理由を返す
		/// </summary>
		/// <param name="messageNumber"></param>
		/// <returns></returns>
		public string GetReasonString(int messageNumber){
			DeletedMessageNumberDataBase db = getDB(messageNumber);
			return db.GetReasonString(messageNumber % 100);
		}
		/// <summary>
		/// Drops the cached table and renames the block's file to .bak, replacing any older .bak,
		/// so the next access loads an empty table.
		/// </summary>
		public void RemoveDB(int messageNumber){
			lock(this){
				if(cache[getBaseNumber(messageNumber)] != null){
					cache.Remove(getBaseNumber(messageNumber));
				}
				string delMsgFileName = fileLayout.GetDelMsgFileName(getBaseNumber(messageNumber));
				string delMsgFileNameA = Path.ChangeExtension(delMsgFileName, ".bak");
				if(File.Exists(delMsgFileName)){
					File.Delete(delMsgFileNameA);
					File.Move(delMsgFileName, delMsgFileNameA);
				}
			}
		}
		
		public DeletedMessageNumberDataBases(FileLayoutManagerForML fileLayout){
			this.fileLayout = fileLayout;
		}
	}
}
