/*
 * Holds one conversation thread as a list of message numbers and post dates, stored as an XML file
 * whose path the layout manager derives from the thread ID. A thread is either created from its
 * first message's mail headers or loaded from its file; the creating constructors and Update write
 * the file through a temp file and a .bak copy. Messages join with Append or AppendAndSort, and
 * Merge combines two threads. CreateMessageThreadWithoutFirstMessage splits off a new thread that
 * starts at the second message.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using LTUtil;

namespace DataHandlerV4
{
	public class MessageThread
	{
		/// <summary>
		/// load requires the root and every child in this namespace, so a changed value would make
		/// existing files unreadable.
		/// </summary>
		private const string xmlns = "http://www.sellavio.co.jp/xmlns/listtei/messageThread";

		// Element Name
		private const string KEYWORD_messageThread = "messageThread";
		private const string KEYWORD_mt = "mt";
		private const string KEYWORD_name = "name";
		/// <summary>
		/// save and load both use this constant, so stored files must carry this exact element
		/// name.
		/// </summary>
		private const string KEYWORD_cratedDate = "cratedDate";
		private const string KEYWORD_item = "item";

		// Attibute Name
		private const string KEYWORD_date = "date";
		private const string KEYWORD_number = "number";

		/// <summary>
		/// Fourteen digits from year to second followed by the UTC offset, such as +09:00; load
		/// uses ParseExact with the same format.
		/// </summary>
		private const string dateTimeFormat = "yyyyMMddHHmmsszzz";

		private FileLayoutManagerForML layoutML;

		/// <summary>
		/// CompareTo orders by message number alone, and this is the order that Sort in
		/// AppendAndSort and Merge produces.
		/// </summary>
		private class MessageInfo : IComparable{
			public readonly int MessageNumber;
			public readonly DateTime Date;

			public int CompareTo( Object obj ){
				return MessageNumber - ((MessageInfo)obj).MessageNumber;
			}

			public MessageInfo( int messageNumber, DateTime date ){
				this.MessageNumber = messageNumber;
				this.Date = date;
			}
		}

		public readonly int MessageThreadID;
		/// <summary>
		/// Index 0 is read as the first message by IsFirstMessageNumber and the split constructor,
		/// and the last entry supplies LastDate, so positions matter.
		/// </summary>
		private ArrayList messageList = new ArrayList(); // add or removeの順序は保持されない


		private string name;
		public string Name{
			set{
				this.name = value;
			}
			get{
				return this.name;
			}
		}

		public int Count{
			get{
				lock( this ){
					return this.messageList.Count;
				}
			}
		}

		/// <summary>
		/// メッセージスレッドに属する最初のメッセージの投稿日を得る。
		/// </summary>
		public DateTime CreatedDate{
			get{
				return this.createdDate;
			}
		}

		/// <summary>
		///メッセージスレッドの最後に属するメッセージの投稿日を得る。
		/// </summary>
		/// <exception name="System.InvalidOperationException">メッセージのリストが空の場合に発生する。</exception>
		public DateTime LastDate{
			get{
				lock(this){
					if( this.messageList.Count == 0 ){
						throw new InvalidOperationException( "MessageThreadクラスに含まれるメッセージ数が0です。" );
					}else{
						// This is the latest-numbered message only when the list is sorted, and
						// Append alone does not sort.
						return ((MessageInfo)this.messageList[this.messageList.Count-1]).Date;
					}
				}
			}
		}

		public int this[ int index ]{
			get{
				lock( this ){
					return ((MessageInfo)this.messageList[index]).MessageNumber;
				}
			}
		}

		private void append( int messageNumber, DateTime date ){
			this.messageList.Add( new MessageInfo( messageNumber, date ) );
		}

		public bool AvailableAppend( int messageNumber ){
			// Compares with MessageThreadID rather than the list, so it also works on an empty
			// thread; with ID 10, numbers 11 and up pass and 10 or below are rejected.
			return this.MessageThreadID < messageNumber;
		}

		/// <summary>
		/// メッセージスレッドにメッセージを追加する。
		/// </summary>
		/// <param name="messageNumber">追加するメッセージのメッセージ番号。ただし、メッセージスレッドの最初のメッセージのメッセージ番号より大きくなければならない。</param>
		/// <param name="date">追加するメッセージの投稿日。</param>
		/// <exception name="System.InvalidOperationException">メッセージスレッドの最初のメッセージのメッセージ番号以下のメッセージ番号を引数に与えた場合に発生する。</exception>
		public void Append( int messageNumber, DateTime date ){
			lock( this ){
				if( ! AvailableAppend(messageNumber) ){
					throw new InvalidOperationException( "メッセージスレッドに、最初のメッセージ番号以下のメッセージ番号を持つメッセージを追加することはできません。" );
				}else{
					this.append( messageNumber, date );
				}
			}
		}

		/// <summary>
		/// メッセージスレッドにメッセージを追加し、メッセージ番号順に並び変える。
		/// </summary>
		/// <param name="messageNumber">追加するメッセージのメッセージ番号。ただし、メッセージスレッドの最初のメッセージのメッセージ番号より大きくなければならない。</param>
		/// <param name="date">追加するメッセージの投稿日。</param>
		/// <exception name="System.InvalidOperationException">メッセージスレッドの最初のメッセージのメッセージ番号以下のメッセージ番号を引数に与えた場合に発生する。</exception>
		public void AppendAndSort( int messageNumber, DateTime date ){
			lock( this ){
				// Append takes the same lock again, which Monitor allows on the same thread.
				Append( messageNumber, date );
				this.messageList.Sort();
			}
		}

		public void RemoveByMessageNumber( int messageNumber ){
			lock( this ){
				// Removing during foreach works only because break leaves before the enumerator
				// moves on; just the first matching entry is removed.
				foreach( MessageInfo info in this.messageList ){
					if( info.MessageNumber == messageNumber ){
						this.messageList.Remove( info );
						break;
					}
				}
			}
		}

		/// <summary>
		/// 引数インデックスよりメッセージスレッドから指定したインスタンスを除去する。
		/// </summary>
		/// <param name="index">除(よ)けたいメッセージスレッドのインデックス。</param>
		public void Remove( int index ){
			lock( this ){
				this.messageList.RemoveAt( index );
			}
		}

		/// <summary>
		/// 2つのメッセージスレッドを統合する。
		/// </summary>
		/// <param name="target">統合先のメッセージスレッド。</param>
		public void Merge( MessageThread target ){
			// Locks this thread, then target, and moves every entry of target here without
			// checking for duplicates. The list is sorted and target is emptied, and neither file
			// is written here.
			lock( this ){
				lock( target ){
					this.messageList.AddRange( target.messageList );
					this.messageList.Sort();
					target.messageList.Clear();
				}
			}
		}


		/// <summary>
		/// メッセージスレッドの最初のメッセージのメッセージ番号と、引数が等しいかどうかを返す。
		/// </summary>
		/// <param name="messageNumber">検証するメッセージ番号。</param>
		public bool IsFirstMessageNumber( int messageNumber ){
			// An empty thread gives false rather than throwing.
			if( this.messageList.Count == 0 ){
				return false;
			}else{
				return ((MessageInfo)this.messageList[0]).MessageNumber == messageNumber;
			}
		}

		public static bool IsMessageThreadID( int messageThreadID, FileLayoutManagerForML layoutML ){
			return File.Exists( layoutML.GetMessageThreadFileName(messageThreadID) );
		}


		/// <summary>
		/// Writes the root mt:messageThread with name and cratedDate children, then one item per
		/// message in list order. The writer closes in finally even when a write fails.
		/// </summary>
		private void save( string filename ){
			XmlTextWriter writer = new XmlTextWriter( filename, Encoding.UTF8 );
			try{
				writer.WriteStartDocument();
				writer.WriteWhitespace( "\r\n" );
				writer.WriteStartElement( KEYWORD_mt, KEYWORD_messageThread, xmlns );
				writer.WriteWhitespace( "\r\n" );
				writer.WriteElementString( KEYWORD_name, xmlns, this.name );
				writer.WriteWhitespace( "\r\n" );
				writer.WriteElementString( KEYWORD_cratedDate, xmlns, this.createdDate.ToString(dateTimeFormat) );
				writer.WriteWhitespace( "\r\n" );
				for( int i = 0; i < this.messageList.Count; i++ ){
					MessageInfo info = (MessageInfo)this.messageList[i];
					writer.WriteStartElement( KEYWORD_item, xmlns );
					writer.WriteAttributeString( KEYWORD_date, info.Date.ToString(dateTimeFormat) );
					writer.WriteAttributeString( KEYWORD_number, info.MessageNumber.ToString() );
					writer.WriteEndElement();
					writer.WriteWhitespace( "\r\n" );
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}finally{
				writer.Close();
			}
		}

		/// <summary>
		/// Clears the list, then expects name, then cratedDate, then items until another node
		/// appears; ReadStartElement or ReadElementString throws on a missing or misordered
		/// element. With XmlResolver null, external resources such as a DTD are not fetched.
		/// </summary>
		private void load( string filename ){
			this.messageList.Clear();
			XmlTextReader reader = new XmlTextReader( filename );
			reader.XmlResolver = null;
			try{
				reader.MoveToContent();
				reader.ReadStartElement( KEYWORD_messageThread, xmlns );
				this.name = reader.ReadElementString( KEYWORD_name, xmlns );
				this.createdDate = DateTime.ParseExact( reader.ReadElementString( KEYWORD_cratedDate, xmlns ), dateTimeFormat, null );
				while( true ){
					reader.MoveToContent();
					if( ! reader.IsStartElement( KEYWORD_item, xmlns ) ){
						break;
					}
					int messageNumber = int.Parse( reader.GetAttribute( KEYWORD_number ) );
					DateTime date = DateTime.ParseExact( reader.GetAttribute( KEYWORD_date ), dateTimeFormat, null );
					this.append( messageNumber, date );
					// save writes item as an empty element, so one Read moves past it.
					reader.Read();
				}
				reader.ReadEndElement();
			}finally{
				reader.Close();
			}
		}

		public void Update(){
			lock(this){
				// A failed save leaves the current file as it was. Between the two moves the real
				// file is briefly absent, and its last content is then in .bak.
				string tmp = Path.ChangeExtension( layoutML.GetMessageThreadFileName(this.MessageThreadID), ".$$$" );
				string bak = Path.ChangeExtension( layoutML.GetMessageThreadFileName(this.MessageThreadID), ".bak" );
				this.save(tmp);
				File.Delete(bak);
				if( File.Exists(layoutML.GetMessageThreadFileName(this.MessageThreadID)) ){
					File.Move(layoutML.GetMessageThreadFileName(this.MessageThreadID), bak);
				}
				File.Move(tmp, layoutML.GetMessageThreadFileName(this.MessageThreadID));
			}
		}


		/// <summary>
		/// Set by the constructors or by load; Append, Merge and the removal methods leave it
		/// unchanged.
		/// </summary>
		private DateTime createdDate;


		/// <summary>
		/// The creating constructor catches a FormatException from this call and uses
		/// DateTime.MinValue instead.
		/// </summary>
		public static DateTime GetDateFromHeader( MailHeaders headers ){
			return RFC2822.getDateFromMailDate( headers[@"Date"] );
		}
		public static int GetMessageNumberFromHeader( MailHeaders headers ){
			// int.Parse throws unless the header text is an integer.
			return int.Parse( headers[@"X-Mail-Count"] );
		}
		private static string getSubjectFromHeader( MailHeaders headers ){
			return MIME.DecodeMimeHeader( headers[@"Subject"] );
		}
		private static string getLTSubjectFromHeader(MailHeaders headers){
			return MIME.DecodeMimeHeader( headers[@"x-lt-subject"] );
		}
		/// <summary>
		/// Prefers a non-empty decoded x-lt-subject; otherwise "[ML 012] Hello" in Subject yields
		/// "Hello".
		/// </summary>
		public static string GetSubjectWithoutTokenFromHeader( MailHeaders headers ){
			string lt_subject = getLTSubjectFromHeader( headers );
			if( lt_subject.Length > 0 ){
			    return lt_subject;
			}else{
				return SubjectHandler.RemoveAnyToken( getSubjectFromHeader( headers ) );
			}
		}


		/// <summary>
		/// The template's second entry supplies the ID and the creation date, and every entry from
		/// index 1 on is copied across. The copied MessageInfo objects are read-only, and the
		/// template stays unchanged. For template numbers 5, 7, 9 this gives thread 7 holding 7 and
		/// 9, written to its own file.
		/// </summary>
		private MessageThread( MessageThread templateMT ){
			this.MessageThreadID = ((MessageInfo)templateMT.messageList[1]).MessageNumber;
			this.layoutML = templateMT.layoutML;
			this.name = templateMT.name;
			this.createdDate = ((MessageInfo)templateMT.messageList[1]).Date;
			for( int i=1; i<templateMT.messageList.Count; i++ ){
				this.messageList.Add( templateMT.messageList[i] );
			}
			Update();
		}


		/// <summary>
		/// メッセージスレッドを新規作成するためのコンストラクタ。
		/// </summary>
		/// <param name="messageThreadID">メッセージIDと同じ値を持つメッセージスレッドID。</param>
		/// <param name="headers">メール本文から得たヘッダー情報。</param>
		/// <param name="layoutML">メッセージスレッドを管理するレイアウトマネージャ。</param>
		public MessageThread( int messageThreadID, MailHeaders headers, FileLayoutManagerForML layoutML ){
			// The ID is stored as given and not compared with the X-Mail-Count number; the first
			// message's date becomes the creation date.
			this.MessageThreadID = messageThreadID;
			this.layoutML = layoutML;
			this.name = GetSubjectWithoutTokenFromHeader( headers );
			int messageNumber = GetMessageNumberFromHeader( headers );
			try{
				this.createdDate = GetDateFromHeader( headers );
			}catch( FormatException ){
				this.createdDate = DateTime.MinValue;
			}
			this.messageList.Add( new MessageInfo( messageNumber, this.createdDate ) );
			Update();
		}


		/// <summary>
		/// メッセージスレッドを既に存在しているものから読み出すためのコンストラクタ。
		/// </summary>
		/// <param name="messageThreadID">メッセージIDと同じ値を持つメッセージスレッドID。</param>
		/// <param name="layoutML">メッセージスレッドを管理するレイアウトマネージャ。</param>
		public MessageThread( int messageThreadID, FileLayoutManagerForML layoutML ){
			this.MessageThreadID = messageThreadID;
			this.layoutML = layoutML;
			// All but the ID comes from the file, so a missing or malformed file makes load throw.
			this.load( layoutML.GetMessageThreadFileName(messageThreadID) );
		}


		/// <summary>
		/// 最初のメッセージを取り除いたメッセージスレッドを生成する。
		/// </summary>
		/// <remarks>新規のメッセージスレッドは、旧メッセージスレッド情報はファイルに保存されている状態で生成される。</remarks>
		public MessageThread CreateMessageThreadWithoutFirstMessage(){
			// The new thread starts at index 1, so at least two messages are needed.
			if( this.messageList.Count <= 1 ){
				throw new InvalidOperationException( "メッセージ数が1以下のメッセージスレッドから最初のメッセージを取り除いたメッセージスレッドを生成することはできません。" );
			}else{
				return new MessageThread( this );
			}
		}
	}
}
