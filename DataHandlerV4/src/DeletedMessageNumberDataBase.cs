/*
 * Keeps, for one block of 100 message numbers, a map from partial number (0 to 99) to a deletion
 * reason, stored in an XML file whose path the layout manager derives from the block's base
 * number. The constructor reads the file once into the table. Each Add updates the table and
 * rewrites the whole file. IsDeleted and GetReasonString read only the in-memory table.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;

namespace DataHandlerV4 {
	/// <summary>
	/// DeletedMessageNumberDataBaseの概要の説明です。
	/// </summary>
	public class DeletedMessageNumberDataBase {
		/// <summary>
		/// Every element is written in this namespace, and load matches only elements in it, so
		/// elements in any other namespace are skipped.
		/// </summary>
		const string xmlns = "http://www.sellavio.co.jp/xmlns/listtei/deletedMessageNumberDataBase";

		readonly string fullpath;
		readonly Hashtable table = new Hashtable();

		/// <summary>
		/// Moves forward to the deletedMessageNumbers root, then reads each deletedMessageNumber
		/// entry's number and reason children into the table. A missing file leaves the table
		/// empty. A number that is not an int makes int.Parse throw out of the constructor. For
		/// example, &lt;number&gt;7&lt;/number&gt;&lt;reason&gt;spam&lt;/reason&gt; gives table[7]
		/// = "spam".
		/// </summary>
		private void load() {
			try{
				XmlTextReader r = new XmlTextReader(this.fullpath);
				r.XmlResolver = null;
				try{
					while(true){
						r.MoveToContent();
						if(r.EOF){
							return;
						}
						// Anything before the root element is read past; if the root never
						// appears, the table stays empty.
						if(r.IsStartElement("deletedMessageNumbers", xmlns)){
							break;
						}
						r.Read();
					}
					while(true){
						r.MoveToContent();
						if(r.EOF){
							return;
						}
						if(r.IsStartElement("deletedMessageNumber", xmlns)){
							// Steps past the entry's start tag so the reader is positioned for the
							// number child.
							r.Read();
							if(r.EOF){
								return;
							}
							r.MoveToContent();
							if(r.EOF){
								return;
							}
							// ReadElementString expects number and then reason in that order; any
							// other order throws XmlException.
							string msgnum = r.ReadElementString("number", xmlns);
							string reason = r.ReadElementString("reason", xmlns);
							this.table[int.Parse(msgnum)] = reason;
						}else{
							r.Read();
						}
					}
				}finally{
					r.Close();
				}
			}catch(FileNotFoundException){
				//nothing
			}
		}

		/// <summary>
		/// Writes the table to a .$$$ file first. It then moves the current file to .bak, replacing
		/// any older .bak, and renames the temp file into place, so the old data survives as .bak.
		/// </summary>
		private void save() {
			string tgpath = Path.ChangeExtension(this.fullpath,".$$$");
			string bakpath = Path.ChangeExtension(this.fullpath,".bak");
			XmlTextWriter w = new XmlTextWriter(tgpath,System.Text.Encoding.UTF8);

			try{
				w.WriteStartDocument();
				w.WriteStartElement("deletedMessageNumbers",xmlns);
				w.WriteWhitespace("\r\n");
				foreach(int k in this.table.Keys){
					w.WriteStartElement("deletedMessageNumber",xmlns);
					w.WriteWhitespace("\r\n");
					w.WriteElementString("number",xmlns,k.ToString());
					w.WriteWhitespace("\r\n");
					w.WriteElementString("reason",xmlns,(string)this.table[k]);
					w.WriteWhitespace("\r\n");
					w.WriteEndElement();
					w.WriteWhitespace("\r\n");
				}
				w.WriteEndElement();
				w.WriteWhitespace("\r\n");
				w.WriteEndDocument();
			}finally{
				w.Close();
			}
			// File.Move fails when the target exists, so the old backup is deleted and the current
			// file moved aside before the temp file takes its name.
			if (File.Exists(this.fullpath)) {
				File.Delete(bakpath);
				File.Move(this.fullpath, bakpath);
			}
			File.Move(tgpath, this.fullpath);
	
		}

		/// <summary>
		/// The range is 0 to 99 because each instance covers one block of 100 message numbers.
		/// </summary>
		private void checkPartialMessageNumber(int partialMessageNumber){
			if(partialMessageNumber < 0 || 99 < partialMessageNumber){
				throw new System.InvalidOperationException("部分メッセージ番号は0～99の範囲です");
			}
		}

		public void Add(int partialMessageNumber,string reason){
			this.checkPartialMessageNumber(partialMessageNumber);
			// Holding the lock from the table change through save keeps two Add calls from writing
			// the file at once.
			lock(this){
				this.table[partialMessageNumber] = reason;
				this.save();
			}
		}

		public bool IsDeleted(int partialMessageNumber){
			this.checkPartialMessageNumber(partialMessageNumber);
			return this.table.ContainsKey(partialMessageNumber);
		}

		public string GetReasonString(int partialMessageNumber){
			this.checkPartialMessageNumber(partialMessageNumber);
			if(!this.table.ContainsKey(partialMessageNumber)){
				throw new System.InvalidOperationException("削除情報が存在しないメッセージ番号です");
			}
			return (string)this.table[partialMessageNumber];
		}

		/// <summary>
		/// The file path depends only on the block's base number. Loading here means an instance is
		/// usable as soon as it is constructed.
		/// </summary>
		public DeletedMessageNumberDataBase(FileLayoutManagerForML fileLayout, int baseMessageNumber) {
			this.fullpath = fileLayout.GetDelMsgFileName(baseMessageNumber);
			this.load();
		}

	}
}
