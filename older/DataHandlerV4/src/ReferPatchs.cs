/*
 * Holds an in-memory map from one message number to another, loaded from an XML file at
 * construction. Changes made through the indexer or Remove stay in memory until Update writes the
 * whole map to a temporary file and swaps it in, keeping the previous file as .bak.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;

namespace DataHandlerV4 {
	/// <summary>
	/// パッチの参照元と参照先の情報を記録しておくクラス。
	/// </summary>
	public class ReferPatchs {
		/// <summary>
		/// 参照元と参照先を格納するテーブル
		/// </summary>
		private Hashtable table = new Hashtable();

		private const string xmlns = "http://www.sellavio.co.jp/xmlns/listtei/referPatchs";
		
		private const string KEYWORD_list = "list";
		private const string KEYWORD_item = "item";
		private const string KEYWORD_key = "key";
		private const string KEYWORD_value = "value";

		private const string KEYWORD_referPatch = "referPatch";

		private FileLayoutManagerForML layout;

		/// <summary>
		/// テーブルを引く。存在しなければ-1を返す。
		/// テーブルに代入する場合、メソッド終了前にUpdateメソッドを呼ばないとファィlに吸い上げられないので注意すること。
		/// </summary>
		/// <param name="key">引数(int)</param>
		/// <returns>引数に対応する値(int)</returns>
		public int this[int key] {
			// Negative keys throw; a missing key reads as -1.
			get{
				lock(this){
					if(key < 0){
						throw new InvalidOperationException("メッセージ番号を負数にすることはできません。");
					}
					if(! table.ContainsKey(key)){
						return -1;
					}
					return (int)table[key];
				}
			}
			set{
				lock(this){
					if(key < 0){
						throw new InvalidOperationException("メッセージ番号を負数にすることはできません。");
					}
					table[key] = value;
				}
			}
		}

		public bool ContainsKey(int key){
			lock(this){
				return table.ContainsKey(key);
			}
		}
		public void Remove(int key){
			lock(this){
				table.Remove(key);
			}
		}
		
		/// <summary>
		/// Expects a list root in the namespace holding item elements with integer key and value
		/// attributes, such as &lt;item key="120" value="98"/&gt;. Reading stops at the first node
		/// that is not an item, and the list end tag must follow. A missing file leaves the table
		/// empty.
		/// </summary>
		private void load(string filename){
			this.table.Clear();
			if(!File.Exists(filename)){
				return;
			}
			XmlTextReader reader = new XmlTextReader(filename);
			reader.XmlResolver = null;
			try{
				reader.MoveToContent();
				reader.ReadStartElement(ReferPatchs.KEYWORD_list, ReferPatchs.xmlns);
				while(true){
					reader.MoveToContent();
					if(! reader.IsStartElement(ReferPatchs.KEYWORD_item, ReferPatchs.xmlns)){
						break;
					}
					int key = int.Parse(reader.GetAttribute(ReferPatchs.KEYWORD_key));
					int value = int.Parse(reader.GetAttribute(ReferPatchs.KEYWORD_value));
					this.table[key] = value;
					reader.Read();
				}
				reader.ReadEndElement();
			}finally{
				reader.Close();
			}
		}
		private void save(string filename){
			XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8);
			try{
				writer.WriteStartDocument();
				writer.WriteWhitespace("\r\n");
				// The root is written as list with the prefix referPatch; items in the same
				// namespace take that prefix as well, and load matches them by namespace rather
				// than by prefix.
				writer.WriteStartElement(ReferPatchs.KEYWORD_referPatch, ReferPatchs.KEYWORD_list, ReferPatchs.xmlns);
				writer.WriteWhitespace("\r\n");
				foreach(int key in table.Keys){
					writer.WriteStartElement(ReferPatchs.KEYWORD_item, ReferPatchs.xmlns);
					writer.WriteAttributeString(ReferPatchs.KEYWORD_key, key.ToString());
					writer.WriteAttributeString(ReferPatchs.KEYWORD_value, table[key].ToString());
					writer.WriteEndElement();
					writer.WriteWhitespace("\r\n");
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}finally{
				writer.Close();
			}
		}
		
		/// <summary>
		/// 参照関係をファイルに書き出す。
		/// IO例外が起こる。
		/// </summary>
		public void Update(){
			lock(this){
				// Same swap as elsewhere: the new contents go to .$$$, the current file becomes
				// .bak, then .$$$ takes the real name.
				string newPath = Path.ChangeExtension(layout.GetReferPatchsFileName(), ".$$$");
				string bakPath = Path.ChangeExtension(layout.GetReferPatchsFileName(), ".bak");
				save(newPath);
				File.Delete(bakPath);
				if(File.Exists(layout.GetReferPatchsFileName())){
					File.Move(layout.GetReferPatchsFileName(), bakPath);
				}
				File.Move(newPath, layout.GetReferPatchsFileName());
			} /* lock */
		}

		public ReferPatchs(FileLayoutManagerForML layout) {
			lock(this){
				this.layout = layout;
				load(layout.GetReferPatchsFileName());
			} /* lock */
		}
	}
}
