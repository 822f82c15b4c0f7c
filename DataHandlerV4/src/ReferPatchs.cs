/*
 * Keeps a map from message number to another int, persisted as XML with the same item, key and
 * value layout as the reverse index but with its own namespace and root prefix. Changes stay in
 * memory until Update rewrites the file through a temp file and a .bak rename. The constructor
 * loads the file, and a missing file gives an empty map.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;

namespace DataHandlerV4 {
	/// <summary>
	///ReferPatchsの概要の説明です。
	/// </summary>
	public class ReferPatchs {
		const string xmlns = "http://www.sellavio.co.jp/xmlns/listtei/referPatchs";

		const string KEYWORD_list = "list";
		const string KEYWORD_item = "item";
		const string KEYWORD_key = "key";
		const string KEYWORD_value = "value";

		const string KEYWORD_referPatch = "referPatch";

		private FileLayoutManagerForML layout;
		private Hashtable table = new Hashtable();

		/// <summary>
		/// A missing key returns -1 instead of throwing. Only negative keys throw.
		/// </summary>
		public int this[int key]{
			get{
				lock(this){
					if (key < 0) {
						throw new System.InvalidOperationException("メッセージ番号を負数にすることはできません。");
					}
					if (!table.ContainsKey(key)) {
						return -1;
					} else {
						return (int)table[key];
					}
				}
			}
			set{
				lock(this){
					if (key < 0) {
						throw new System.InvalidOperationException("メッセージ番号を負数にすることはできません。");
					}
					// Setting a value changes only the in-memory table; Update must be called to
					// persist it.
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
		/// Stops at the first non-item element, then requires the list to close. Keys read from the
		/// file skip the indexer's negative-key check.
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
					table[key] = val;

					r.Read();
				}
				r.ReadEndElement();
			}finally{
				r.Close();
			}
		}

		private void save(string filename){
			// Entries are written in Hashtable key order, which need not be numeric order.
			XmlTextWriter w = new XmlTextWriter(filename, System.Text.Encoding.UTF8);

			try{
				w.WriteStartDocument();
				w.WriteWhitespace("\r\n");
				w.WriteStartElement(KEYWORD_referPatch, KEYWORD_list, xmlns);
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
		/// The backup is deleted and the current file moved aside before the temp file takes its
		/// name, because File.Move fails when the target exists.
		/// </summary>
		public void Update(){
			lock(this){
				string tmp = Path.ChangeExtension(layout.GetReferPatchsFileName(),".$$$");
				string bak = Path.ChangeExtension(layout.GetReferPatchsFileName(),".bak");
				this.save(tmp);
				File.Delete(bak);
				if (File.Exists(layout.GetReferPatchsFileName())) {
					File.Move(layout.GetReferPatchsFileName(), bak);
				}
				File.Move(tmp, layout.GetReferPatchsFileName());
			}
		}

		/// <summary>
		/// The map is usable after construction, already holding whatever the layout's file
		/// contains.
		/// </summary>
		public ReferPatchs(FileLayoutManagerForML layout){
			lock(this){
				this.layout = layout;
				this.load(layout.GetReferPatchsFileName());
			}
		}
	}
}
