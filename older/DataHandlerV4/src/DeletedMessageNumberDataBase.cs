/*
 * Keeps a table for one block of 100 message numbers, mapping each number within the block (0 to
 * 99) to its deletion reason. The table is loaded from an XML file at construction and rewritten
 * in full on each Add. A missing file on load gives an empty table. Saving writes a temporary file
 * and swaps it in, keeping the previous file as .bak.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Xml;

namespace DataHandlerV4 {
	/// <summary>
	/// 削除されたメッセージ番号を覚える
	/// 部分メッセージ番号(0～99)ごとにフィアルが分割されている
	/// シリアライズはSystem.Xml.Serialization.XmlSerializerでもよいのだが、なんとなく自分で書く
	/// </summary>
	public class DeletedMessageNumberDataBase {
		private readonly string fullpath;

		/// <summary>
		/// Namespace of every element read and written; elements in other namespaces are skipped on
		/// load.
		/// </summary>
		private const string xmlns = "http://www.sellavio.co.jp/xmlns/listtei/deletedMessageNumberDataBase";

		/// <summary>
		/// Keys are int numbers within the block; values are reason strings.
		/// </summary>
		private readonly Hashtable table = new Hashtable();

		/// <summary>
		/// Skips nodes until the deletedMessageNumbers root, then reads each deletedMessageNumber
		/// as a number element followed by a reason element, in that order. Other nodes are stepped
		/// over, and a repeated number keeps the later reason.
		/// </summary>
		private void load(){
			try{
				XmlTextReader reader = new XmlTextReader(fullpath);
				// With no resolver set, external DTDs and entities are not fetched.
				reader.XmlResolver = null;
				try{
					while(true){
						reader.MoveToContent();
						if(reader.EOF){
							return;
						}
						if (reader.IsStartElement("deletedMessageNumbers", xmlns)){
							break;
						}else{
							reader.Read();
						}
					}
					while(true){
						reader.MoveToContent();
						if(reader.EOF){
							return;
						}
						if (reader.IsStartElement("deletedMessageNumber", xmlns)){
							reader.Read();
							if(reader.EOF){
								return;
							}
							reader.MoveToContent();
							if(reader.EOF){
								return;
							}
							string num = reader.ReadElementString("number", xmlns);
							string reason = reader.ReadElementString("reason", xmlns);
							table[int.Parse(num)] = reason;
						}else{
							reader.Read();
						}
					}
				}finally{
					reader.Close();
				}
			}catch(FileNotFoundException){
				//ない時はつくっておくからべつにええやん
			}
		}

		/// <summary>
		/// Writes to .$$$, replaces any old .bak with the current file, then moves the new file in.
		/// Entry order follows Hashtable enumeration, so it can differ between saves.
		/// </summary>
		private void save(){
			string newPath = Path.ChangeExtension(fullpath, ".$$$");
			string bakPath = Path.ChangeExtension(fullpath, ".bak");
			XmlTextWriter writer = new XmlTextWriter(newPath, Encoding.UTF8);
			try{
				writer.WriteStartDocument();
				writer.WriteStartElement("deletedMessageNumbers", xmlns);
				writer.WriteWhitespace("\r\n");
				foreach(int num in table.Keys){
					writer.WriteStartElement("deletedMessageNumber", xmlns);
					writer.WriteWhitespace("\r\n");
					writer.WriteElementString("number", xmlns, num.ToString());
					writer.WriteWhitespace("\r\n");
					writer.WriteElementString("reason", xmlns, (string)table[num]);
					writer.WriteWhitespace("\r\n");
					writer.WriteEndElement();
					writer.WriteWhitespace("\r\n");
				}
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteEndDocument();
			}finally{
				writer.Close();
			}
			
			if(File.Exists(fullpath)){
				File.Delete(bakPath);
				File.Move(fullpath, bakPath);
			}
			
			File.Move(newPath, fullpath);
		}
		/// <summary>
		/// 引数が0～99であることを確認する
		/// </summary>
		/// <param name="partialMessageNumber"></param>
		private void checkPartialMessageNumber(int partialMessageNumber){
			if(partialMessageNumber < 0 || partialMessageNumber >= 100){
				throw new InvalidOperationException("部分メッセージ番号は0～99の範囲です");
			}
		}
		/// <summary>
		/// 削除されたメッセージ番号を追加する
		/// </summary>
		/// <param name="partialMessageNumber"></param>
		/// <param name="reason"></param>
		public void Add(int partialMessageNumber, string reason){
			// Out-of-range numbers throw before the lock is taken, so nothing is stored or saved.
			checkPartialMessageNumber(partialMessageNumber);

			lock(this){
				// A number already present gets its reason replaced.
				table[partialMessageNumber] = reason;
				save();
			}
		}
		/// <summary>
		/// 指定された部分メッセージ番号が削除されているかどうかを調べる。
		/// </summary>
		/// <param name="partialMessageNumber"></param>
		/// <returns>指定された部分メッセージ番号が削除されたメッセージ番号ならばtrue</returns>
		public bool IsDeleted(int partialMessageNumber){
			checkPartialMessageNumber(partialMessageNumber);

			return table.ContainsKey(partialMessageNumber);
		}
		public string GetReasonString(int partialMessageNumber){
			checkPartialMessageNumber(partialMessageNumber);

			if(! table.ContainsKey(partialMessageNumber)){
				throw new InvalidOperationException("削除情報が存在しないメッセージ番号です");
			}
			return (string)table[partialMessageNumber];
		}

		public DeletedMessageNumberDataBase(FileLayoutManagerForML fileLayout, int baseMessageNumber){
			// The file name comes from the layout for the block's base number, such as 12300.
			this.fullpath = fileLayout.GetDelMsgFileName(baseMessageNumber);
			load();
		}
	}
}
