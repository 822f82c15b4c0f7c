/*
 * Keeps a map from message number to thread ID, along with the smallest and largest keys, which
 * are -1 when the map is empty. Changes stay in memory until Update writes the whole table to XML
 * through a temp file and a .bak rename. The constructor loads the file, and a missing file gives
 * an empty map.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;

namespace DataHandlerV4 {
	/// <summary>
	/// MessageThreadReverseIndexの概要の説明です。
	/// </summary>
	public class MessageThreadReverseIndex {
		const string xmlns = "http://www.sellavio.co.jp/xmlns/listtei/messageThreadReverseIndex";

		const string KEYWORD_list = "list";
		const string KEYWORD_item = "item";
		const string KEYWORD_key = "key";
		const string KEYWORD_value = "value";

		const string KEYWORD_mtrev = "mtrev";

		private FileLayoutManagerForML layout;
		private Hashtable table = new Hashtable();

		/// <summary>
		/// -1 means no key. Keys set through the indexer are at least 0, so -1 cannot be a real
		/// key.
		/// </summary>
		private int minKey = -1;
		public int MinKey {
			get{
				return minKey;
			}
		}

		private int maxKey = -1;
		public int MaxKey {
			get{
				return maxKey;
			}
		}

		public void Clear() {
			lock(this){
				table.Clear();
				minKey = -1;
				maxKey = -1;
			}
		}

		public int Count {
			get{
				return table.Count;
			}
		}

		/// <summary>
		/// Widens the range as keys arrive. For example, keys 5 then 3 give minKey 3 and maxKey 5.
		/// </summary>
		private void setValue(int key, int val){
			table[key] = val;
			if ((key < minKey)||(minKey == -1)) {
				minKey = key;
			}
			if ((key > maxKey)||(maxKey == -1)) {
				maxKey = key;
			}
		}

		public int this[int keyMessageNumber]{
			get{
				lock(this){
					if (!table.ContainsKey(keyMessageNumber)) {
						throw new System.InvalidOperationException("存在しないキーに対応するデータが要求されました。");
					}
					return (int)table[keyMessageNumber];
				}
			}
			set{
				lock(this){
					// Negative keys are rejected so they can never be confused with the -1 "no
					// key" marker.
					if ( keyMessageNumber < 0 ) {
						throw new System.InvalidOperationException("MessageThreadReverseIndexクラスのキーは0以上でなければなりません。");
					}
					setValue(keyMessageNumber, value);
				}
			}
		}

		public bool ContainsKey(int keyMessageNumber){
			lock(this){
				return table.ContainsKey(keyMessageNumber);
			}
		}

		/// <summary>
		/// When the removed key was the minimum or the maximum, the code scans one number at a time
		/// toward the remaining keys for the new bound. For example, with keys {3, 7, 9}, removing
		/// 3 checks 4 to 7 and gives minKey 7. The cost grows with the gap between keys.
		/// </summary>
		public void Remove(int keyMessageNumber){
			lock(this){
				table.Remove(keyMessageNumber);
				if (table.Count == 0) {
					minKey = -1;
					maxKey = -1;
					return;
				}

				if (keyMessageNumber == minKey) {
					minKey = -1;
					for (int i = keyMessageNumber; i < int.MaxValue; ) {
						i++;
						if(table.ContainsKey(i)){
							minKey = i;
							break;
						}
					}
				}
				if (keyMessageNumber == maxKey) {
					maxKey = -1;
					for (int i = keyMessageNumber; 0 <= i; ) {
						i--;
						if(table.ContainsKey(i)){
							maxKey = i;
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Expects a list root in this namespace holding item elements with key and value
		/// attributes. Reading stops at the first non-item element, and the list must then close.
		/// Keys go through setValue, so minKey and maxKey are rebuilt as the file is read.
		/// </summary>
		private void load(string filename){
			table.Clear();
			if (!File.Exists(filename)) {
				return;
			}
			XmlTextReader r = new XmlTextReader(filename);
			r.XmlResolver = null;
			try{
				r.MoveToContent();
				r.ReadStartElement(KEYWORD_list, xmlns);
				while(true){
					r.MoveToContent();
					if(!r.IsStartElement(KEYWORD_item, xmlns)){
						break;
					}

					int key = int.Parse(r.GetAttribute(KEYWORD_key));
					int val = int.Parse(r.GetAttribute(KEYWORD_value));
					setValue(key,val);

					// Read moves past the empty item element to whatever follows.
					r.Read();
				}
				r.ReadEndElement();
			}finally{
				r.Close();
			}
		}

		private void save(string filename){
			XmlTextWriter w = new XmlTextWriter(filename, System.Text.Encoding.UTF8);

			try{
				w.WriteStartDocument();
				w.WriteWhitespace("\r\n");
				// The root gets the mtrev prefix. load matches by local name and namespace, so the
				// prefix does not affect reading.
				w.WriteStartElement(KEYWORD_mtrev, KEYWORD_list, xmlns);
				w.WriteWhitespace("\r\n");
				foreach(int k in table.Keys){
					w.WriteStartElement(KEYWORD_item, xmlns);
					w.WriteAttributeString(KEYWORD_key, k.ToString());
					w.WriteAttributeString(KEYWORD_value, (table[k].ToString()));
					w.WriteEndElement();
					w.WriteWhitespace("\r\n");
				}
				w.WriteEndElement();
				w.WriteEndDocument();
			}finally{
				w.Close();
			}
		}

		/// <summary>
		/// Saves to .$$$, then moves the current file to .bak, replacing any old .bak, and renames
		/// the temp file into place.
		/// </summary>
		public void Update(){
			lock(this){
				string tmp = Path.ChangeExtension(layout.GetMessageThreadReverseIndexFileName(),".$$$");
				string bak = Path.ChangeExtension(layout.GetMessageThreadReverseIndexFileName(),".bak");

				this.save(tmp);

				File.Delete(bak);
				if (File.Exists(layout.GetMessageThreadReverseIndexFileName())) {
					File.Move(layout.GetMessageThreadReverseIndexFileName(), bak);
				}
				File.Move(tmp, layout.GetMessageThreadReverseIndexFileName());
			}
		}

		public MessageThreadReverseIndex(FileLayoutManagerForML layout){
			lock(this){
				this.layout = layout;
				this.load(layout.GetMessageThreadReverseIndexFileName());
			}
		}
	}
}
