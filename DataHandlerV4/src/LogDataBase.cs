/*
 * Stores a mail archive on disk, one number per message, with paths laid out by
 * BuildOneMessagePath as a thousands directory plus a four-digit base name. Each message has a
 * .raw copy of its transfer form (its presence is what HasMessage tests), an optional .txt body,
 * an optional directory of attachNNNN.header/.txt/.bin parts, and a .refs file of 32-bit numbers
 * recorded against it. AppendOutbox and DeleteMessage rewrite a message through updateMessage and
 * then record links with appendReference, while ReplaceMessageRefer moves a link with
 * removeReference. The public methods that change files lock on the instance; the readers take no
 * lock and only open files.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using LTUtil;
using LTSysDef;

namespace DataHandlerV4
{
	/// <summary>
	/// Ver 4 全操作同期をほぼやめて、
	/// 大きな処理は、lockをしないで実行し、変更時、
	/// まとめてlockをかけていくようにする。
	/// </summary>
	public partial class LogDataBase
	{
		/// <summary>
		/// Byte width of each entry in a .refs file; the readers below divide the stream length by
		/// it.
		/// </summary>
		private const int sizeOfInt32 = 4;
		/// <summary>
		/// Root directory as given to the constructor; it is read through LogDBDirectory so that it
		/// is recreated if missing.
		/// </summary>
		private readonly DirectoryInfo rawLogDBDirectory;

		/// <summary>
		/// Header fields copied from the old message into the placeholder that DeleteMessage
		/// writes, so the placeholder keeps its date, list and threading fields (Message-Id,
		/// In-Reply-To, References).
		/// </summary>
		readonly string[] copyingFieldNamesInDelete = {
														  "Date",
														  "X-ML-Name",
														  "X-Mail-Count",
														  "X-MLServer",
														  "References",
														  "Errors-To",
														  "Message-Id",
														  "In-Reply-To",
														  "List-Unsubscribe",
														  "List-Subscribe",
														  "List-Archive",
														  "List-Owner",
														  "List-Post",
														  "List-Help"
													  };
		#region コンストラクタ

		public LogDataBase(DirectoryInfo LogDBDirectory)
		{
			lock(this){
				this.rawLogDBDirectory = LogDBDirectory;
			}
		}
		#endregion

		#region プロパティ
		/// <summary>
		/// Creates the root directory if it has gone and returns a new DirectoryInfo on each call,
		/// so every path built from it lies in an existing directory.
		/// </summary>
		public DirectoryInfo LogDBDirectory{
			get{
				if(!Directory.Exists(this.rawLogDBDirectory.FullName)){
					Directory.CreateDirectory(this.rawLogDBDirectory.FullName);
				}
				return new DirectoryInfo(this.rawLogDBDirectory.FullName);

			}
		}
		#endregion

		#region プライベートメソッド
		/// <summary>
		/// Splits the number into counter/1000 for the directory and counter%1000 for the file base
		/// name, each left-padded to four digits; 12345 gives &lt;root&gt;/0012/0345 and 7 gives
		/// &lt;root&gt;/0000/0007. Creates the parent directory as a side effect, so even reading
		/// callers such as HasMessage can leave an empty directory behind. The path has no
		/// extension; callers append .raw, .txt or .refs, or use it as the attachment directory.
		/// </summary>
		private string BuildOneMessagePath(int counter){
			int digit0 = counter/1000;
			int digit1 = counter%1000;
			string digit0string = digit0.ToString();
			string digit1string = digit1.ToString();
			// "000".Substring(length-1) yields three, two or one zero for lengths one, two or
			// three, always giving four characters.
			if(digit0string.Length<4){
				digit0string = "000".Substring(digit0string.Length-1)+ digit0string;
			}
			if(digit1string.Length<4){
				digit1string = "000".Substring(digit1string.Length-1)+ digit1string;
			}
			string parent = Path.Combine(this.LogDBDirectory.FullName,digit0string);
			if(!Directory.Exists(parent)){
				Directory.CreateDirectory(parent);
			}
			return Path.Combine(parent,digit1string);
		}

		/// <summary>
		/// Removes every file of the number first, so no stale .txt, attachment directory or .refs
		/// is left from an earlier message. The replacement message therefore starts with no reply
		/// records; DeleteMessage puts its replies back.
		/// </summary>
		private void updateMessage(TransferSafeInetMail tsmail, InetMail mail, int counter){
			// DeleteMessagePermanent takes lock(this) again; Monitor locks are reentrant, so
			// calling it under the caller's lock does not block.
			this.DeleteMessagePermanent(counter);
			string kernel = BuildOneMessagePath(counter);
			if(mail.Body != null){
				using (StreamWriter stream = new StreamWriter(new FileStreamWithWait(kernel + ".txt", FileMode.Create, FileAccess.Write, FileShare.None).BaseStream, CodeConvert.UTF8N))
				{
					stream.Write(mail.Body);
				}
			}
			if(mail.Multi.Parts.Count>0){
				if(!Directory.Exists(kernel)){
					Directory.CreateDirectory(kernel);
				}
				appendOutboxSub(0,kernel,mail.Multi);
			}
			// .raw is written last, so HasMessage, which tests only for .raw, reports the message
			// only after its body and parts are on disk. ISO-8859-1 maps each character 0–255 to a
			// single byte.
			using (StreamWriter stream = new StreamWriter(new FileStreamWithWait(kernel + ".raw", FileMode.Create, FileAccess.Write, FileShare.None).BaseStream, MyEncoding.GetEncoding("ISO-8859-1")))
			{
				tsmail.Write(stream, false);
			}
		}

		/// <summary>
		/// Stores each part as attachNNNN.header beside a .txt (text) or .bin (binary) file, taking
		/// nested multiparts in order, and returns the next free order.
		/// </summary>
		private int appendOutboxSub(int order, string kernel, MultiPartBody multi){
			// Nested multipart containers get no file of their own; their parts continue the same
			// numbering, so orders stay contiguous from 0, which getFirstTextOrder relies on.
			// Example: parts [text, multipart[html, image], zip] become attach0000 to attach0003.
			foreach(InetMailPart part in multi.Parts){
				if(part is InetMailPartMultiPart){
					order = appendOutboxSub(order, kernel, ((InetMailPartMultiPart)part).Multi);
					continue;
				}
				string baseName = Path.Combine(kernel, "attach"+string.Format("{0:d4}", order));
				using (StreamWriter stream = new StreamWriter(new FileStreamWithWait(baseName + ".header", FileMode.Create, FileAccess.Write, FileShare.None).BaseStream, MyEncoding.GetEncoding("ISO-8859-1")))
				{
					part.Headers.Dump(stream);
					// The blank line ends the header block, so the file parses like a message
					// header.
					stream.WriteLine();
				}
				if(part is InetMailPartBinary){
					using (Stream stream = new FileStreamWithWait(baseName + ".bin", FileMode.Create, FileAccess.Write, FileShare.None).BaseStream)
					{
						byte[] body = ((InetMailPartBinary)part).Body;
						stream.Write(body, 0, body.Length);
					}
				}
				else{
					using (StreamWriter stream = new StreamWriter(new FileStreamWithWait(baseName + ".txt", FileMode.Create, FileAccess.Write, FileShare.None).BaseStream, CodeConvert.UTF8N))
					{
						stream.Write(((InetMailPartSomeKindOfText)part).Body);
					}
				}
				order++;
			}
			return order;
		}

		/// <summary>
		/// 新規メッセージを受信した時の処理
		/// </summary>
		/// <param name="tsmail">生のメッセージ</param>
		/// <param name="mail">受信したメッセージ</param>
		/// <param name="counter">データベース番号</param>
		/// <param name="mlid">メール連番</param>
		public void AppendOutbox(TransferSafeInetMail tsmail, InetMail mail, int counter, string mlid){
			// The message is stored before the link is added, because appendReference requires
			// both numbers to have a .raw file.
			lock(this){
				updateMessage(tsmail, mail,counter);
				appendReference(mail.Headers, counter, mlid);
			}
		}

		/// <summary>
		/// 指定したメッセージが指定したメッセージを返信しているか
		/// 関係しているか
		/// </summary>
		/// <param name="srcMessageNumber">はじめの記事</param>
		/// <param name="dstMessageNumber">返信記事</param>
		private void appendReference(int srcMessageNumber, int dstMessageNumber){
			// The first argument is the number written and the second names the .refs it goes
			// into; a negative first number, or either number without .raw, adds nothing.
			if(srcMessageNumber < 0){
				return;
			}
			if(!this.HasMessage(srcMessageNumber)){
				// 入っていない記事への参照なので無視
				return;
			}
			if(!this.HasMessage(dstMessageNumber)){
				// 入ってない記事への参照は無視
				return;
			}
			string kernel = BuildOneMessagePath(dstMessageNumber);
			// Opened with OpenOrCreate and positioned at the end, so each call appends one 4-byte
			// little-endian Int32; nothing filters duplicates, so a link added twice is stored
			// twice.
			FileStreamWithWait stream = new FileStreamWithWait(kernel + ".refs", FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
			using(BinaryWriter w=new BinaryWriter(stream.BaseStream)){
				stream.BaseStream.Seek(0, SeekOrigin.End);
				// 文字列ではない
				// すばやく単純に読み書きするため。
				w.Write(srcMessageNumber);
			}
		}
		
		/// <summary>
		/// 元記事の番号を添付している
		/// 記事の参照を返す。
		/// </summary>
		/// <param name="headers">参照している記事</param>
		/// <param name="counter">参照されている記事</param>
		/// <param name="idname">メール連番の名前</param>
		private void appendReference(MailHeaders headers, int counter, string idname){
			// counter is the new message and the looked-up number the one it refers to; in this
			// order counter is stored in the referred message's .refs, so a .refs lists the
			// messages replying to it.
			int srcMessageNumber = MessageReferences.GetReferenceMessageNumber(headers,idname);
			appendReference(counter, srcMessageNumber);
		}

		/// <summary>
		/// 指定したメッセージが指定したメッセージを返信している
		/// という記録を消す。
		/// </summary>
		/// <param name="srcMessageNumber">はじめの記事</param>
		/// <param name="dstMessageNumber">消え去る記事</param>
		private void removeReference(int srcMessageNumber, int dstMessageNumber){
			// Removes every occurrence of the first number from the second message's .refs;
			// nothing happens if the first is negative or the second has no .raw.
			if(srcMessageNumber < 0){
				return;
			}
			if(!this.HasMessage(dstMessageNumber)){
				// 入ってない記事への参照は無視
				return;
			}
			string kernel = BuildOneMessagePath(dstMessageNumber);
			string refs = kernel+".refs";
			string temp = Path.ChangeExtension(refs, ".$$$");
			string backup = Path.ChangeExtension(refs, ".bak");
			FileStreamWithWait refsStreamGet = new FileStreamWithWait(refs, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
			ArrayList bucket = new ArrayList();
			// Integer division drops a trailing partial entry; a 10-byte file reads as 2 numbers.
			int length = (int)refsStreamGet.BaseStream.Length/sizeOfInt32;
			using(BinaryReader reader=new BinaryReader(refsStreamGet.BaseStream)){
				for(int i=0; i<length; i++){
					int readed = reader.ReadInt32();
					if(readed != srcMessageNumber){
						bucket.Add(readed);
					}
				}
			}
			// Equal counts mean no entry matched, so the file is left untouched and no .bak is
			// made.
			if(bucket.Count == length){
				// 置き換える必要なし
				// 消すデータがなかった。
				return;
			}
			FileStreamWithWait refsStreamSet = new FileStreamWithWait(temp, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			using(BinaryWriter writer=new BinaryWriter(refsStreamSet.BaseStream)){
				foreach(int refnum in bucket){
					writer.Write(refnum);
				}
			}
			// File.Move throws when its target exists, so the old backup is removed first; the
			// current .refs then becomes .bak and the .$$$ file takes its name, e.g. 0012/0345.$$$
			// replaces 0012/0345.refs.
			File.Delete(backup);
			if(File.Exists(refs)){
				File.Move(refs, backup);
			}
			File.Move(temp, refs);
		}


		#endregion
		#region パブリックメソッド

		/// <summary>
		/// メッセージが参照している記事を得る
		/// </summary>
		/// <param name="messageNumber">メッセージ番号</param>
		/// <returns>参照している記事番号一覧</returns>
		public int[] GetReferencedNumbers(int messageNumber){
			// Returns the numbers in this message's .refs in the order they were appended,
			// duplicates included; with no file the array is empty.
			string kernel = BuildOneMessagePath(messageNumber);
			string refs = kernel+".refs";
			if(File.Exists(refs)){
				FileStreamWithWait refsStreamGet = new FileStreamWithWait(refs, FileMode.Open, FileAccess.Read, FileShare.Read);
				BinaryReader reader=new BinaryReader(refsStreamGet.BaseStream);
				try{
					int length = (int)refsStreamGet.BaseStream.Length/sizeOfInt32;
					int[] refnums = new int[length];
					for(int i=0; i<length; i++){
						refnums[i] = reader.ReadInt32();
					}
					return refnums;
				}finally{
					reader.Close();
				}
			}
			else{
				return new int[0];
			}
		}

		/// <summary>
		/// このメッセージを消す。ほんとに消すときはDeleteMessagePermanentを使ってください
		/// </summary>
		/// <param name="messageNumber">メッセージ番号</param>
		/// <param name="reason">理由の文字列</param>
		public void DeleteMessage(int messageNumber, string reason){
			// Reading the old headers and reply records happens before updateMessage, which
			// deletes the files they come from.
			lock(this){
				MailHeaders header = GetContentHeader(messageNumber);
				int[] replies = GetReferencedNumbers(messageNumber);
				InetMail mail = new InetMail();
				// The placeholder is a new plain-text message with fixed From, Subject and
				// Content-Type; the listed fields are then copied from the old headers.
				mail.Headers["From"] = "nobody@nowhere";
				mail.Headers["Subject"] = LTUtil.MIME.EncodeMimeHeader("削除されたメッセージ",72,CodeConvert.EncodingISO2022JP);
				mail.Headers["Content-Type"] = "text/plain; charset=iso-2022-jp";
				foreach(string copymethis in copyingFieldNamesInDelete){
					mail.Headers[copymethis] = header[copymethis];
				}
				StringBuilder buf = new StringBuilder();
				buf.Append("　このメッセージは削除されました。\r\n");
				buf.Append("\r\n");
				buf.Append("削除理由:\r\n");
				buf.Append(reason);
				buf.Append("\r\n");
				mail.Body = buf.ToString();
				// Rewriting removed the old .refs, so each recorded reply is appended again; a
				// reply whose .raw no longer exists is dropped by appendReference's checks.
				updateMessage(mail.ToTransferSafeInetMail(),mail,messageNumber);
				foreach(int reply in replies){
					appendReference(reply, messageNumber);
				}
			}
		}

		/// <summary>
		/// 消した事実すらないように、
		/// メッセージを削除する
		/// </summary>
		/// <param name="messageNumber">消すメッセージ番号</param>
		public void DeleteMessagePermanent(int messageNumber){
			lock(this){
				// File.Delete does not throw for a missing file, so this also works on partly
				// stored numbers; the attachment directory is removed with all its parts.
				string kernel = BuildOneMessagePath(messageNumber);
				File.Delete(kernel+".txt");
				File.Delete(kernel+".raw");
				File.Delete(kernel+".refs");
				if(Directory.Exists(kernel)){
					Directory.Delete(kernel, true);
				}
			}
		}


		/// <summary>
		/// このメッセージを持っているか
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>持っているならtrue</returns>
		public bool HasMessage(int count){
			// Only the .raw file decides presence; a number with just .txt or .refs counts as
			// absent.
			string kernel = BuildOneMessagePath(count);
			if(File.Exists(kernel+".raw")){
				return true;
			}
			else{
				return false;
			}
		}

		/// <summary>
		/// インポート形式のデータを返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>ローカルインポート形式</returns>
		/// <exception cref="System.FormatException">ファイルフォーマットが想定外</exception>
		public string GetImportStyleMessage(int count){
			string kernel = BuildOneMessagePath(count);
			string filename =kernel+".raw";
			// Parses the whole .raw as written by updateMessage and converts it to the local
			// import text form.
			FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail tsmail = TransferSafeInetMail.Parse(stream.BaseStream, false);
				return tsmail.ToInetMail().ToImportStyleString();
			}
			finally{
				stream.BaseStream.Close();
			}
		}

		/// <summary>
		/// メッセージの本体を返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>メッセージ本体</returns>
		public byte[] GetRawMessage(int count){
			string kernel = BuildOneMessagePath(count);
			string filename =kernel+".raw";
			FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				// Returns the .raw bytes as stored; since they were written as ISO-8859-1, each
				// byte is one character of the transfer form.
				byte[] ret = new byte[stream.BaseStream.Length];
				stream.BaseStream.Read(ret, 0, ret.Length);
				return ret;
			}
			finally{
				stream.BaseStream.Close();
			}
		}

		/// <summary>
		/// 改行で区切られる生ヘッダ
		/// RFC822に定義された部分前後の空行を除く。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>生ヘッダ</returns>
		public string GetMainHeader(int count){
			string kernel = BuildOneMessagePath(count);
			string filename =kernel+".raw";
			FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				// Decoded as ASCII, so any byte above 0x7F becomes '?'. Reading stops at the first
				// empty line or end of file, and every line is rejoined with CRLF whatever its
				// original ending: "A: 1\nB: 2\n\nbody" gives "A: 1\r\nB: 2\r\n". Folded lines
				// stay separate with their leading blanks.
				StreamReader reader = new StreamReader(stream.BaseStream, Encoding.ASCII);
				StringBuilder ret = new StringBuilder();
				while(true){
					string readLine = reader.ReadLine();
					if(readLine == null || readLine.Length == 0){
						break;
					}
					ret.Append(readLine);
					ret.Append("\r\n");
				}
				return ret.ToString();
			}
			finally{
				stream.BaseStream.Close();
			}
		}

		/// <summary>
		/// RFC822に定義されたMailヘッダを返す
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>Mailヘッダ</returns>
		public MailHeaders GetContentHeader(int count){
			string kernel = BuildOneMessagePath(count);
			string filename =kernel+".raw";
			FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				// Parses only the header section of the .raw file.
				TransferSafeInetMail tsmail = TransferSafeInetMail.ParseHeaderOnly(stream.BaseStream, false);
				return tsmail.Headers;
			}
			finally{
				stream.BaseStream.Close();
			}
		}

		/// <summary>
		/// 最初の本文が格納されている添付ファイルの添付順序を得る
		/// </summary>
		/// <param name="count">記事順序</param>
		/// <returns>最初の本文の添付順序</returns>
		private int getFirstTextOrder(int count){
			// Scans orders 0 to count-1, relying on appendOutboxSub numbering parts without gaps,
			// and returns the first part that has a .txt file and a text/plain header; -1 means no
			// such part or no attachment directory.
			int attachedFiles = getNumberOfAttachedFiles(count);
			for(int i=0; i<attachedFiles; i++){
				string temp=buildAttachedFileBaseName(count, i);
				// The base name has no extension, so ChangeExtension just appends ".txt".
				if(File.Exists(Path.ChangeExtension(temp, ".txt"))){
					// べつに返信すべきオリジナルはtextであろうとなかろうとダメージが小さい
					// （必ずしも先に置く必要はない）ので、.txtと.headerだけチェックして確定
					// ほんとは.txtと.binしか返さない。
					string headerFile=temp+".header";
					FileStreamWithWait stream=new FileStreamWithWait(headerFile, FileMode.Open, FileAccess.Read, FileShare.Read);
					try{
						TransferSafeInetMail mail = TransferSafeInetMail.Parse(stream.BaseStream, true);
						if((mail.Headers.GetContentType().Type.ToLower() == "text") && (mail.Headers.GetContentType().SubType.ToLower() == "plain")){
							return i;// BINARYの時は未定。
						}
					}
					finally{
						stream.BaseStream.Close();
					}
				}
			}
			return -1;
		}

		#region 添付ファイル対応部

		/// <summary>
		/// Counts attach*.header files, one per stored part, or 0 when the message has no
		/// attachment directory.
		/// </summary>
		private int getNumberOfAttachedFiles(int count){
			string kernel = BuildOneMessagePath(count);//ここで作られるディレクトリもある
			if(!Directory.Exists(kernel)){
				return 0;
			}
			
			string[] files= Directory.GetFiles(kernel,"attach*.header");
			return files.Length;
		}

		/// <summary>
		/// Base name without extension; order 3 gives &lt;kernel&gt;/attach0003.
		/// </summary>
		private string buildAttachedFileBaseName(int count, int attachedOrder){
			string kernel = BuildOneMessagePath(count);//ここで作られるディレクトリもある
			return Path.Combine(kernel,"attach"+string.Format("{0:d4}", attachedOrder));
		}
		#endregion
		/// <summary>
		/// 最初の本文（というか、MIME以前のメールの本文）を統べて返す。
		/// </summary>
		/// <param name="count">記事順序</param>
		/// <param name="mainExtention">簡易ファイルのとき付ける拡張子</param>
		/// <param name="attachExtention">添付ファイルのとき付ける拡張子</param>
		/// <returns>本文情報を含んだローカルパス</returns>
		private string getFirstTextSub(int count, string mainExtention, string attachExtention){
			// For a message with parts and a text/plain part, returns that part's base name with
			// attachExtention, otherwise the message base path with mainExtention.
			// GetFirstTextHeader passes ".raw" and ".header", so a single-part message is read
			// from its whole .raw and a multipart one from attachNNNN.header.
			string kernel = BuildOneMessagePath(count);//ここで作られるディレクトリもある
			string gettingFilename;
			if(Directory.Exists(kernel)){
				int num=this.getFirstTextOrder(count);// ここもある
				if(num<0){
					// だめだった
					gettingFilename = kernel + mainExtention;
				}
				else{
					gettingFilename=this.buildAttachedFileBaseName(count, num)+attachExtention;
				}
			}
			else{
				gettingFilename=kernel+mainExtention;
			}
			return gettingFilename;
		}

		/// <summary>
		/// 本文の(最初の)ヘッダを返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>MIME Header</returns>
		public MailHeaders GetFirstTextHeader(int count){
			string filename=getFirstTextSub(count, ".raw", ".header");
			FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail tsmail = TransferSafeInetMail.ParseHeaderOnly(stream.BaseStream, false);
				return tsmail.Headers;
			}
			finally{
				stream.BaseStream.Close();
			}
		}

		/// <summary>
		/// 本文の(最初の)内容を返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>与えられた記事の本文(ファイルがなければ空文字列)</returns>
		public string GetFirstTextBody(int count){
			string filename=getFirstTextSub(count, ".txt", ".txt");
			try{
				FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
				try{
					// StreamReader's default UTF-8 decoding matches the encoding the text files
					// are written with.
					StreamReader reader=new StreamReader(stream.BaseStream);
					return reader.ReadToEnd();
				}
				finally{
					stream.BaseStream.Close();
				}
			}
			catch(FileNotFoundException exc){
				FatalErrorManager.NonErrorReport(exc.ToString());
				return "";
			}
		}
		
		/// <summary>
		/// 添付ファイルのローカルファイルを返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <param name="order">添付順序</param>
		/// <returns>添付ファイルのパス</returns>
		public string GetAttachedFileLocalPath(int count, int order){
			// Prefers the .bin file; otherwise returns the .txt path without checking that it
			// exists.
			string filename=this.buildAttachedFileBaseName(count, order)+".bin";
			if(File.Exists(filename)){
				return filename;
			}
			else{
				filename=this.buildAttachedFileBaseName(count, order)+".txt";
				return filename;
			}
		}

		/// <summary>
		/// 添付ファイルにつけられていたファイル名を返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <param name="order">添付順序</param>
		/// <returns>添付されていたファイル名</returns>
		public  string GetAttachFileName(int count, int order){
			string filename=this.buildAttachedFileBaseName(count, order)+".header";
			FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail tsmail = TransferSafeInetMail.Parse(stream.BaseStream, true);
				string attachedFilename = tsmail.AttachedFilename;
				// With no file name in the part headers, the stored file's own name is returned,
				// such as "attach0003.bin" or "attach0003.txt".
				if(attachedFilename==null){
					
					string binFilename=this.buildAttachedFileBaseName(count, order)+".bin";
					string localFilename;
					if(File.Exists(binFilename)){
						localFilename=Path.GetFileName(binFilename);
					}
					else{
						localFilename=Path.GetFileName(Path.ChangeExtension(binFilename, ".txt"));
					}
					return localFilename;
				}
				else{
					// Otherwise the name is decoded from its MIME header encoding.
					return LTUtil.MIME.DecodeMimeHeader(attachedFilename);
				}
			}
			finally{
				stream.BaseStream.Close();
			}
		}

		/// <summary>
		/// 添付ファイルのタイプ文字列を返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <param name="order">添付順序</param>
		/// <returns>タイプ文字列</returns>
		public string GetTypeString(int count, int order){
			string filename=this.buildAttachedFileBaseName(count, order)+".header";
			FileStreamWithWait stream=new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail tsmail = TransferSafeInetMail.Parse(stream.BaseStream, true);
				// Type and subtype joined by a slash, such as "text/plain".
				return tsmail.Headers.GetContentType().Type + "/" + tsmail.Headers.GetContentType().SubType;
			}
			finally{
				stream.BaseStream.Close();
			}
		}

		/// <summary>
		/// 有効な本文だけの数を返す。
		/// 最後ではない最初の本文は添付数に含めないことにする。
		/// ユーザから見たときと実データの番号との対応関係を簡潔にする。
		/// mi_ixxとuserinterfaceが本体
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>有効な本文(番号)の数</returns>
		public int GetNumberOfAttachesWithoutFirstText(int count){
			int attaches = this.getNumberOfAttachedFiles(count);
			// Example: three stored parts with part 0 as text/plain gives 2; with no text/plain
			// part the result stays 3.
			if(this.getFirstTextOrder(count)>=0){
				attaches--;
			}
			return attaches;
		}

		/// <summary>
		/// 有効な本文だけの数を返す。
		/// 最後ではない最初の本文は添付数に含めないことにする。
		/// ユーザから見たときと実データの番号との対応関係を簡潔にする。
		/// mi_ixxとuserinterfaceが本体
		/// ixaはこれでなければならない。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <returns>有効な本文(番号)の数</returns>
		public int GetNumberOfAttaches(int count){
			return this.getNumberOfAttachedFiles(count);
		}

		/// <summary>
		/// この添付ファイルがメイン(最初の平文テキスト)かを返す。
		/// </summary>
		/// <param name="count">記事番号</param>
		/// <param name="order">添付順序</param>
		/// <returns>そうならtrue</returns>
		public bool IsFirstTextOrder(int count, int order){
			// When no text/plain part exists the left side is -1, so no order from 0 up matches.
			return this.getFirstTextOrder(count)==order;
		}

		/// <summary>
		/// 記事番号の最大値あるいは最小値を返す
		/// </summary>
		/// <param name="max">trueなら最大値 それ以外は最小値</param>
		/// <returns>見つからなければ-1</returns>
		private int getMinMaxMessageCount(bool max){
			// Only four-character names match, as BuildOneMessagePath makes for numbers 0 to
			// 9999999; fixed-width digit names sort as strings in numeric order. Max walks
			// backward from the last directory and file, min forward from the first, returning the
			// first pair that parses: directories 0000 and 0012 with 0012/0345.raw give
			// 12*1000+345=12345 for max.
			string[] lthFiles = Directory.GetDirectories(LogDBDirectory.FullName,"????");
			if(lthFiles.Length == 0){
				return -1;
			}
			Array.Sort(lthFiles);
			int startLthIndex;
			int step;
			int endLthIndex;
			if(max){
				step=-1;
				startLthIndex = lthFiles.Length-1;
				// Setting the end to -1 makes the descending loop stop after index 0.
				endLthIndex = step;
			}
			else{
				step = +1;
				startLthIndex = 0;
				endLthIndex = lthFiles.Length;
			}
			for(int lthIndex = startLthIndex; lthIndex != endLthIndex; lthIndex += step){
				string[] rawFiles = Directory.GetFiles(lthFiles[lthIndex], "????.raw");
				if(rawFiles.Length == 0){
					continue;
				}
				Array.Sort(rawFiles);
				int rawStartIndex;
				int rawStep;
				int rawEndIndex;
				if(max){
					rawStep = -1;
					rawStartIndex = rawFiles.Length-1;
					rawEndIndex = rawStep;
				}
				else{
					rawStep = 1;
					rawStartIndex = 0;
					rawEndIndex = rawFiles.Length;
				}
				for(int rawIndex = rawStartIndex; rawIndex != rawEndIndex; rawIndex += rawStep){
					try{
						int plex = int.Parse(Path.GetFileNameWithoutExtension(lthFiles[lthIndex]))*1000;
						return plex + int.Parse(Path.GetFileNameWithoutExtension(rawFiles[rawIndex]));
					}
					catch(FormatException){
						continue;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// 記事繋がりデータベース内で一番小さい
		/// 記事番号を返す。記事番号は、Date:等のヘッダと同
		/// いわゆる記事番号ではない。（記事番号=メール連番）
		/// </summary>
		/// <returns>使われている記事番号のうち最も小さいもの</returns>
		public int GetMinMessageCount(){
			return getMinMaxMessageCount(false);
		}

		/// <summary>
		/// 記事繋がりデータベース内で一番大きい
		/// 記事番号を返す。記事番号は、Date:等のヘッダと同
		/// いわゆる記事番号ではない。（記事番号=メール連番）
		/// </summary>
		/// <returns>使われている記事番号のうち最も大きいもの</returns>
		public int GetMaxMessageCount(){
			return getMinMaxMessageCount(true);
		}

		/// <summary>
		/// srcMessageNumberに対応するオブジェクトが新しいデータベース内では
		/// newDstMessageNumberに、古いデータベース内ではoldDstMessageNumberに入っているものとする。
		/// 参照関係をもし、あればマージする。
		/// 新旧データ統合のため。
		/// </summary>
		/// <param name="srcMessageNumber">参照しているメッセージ番号</param>
		/// <param name="oldDstMessageNumber">参照されている古いメッセージ番号</param>
		/// <param name="newDstMessageNumber">参照されている新しいメッセージ番号</param>
		public void ReplaceMessageRefer(int srcMessageNumber, int oldDstMessageNumber, int newDstMessageNumber){
			// The first number is taken out of the old message's .refs and appended to the new
			// one's; the add is skipped unless both the first and the new number have .raw files.
			lock(this){
				this.removeReference(srcMessageNumber, oldDstMessageNumber);
				this.appendReference(srcMessageNumber, newDstMessageNumber);
			}
		}

		#endregion
	}
}
