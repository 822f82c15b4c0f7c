/*
 * Maps message-number keys to int values in a Hashtable, tracks the smallest and largest key, and
 * stores the map as one XML file at the layout's reverse-index path. The constructor loads that
 * file if present. The indexer and Remove change only memory, and Update rewrites the file through
 * a temp file and a .bak copy.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Text;
using LTUtil;

namespace DataHandlerV4
{
	public class MessageThreadReverseIndex
	{
		private const string xmlns = "http://www.sellavio.co.jp/xmlns/listtei/messageThreadReverseIndex";
		// Element Name
		private const string KEYWORD_list = "list";
		private const string KEYWORD_item = "item";
		// Attibute Name
		private const string KEYWORD_key = "key";
		private const string KEYWORD_value = "value";

		private const string KEYWORD_mtrev = "mtrev";

		private FileLayoutManagerForML layout;
		private Hashtable table = new Hashtable();



		/// <summary>
		/// -1 stands for no key; keys set through the indexer are at least 0, so it can't clash
		/// with them.
		/// </summary>
		private int minKey = -1;
		public int MinKey{
			get{
				return this.minKey;
			}
		}

		private int maxKey = -1;
		public int MaxKey{
			get{
				return this.maxKey;
			}
		}

		public void Clear(){
			lock( this ){
				this.table.Clear();
				this.minKey = -1;
				this.maxKey = -1;
			}
		}

		public int Count{
			get{
				return this.table.Count;
			}
		}

		/// <summary>
		/// Widens the bounds as keys arrive; keys 5, then 3, then 8 give minKey 3 and maxKey 8.
		/// </summary>
		private void setValue( int key, int val ){
			this.table[key] = val;
			if( key < minKey || minKey == -1 ){
				minKey = key;
			}
			if( key > maxKey || maxKey == -1 ){
				maxKey = key;
			}
		}

		public int this[ int keyMessageNumber ]{
			get{
				lock(this){
					if( ! table.ContainsKey(keyMessageNumber) ){
						throw new InvalidOperationException( "存在しないキーに対応するデータが要求されました。" );
					}else{
						return (int)this.table[keyMessageNumber];
					}
				}
			}
			set{
				lock( this ){
					if( keyMessageNumber < 0 ){
						throw new InvalidOperationException( "MessageThreadReverseIndexクラスのキーは0以上でなければなりません。" );
					}else{
						setValue(keyMessageNumber, value);
					}
				}
			}
		}

		public bool ContainsKey( int keyMessageNumber ){
			lock(this){
				return this.table.ContainsKey( keyMessageNumber );
			}
		}

		public void Remove( int keyMessageNumber ){
			lock( this ){
				this.table.Remove( keyMessageNumber );
				// An emptied table resets both bounds here, so the searches below always have a
				// remaining key to find.
				if( this.table.Count == 0 ){
					this.minKey = -1;
					this.maxKey = -1;
					return;
				}
				// Counts up from the removed minimum one step at a time, so the cost grows with
				// the gap to the next key. With keys 3, 5 and 9, removing 3 checks 4, then finds
				// 5.
				if( keyMessageNumber == this.minKey ){
					int akey = keyMessageNumber;
					while( true ){
						akey += 1;
						if( this.table.ContainsKey(akey) ){
							this.minKey = akey;
							break;
						}else if( akey == Int32.MaxValue ){
							this.minKey = -1;
							break;
						}
					}
				}
				// Mirrors the search downward; removing 9 from 3, 5 and 9 checks 8, 7 and 6, then
				// finds 5.
				if( keyMessageNumber == this.maxKey ){
					int akey = keyMessageNumber;
					while( true ){
						akey -= 1;
						if( this.table.ContainsKey(akey) ){
							this.maxKey = akey;
							break;
						}else if( akey < 0 ){
							this.maxKey = -1;
							break;
						}
					}
				}
			}
		}


		private void load( string filename ){
			// With no file the index starts empty; otherwise each item goes through setValue, so
			// the bounds are rebuilt while loading.
			this.table.Clear();
			if( ! File.Exists( filename ) ){
				return;
			}
			XmlTextReader reader = new XmlTextReader( filename );
			reader.XmlResolver = null;
			try{
				reader.MoveToContent();
				reader.ReadStartElement( KEYWORD_list, xmlns );
				while( true ){
					reader.MoveToContent();
					if( ! reader.IsStartElement( KEYWORD_item, xmlns ) ){
						break;
					}
					int key = int.Parse( reader.GetAttribute( KEYWORD_key ) );
					int val = int.Parse( reader.GetAttribute( KEYWORD_value ) );
					this.setValue( key, val );
					reader.Read();
				}
				reader.ReadEndElement();
			}finally{
				reader.Close();
			}
		}

		private void save( string filename ){
			XmlTextWriter writer = new XmlTextWriter( filename, Encoding.UTF8 );
			try{
				writer.WriteStartDocument();
				writer.WriteWhitespace( "\r\n" );
				writer.WriteStartElement( KEYWORD_mtrev, KEYWORD_list, xmlns );
				writer.WriteWhitespace( "\r\n" );
				// Items follow Hashtable enumeration order, which is unspecified, so the file is
				// not sorted by key; load does not depend on order.
				foreach( int key in this.table.Keys ){
					writer.WriteStartElement( KEYWORD_item, xmlns );
					writer.WriteAttributeString( KEYWORD_key, key.ToString() );
					writer.WriteAttributeString( KEYWORD_value, this.table[key].ToString() );
					writer.WriteEndElement();
					writer.WriteWhitespace( "\r\n" );
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}finally{
				writer.Close();
			}
		}

		public void Update(){
			lock( this ){
				// Same swap as the thread files: save to .$$$, delete the old .bak, rename the
				// current file to .bak, then rename the temp file into place. A failed save leaves
				// the stored index untouched.
				string tmp = Path.ChangeExtension( this.layout.GetMessageThreadReverseIndexFileName(), ".$$$" );
				string bak = Path.ChangeExtension( this.layout.GetMessageThreadReverseIndexFileName(), ".bak" );
				this.save(tmp);
				File.Delete( bak );
				if( File.Exists(this.layout.GetMessageThreadReverseIndexFileName()) ){
					File.Move( this.layout.GetMessageThreadReverseIndexFileName(), bak );
				}
				File.Move( tmp, this.layout.GetMessageThreadReverseIndexFileName() );
			}
		}

		public MessageThreadReverseIndex( FileLayoutManagerForML layout ){
			lock( this ){
				this.layout = layout;
				// The index already holds the stored keys and bounds when the constructor returns.
				this.load( layout.GetMessageThreadReverseIndexFileName() );
			}
		}
	}
}
