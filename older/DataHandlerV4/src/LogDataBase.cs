/*
 * Stores a mailing-list archive on disk with one entry per message number, kept in thousand-number
 * folders under a root directory, and answers read queries about each stored message. Saving goes
 * through updateMessage. It first wipes every file for that number, then writes an optional UTF-8
 * text body and an attachment folder when the mail has parts, and writes the .raw source last;
 * HasMessage tests only for that .raw file. Reply links live in a per-message .refs file of 4-byte
 * integers, to which replying messages append their own numbers. Readers find the first text/plain
 * part to decide which header or text file to open. AppendOutbox, DeleteMessage and
 * DeleteMessagePermanent lock the instance.
 */
using System;
using System.Text;
using System.IO;
using LTUtil;
using LTSysDef;
using System.Collections;

namespace DataHandlerV4 {
	/// <summary>
	/// ログデータベースへのアクセスインタフェースを提供する
	/// DataHandler.OpenLogDB() は原則的にこのクラスのインスタンスを返す
	/// </summary>
	public partial class LogDataBase {

		/// <summary>
		/// Root folder exactly as passed to the constructor; code reaches it through
		/// LogDBDirectory, which re-creates it when it has been removed.
		/// </summary>
		private readonly DirectoryInfo rawLogDBDirectory;
		
		/// <summary>
		/// Byte width of one entry in a .refs file as written by BinaryWriter.Write(int); the file
		/// length divided by this gives the entry count.
		/// </summary>
		private const int sizeOfInt32 = 4;

		/// <summary>
		/// ログデータベースのトップディレクトリ。
		/// </summary>
		public DirectoryInfo LogDBDirectory{
			// Re-creates a removed root and returns a new DirectoryInfo rather than the stored
			// one.
			get{
				if(!Directory.Exists(rawLogDBDirectory.FullName)){
					Directory.CreateDirectory(rawLogDBDirectory.FullName);
				}
				return new DirectoryInfo(rawLogDBDirectory.FullName);
			}
		}
		/// <summary>
		/// メッセージのパスを作成する。
		/// </summary>
		/// <param name="counter">メッセージ番号</param>
		/// <returns>パス名(ファイル名含む)</returns>
		private string BuildOneMessagePath(int counter){
			// The number is split into a folder of 1000 numbers and a file inside it; for 12345,
			// dirPart is 12 and textRemain is 345.
			int dirPart = counter / 1000;
			int textRemain = counter % 1000;

			string strDirIntPart = dirPart.ToString();
			string strTextRemain = textRemain.ToString();
			// Pads both parts to four digits: a one-digit value gets all of "000", a two-digit
			// value gets "00" and a three-digit value gets "0". So 12 becomes "0012", 345 becomes
			// "0345", and the result is root/0012/0345. These fixed widths are what the "????"
			// patterns in getMinMaxMessageCount match.
			if(strDirIntPart.Length < 4){
				strDirIntPart = "000".Substring(strDirIntPart.Length - 1) + strDirIntPart;
			}
			if(strTextRemain.Length < 4){
				strTextRemain = "000".Substring(strTextRemain.Length - 1) + strTextRemain;
			}

			string dirPath = Path.Combine(LogDBDirectory.FullName, strDirIntPart);
			// The folder is created even on read paths, so a lookup such as HasMessage on an
			// unused number leaves an empty thousand folder; getMinMaxMessageCount skips folders
			// that hold no .raw file.
			if(!Directory.Exists(dirPath)){
				Directory.CreateDirectory(dirPath);
			}
			// The returned path has no extension; callers add .txt, .raw or .refs, or use it as
			// the attachment folder.
			return Path.Combine(dirPath, strTextRemain);
		}

		/// <summary>
		/// Rewrites every stored file of one number from the transfer-safe mail and its parsed
		/// form. The DeleteMessagePermanent call first removes the old .txt, .refs and attachments,
		/// so a replaced message loses the reply list that others appended to it, which
		/// DeleteMessage puts back. That call's lock
		/// nests inside the caller's lock without deadlock because C# locks are reentrant for the
		/// thread that holds them.
		/// </summary>
		private void updateMessage(TransferSafeInetMail tsmail, InetMail mail, int counter) {
			//もしメッセージ番号に対するエントリがすでに存在する場合は面倒をみる。
			DeleteMessagePermanent(counter);

			string messageBaseName = BuildOneMessagePath(counter);
			// Without a body no .txt is written, and GetFirstTextBody for that message reports the
			// missing file and returns an empty string.
			if(mail.Body != null){
				//本文テキストを保存。
				FileStreamWithWait bodywstream = new FileStreamWithWait(messageBaseName + ".txt", FileMode.Create, FileAccess.Write, FileShare.None);
				// Read back by GetFirstTextBody through a StreamReader with its default UTF-8
				// decoding.
				StreamWriter bodywriter = new StreamWriter(bodywstream.BaseStream, CodeConvert.UTF8N);
				try{
					bodywriter.Write(mail.Body);
				}finally{
					bodywriter.Close();
				}
			}
			// Parts go into a folder named like the message path without extension, such as
			// root/0012/0345/; getFirstTextSub and getNumberOfAttachedFiles test for that folder.
			if(mail.Multi.Parts.Count > 0){
				//添付ファイルを保存。
				if(!Directory.Exists(messageBaseName)){
					Directory.CreateDirectory(messageBaseName);
				}
				appendOutboxSub(0, messageBaseName, mail.Multi);
			}

			//かならずメッセージ自体は保存する。
			FileStreamWithWait mainwstream = new FileStreamWithWait(messageBaseName + ".raw", FileMode.Create, FileAccess.Write, FileShare.None);
			// The .raw file is written last, so if writing the body or parts throws, no .raw
			// exists and HasMessage treats the number as absent. The ISO-8859-1 encoding named
			// here maps each character from 0 to 255 to a single byte.
			StreamWriter mainwriter = new StreamWriter(mainwstream.BaseStream, MyEncoding.GetEncoding("ISO-8859-1"));
			try{
				tsmail.Write(mainwriter, false);
			}finally{
				mainwriter.Close();
			}
		}
		/// <summary>
		/// ストアド/メールを登録する。
		/// </summary>
		/// <param name="tsmail">TransferSafeInetMailに変換された、mimeな、メール。</param>
		/// <param name="counter">メッセージ番号。intがあらわす範囲内である。</param>
		/// <param name="mlid">参照可能メッセージIDテーブルに登録する名前</param>
		///
		public void AppendOutbox(TransferSafeInetMail tsmail, InetMail mail, int counter, string mlid) {
			// The lock covers both the save and the reference update, so no other locked writer
			// sees the message stored without its reply link.
			lock (this) {
				updateMessage(tsmail, mail, counter);

				// Records the new message's number in the .refs file of the message its headers
				// point to, resolved under the name mlid.
				appendReference(mail.Headers, counter, mlid);

			} /* lock */
		}

		/// <summary>
		/// Appends srcMessageNumber to dstMessageNumber's .refs list. Nothing happens when src is
		/// negative or when either number has no .raw file. Duplicates are not checked, so a
		/// repeated call stores the number twice. Example: src 12346 and dst 12345 add 4 bytes to
		/// root/0012/0345.refs.
		/// </summary>
		private void appendReference(int srcMessageNumber, int dstMessageNumber){
			if(srcMessageNumber < 0){
				return;
			}
			if(! HasMessage(srcMessageNumber)){
				return;
			}
			if(! HasMessage(dstMessageNumber)){
				return;
			}
			string messageBaseName = BuildOneMessagePath(dstMessageNumber);
			FileStreamWithWait referenceStream = new FileStreamWithWait(messageBaseName + ".refs", FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
			using(BinaryWriter writer = new BinaryWriter(referenceStream.BaseStream)){
				// Seeking to the end makes the OpenOrCreate stream act as an append and keeps
				// earlier entries.
				referenceStream.BaseStream.Seek(0, SeekOrigin.End);
				writer.Write(srcMessageNumber);
			}//using
		}

		/// <summary>
		/// Inreply-To/Referencesを参照して参照関係を登録する。
		/// </summary>
		/// <param name="headers">参照するヘッダー</param>
		/// <param name="counter">参照元</param>
		/// <param name="idname">参照先の解決に使う名前</param>
		private void appendReference(MailHeaders headers, int counter, string idname){
			// The resolved number is the referenced message; counter, the new message, becomes the
			// entry written into that message's .refs.
			int srcCounter = MessageReferences.GetReferenceMessageNumber(headers, idname);
			appendReference(counter, srcCounter);
		}
		/// <summary>
		/// Removes every occurrence of srcMessageNumber from dstMessageNumber's .refs list and
		/// rewrites the file only when something was removed. Example: entries [12, 15, 12] minus
		/// 12 leave [15]; the count of 1 differs from 3, so the file is rewritten. A list emptied
		/// this way stays as a zero-length .refs.
		/// </summary>
		private void removeReference(int srcMessageNumber, int dstMessageNumber){
			if(srcMessageNumber < 0){
				return;
			}
			if(! HasMessage(dstMessageNumber)){
				return;
			}
			string messageBaseName = BuildOneMessagePath(dstMessageNumber);
			string referenceFileName = messageBaseName + ".refs";
			string referenceFileNameA = Path.ChangeExtension(referenceFileName, ".$$$");
			string referenceFileNameB = Path.ChangeExtension(referenceFileName, ".bak");
			FileStreamWithWait referenceStream = new FileStreamWithWait(referenceFileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
			ArrayList newList = new ArrayList();
			// A trailing partial entry is ignored: a 10-byte file yields 2 numbers.
			int numberOfCounters = ((int)referenceStream.BaseStream.Length) / sizeOfInt32;
			using(BinaryReader reader = new BinaryReader(referenceStream.BaseStream)){
				for(int i = 0; i < numberOfCounters; i++){
					int counter = reader.ReadInt32();
					if(counter != srcMessageNumber){
						newList.Add(counter);
					}
				}
			}//using
			// An unchanged count means there was no match, so the file and its .bak are left as
			// they were.
			if(newList.Count == numberOfCounters){
				//remove項目がなかった場合は、何もしない。
				return;
			}
			// New contents go to a .$$$ file first. The old .refs then becomes .bak, replacing any
			// previous backup, before .$$$ takes its name, so a failure partway through leaves
			// either the old list or its backup on disk.
			FileStreamWithWait newStream = new FileStreamWithWait(referenceFileNameA, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			using(BinaryWriter writer = new BinaryWriter(newStream.BaseStream)){
				foreach(int counter in newList){
					writer.Write(counter);
				}
			}//using
			File.Delete(referenceFileNameB);
			if(File.Exists(referenceFileName)){
				File.Move(referenceFileName, referenceFileNameB);
			}
			File.Move(referenceFileNameA, referenceFileName);
		}
		/// <summary>
		/// 指定メッセージIDが参照しているメッセージIDの配列を返す
		/// </summary>
		/// <param name="messageNumber"></param>
		/// <returns></returns>
		public int[] GetReferencedNumbers(int messageNumber){
			// Returns the numbers written into this message's .refs by appendReference, that is,
			// the messages that refer to it, in append order and including any duplicates. An
			// absent file yields an empty array, although building the path still creates the
			// thousand folder.
			string messageBaseName = BuildOneMessagePath(messageNumber);
			string referenceFileName = messageBaseName + ".refs";
			if(! File.Exists(referenceFileName)){
				return new int[0];
			}
			FileStreamWithWait referenceStream = new FileStreamWithWait(referenceFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			BinaryReader reader = new BinaryReader(referenceStream.BaseStream);
			try{
				int numberOfCounters = ((int)referenceStream.BaseStream.Length) / sizeOfInt32;
				int[] referringMessageNumbers = new int[numberOfCounters];
				for(int i = 0; i < numberOfCounters; i++){
					int counter = reader.ReadInt32();
					referringMessageNumbers[i] = counter;
				}
				
				return referringMessageNumbers;
			}finally{
				reader.Close();
			}			
		}
		/// <summary>
		/// 最終的にImportStyleStringの内容となるメッセージを置き換え、参照関係を更新する。
		/// ＊MLさーばーのメッセージをユーザが削除できるようにするためのメソッドである。
		/// </summary>
		/// <param name="messageNumber">メッセージID</param>
		/// <param name="reason">消した理由を本文の前に記入する。</param>
		public void DeleteMessage(int messageNumber, string reason) {
			lock (this) {
				// The original headers and replies are read before updateMessage wipes their files.
				MailHeaders messageHeaders = GetContentHeader(messageNumber);
				int[] replies = GetReferencedNumbers(messageNumber);

				InetMail newMessage = new InetMail();
				newMessage.Headers["From"] = "nobody@nowhere";
				newMessage.Headers["Subject"] = MIME.EncodeMimeHeader("削除されたメッセージ", 72, CodeConvert.EncodingISO2022JP);
				newMessage.Headers["Content-Type"] = "text/plain; charset=iso-2022-jp";
				// Copies the listed fields so the placeholder keeps the original date, message
				// IDs, threading and list headers.
				foreach(string fieldName in copyingFieldNamesInDelete){
					newMessage.Headers[fieldName] = messageHeaders[fieldName];
				}
				StringBuilder newBody = new StringBuilder();
				// The body is a fixed notice, a blank line, a label, the caller's reason and a
				// closing CRLF.
				newBody.Append("\u3000このメッセージは削除されました。\r\n");
				newBody.Append("\r\n");
				newBody.Append("削除理由:\r\n");
				newBody.Append(reason);
				newBody.Append("\r\n");
				newMessage.Body = newBody.ToString();

				// Overwriting removes the original's text, attachments and .refs file; the replies
				// are then appended again. Entries recording this number in other messages' .refs
				// files stay, because only this number's files are rewritten.
				updateMessage(newMessage.ToTransferSafeInetMail(), newMessage, messageNumber);
				foreach(int reply in replies){
					appendReference(reply, messageNumber);
				}

			} /* lock */
		}

		/// <summary>
		/// 格納されてるメッセージのあるメッセージ番号に対応するエントリをすべて消去する。
		/// </summary>
		/// <param name="messageNumber">指定メッセージ番号</param>
		public void DeleteMessagePermanent(int messageNumber) {
			// File.Delete does not throw for a missing file, so this also works on partly stored
			// or absent messages. The thousand folder and other messages' .refs entries are kept.
			lock (this) {
				string messageBaseName = BuildOneMessagePath(messageNumber);

				//メッセージソースそのものを消す。
				File.Delete(messageBaseName + ".txt");
				File.Delete(messageBaseName + ".raw");
				File.Delete(messageBaseName + ".refs");

				//添付ファイル群を消す。
				if(Directory.Exists(messageBaseName)){
					Directory.Delete(messageBaseName, true);
				}

			} /* lock */
		}

		/// <summary>
		/// メッセージをもつかどうかを調べる。
		/// </summary>
		/// <param name="count">調べるメッセージ番号</param>
		/// <returns>有無のフラグ</returns>
		public bool HasMessage(int count) {
			// A number counts as stored only when its .raw file exists; a .txt file or attachments
			// alone do not count.
			string messageBaseName = BuildOneMessagePath(count);

			//メッセージをもってるかどうか。
			if(File.Exists(messageBaseName + ".raw")){
				return true;
			}
			return false;
		}
		/// <summary>
		/// ImportStyle文字列としてメッセージを取り出す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>インポートスタイル文字列</returns>
		public string GetImportStyleMessage(int count) {
			// Parses the whole .raw source and converts it back to the import-style string form.
			string messageBaseName = BuildOneMessagePath(count);
			string mainfileName = messageBaseName + ".raw";
			FileStreamWithWait mainrstream = new FileStreamWithWait(mainfileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail tsmail = TransferSafeInetMail.Parse(mainrstream.BaseStream, false);
				return tsmail.ToInetMail().ToImportStyleString();
			}finally{
				mainrstream.BaseStream.Close();
			}
		}
		/// <summary>
		/// rawLog形式をそのまま返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>メッセージそのもの</returns>
		public byte[] GetRawMessage(int count) {
			string messageBaseName = BuildOneMessagePath(count);
			string rawfileName = messageBaseName + ".raw";
			FileStreamWithWait rawrstream = new FileStreamWithWait(rawfileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				// The whole file is read with one Read call into a buffer sized by the stream
				// length.
				byte[] rawmessage = new byte[rawrstream.BaseStream.Length];
				rawrstream.BaseStream.Read(rawmessage, 0, rawmessage.Length);
				return rawmessage;
			}finally{
				rawrstream.BaseStream.Close();
			}
		}
		/// <summary>
		/// mimeヘッダの内容をとりだす。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>mimeヘッダ</returns>
		public string GetMainHeader(int count) {
			string messageBaseName = BuildOneMessagePath(count);
			string mainfileName = messageBaseName + ".raw";
			FileStreamWithWait mainrstream = new FileStreamWithWait(mainfileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				// Reads .raw as ASCII line by line up to the first empty line (the header/body
				// separator) or the end of the file, rejoining lines with CRLF. Example: "From:
				// a\r\nSubject: b\r\n\r\nbody" gives "From: a\r\nSubject: b\r\n".
				StreamReader textreader = new StreamReader(mainrstream.BaseStream, System.Text.Encoding.ASCII);
				StringBuilder header = new StringBuilder();
				while(true){
					string oneline = textreader.ReadLine();
					if(oneline == null || oneline.Length == 0){
						break;
					}
					header.Append(oneline);
					header.Append("\r\n");
				}
				return header.ToString();
			}finally{
				mainrstream.BaseStream.Close();
			}
		}
		/// <summary>
		/// メッセージのトップレベルのヘッダを返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>ヘッダ</returns>
		public MailHeaders GetContentHeader(int count) {
			string messageBaseName = BuildOneMessagePath(count);
			string mainfileName = messageBaseName + ".raw";
			FileStreamWithWait mainrstream = new FileStreamWithWait(mainfileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail tsmail = TransferSafeInetMail.ParseHeaderOnly(mainrstream.BaseStream, false);
				return tsmail.Headers;
			}finally{
				mainrstream.BaseStream.Close();
			}
		}
		/// <summary>
		/// メッセージの添付ファイルの数を返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>添付ファイルの数</returns>
		private int getNumberOfAttachedFiles(int count) {
			// Counts attach*.header files in the attachment folder, or returns 0 when there is no
			// folder. Callers treat a count n as parts numbered 0 to n-1.
			string messageBaseName = BuildOneMessagePath(count);
			if(!Directory.Exists(messageBaseName)){
				return 0;
			}
			string[] attachedFiles = Directory.GetFiles(messageBaseName, "attach*.header");
			return attachedFiles.Length;
		}
		/// <summary>
		/// 添付ファイルの順番に対応するファイルパスを作成する。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <param name="attachedOrder">添付ファイルの順序</param>
		/// <returns></returns>
		private string buildAttachedFileBaseName(int count, int attachedOrder) {
			string messageBaseName = BuildOneMessagePath(count);
			// The d4 format pads to four digits, so order 3 gives root/0012/0345/attach0003 with
			// no extension.
			return Path.Combine(messageBaseName, String.Format("attach{0:d4}", attachedOrder));
		}
		/// <summary>
		/// メッセージのうち、最初のテキストの順番を返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>順序(0以上はattach0001などの通しのとき、-1は本文だけのとき。)</returns>
		private int getFirstTextOrder(int count) {
			// Walks parts from 0 upward and returns the first one that has a .txt file and whose
			// header says text/plain, compared case-insensitively. Returns -1 when no part
			// qualifies, for example when the only text part is text/html or the message has no
			// attachment folder.
			int numberOfAttachments = getNumberOfAttachedFiles(count);
			for(int i = 0; i < numberOfAttachments; i++){
				string attachedBaseName = buildAttachedFileBaseName(count, i);
				if(File.Exists(Path.ChangeExtension(attachedBaseName, ".txt"))){
					string attachedFile = attachedBaseName + ".header";
					FileStreamWithWait attachedStream = new FileStreamWithWait(attachedFile, FileMode.Open, FileAccess.Read, FileShare.Read);
					try{
						TransferSafeInetMail eachMessage = TransferSafeInetMail.Parse(attachedStream.BaseStream, true);
						if(eachMessage.Headers.GetContentType().Type.ToLower() == "text"
							&& eachMessage.Headers.GetContentType().SubType.ToLower() == "plain"){
							return i;
						}
					}finally{
						attachedStream.BaseStream.Close();
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Picks the file holding the first text. When the attachment folder exists and a
		/// text/plain part is found, it uses that part's file with attachExtention; otherwise it
		/// uses the main file with mainExtention. GetFirstTextHeader passes ".raw" and ".header";
		/// GetFirstTextBody passes ".txt" and ".txt".
		/// </summary>
		private string getFirstTextSub(int count, string mainExtention, string attachExtention){
			string baseFilename;
			string messageBaseName = BuildOneMessagePath(count);
			if(Directory.Exists(messageBaseName)){
				// 多重構造メッセージだった場合
				int textOrder = getFirstTextOrder(count);
				if(textOrder < 0){
					//通しナンバーだが、本文に書いてある場合。
					baseFilename = messageBaseName + mainExtention;
				}else{
					//通しナンバーで、一番目のテキスト。
					string textBaseName = buildAttachedFileBaseName(count, textOrder);
					baseFilename = textBaseName + attachExtention;
				}
			}else{
				//単層構造だった場合
				baseFilename = messageBaseName + mainExtention;
			}
			return baseFilename;
		}

		/// <summary>
		/// メッセージのうち、最初のテキストヘッダを返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>指定位置にあるヘッダ情報</returns>
		public MailHeaders GetFirstTextHeader(int count) {
			string baseFilename = getFirstTextSub(count, ".raw", ".header");
			FileStreamWithWait fileStream = new FileStreamWithWait(baseFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail eachMessage = TransferSafeInetMail.ParseHeaderOnly(fileStream.BaseStream, false);
				return eachMessage.Headers;
			}finally{
				fileStream.BaseStream.Close();
			}
		}
		/// <summary>
		/// メッセージのうち、最初のテキストをとりだす。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>最初のテキスト</returns>
		public string GetFirstTextBody(int count) {
			string filename = getFirstTextSub(count, ".txt", ".txt");
			try{
				// A missing file, such as the .txt of a message stored without a body, is reported
				// as a non-error and gives an empty string.
				FileStreamWithWait fileStream = new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
				try{
					StreamReader attachedtext = new StreamReader(fileStream.BaseStream);
					return attachedtext.ReadToEnd();
				}finally{
					fileStream.BaseStream.Close();
				}
			}catch(FileNotFoundException e){
				FatalErrorManager.NonErrorReport(e.ToString());
				return "";
			}
		}
		/// <summary>
		/// 添付ファイルのラベルを取得する。必ず拡張子付きで返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <param name="order">添付ファイルの順番</param>
		/// <returns>添付ファイルのローカルパス</returns>
		public string GetAttachedFileLocalPath(int count, int order) {
			// Looks for .bin, then .html; any other part is taken to be text, and its .txt path is
			// returned without checking that it exists.
			string attachedBaseName = buildAttachedFileBaseName(count, order) + ".bin";
			if(File.Exists(attachedBaseName)){
				return attachedBaseName;
			}
			attachedBaseName = buildAttachedFileBaseName(count, order) + ".html";
			if(File.Exists(attachedBaseName)){
				return attachedBaseName;
			}
			// 上記以外は全部テキストとして扱う事とする。
			attachedBaseName = buildAttachedFileBaseName(count, order) + ".txt";
			return attachedBaseName;
		}
		/// <summary>
		/// 添付ファイルの順番に従って添付ファイルの名前を返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <param name="order">添付ファイルの順番</param>
		/// <returns>添付ファイルの名前</returns>
		public string GetAttachFileName(int count, int order) {
			string attachedHeaderFile = buildAttachedFileBaseName(count, order) + ".header";
			FileStreamWithWait fileStream = new FileStreamWithWait(attachedHeaderFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail eachMessage = TransferSafeInetMail.Parse(fileStream.BaseStream, true);
				string rawFilename = eachMessage.AttachedFilename;
				// When the part header has no file name, the local file name is used in the same
				// .bin, .html, .txt order, for example "attach0002.bin". A stored name is
				// MIME-decoded, while the fallback is returned unchanged.
				if(rawFilename == null){
					string attachedBaseName = buildAttachedFileBaseName(count, order) + ".bin";
					if(File.Exists(attachedBaseName)){
						rawFilename = Path.GetFileName(attachedBaseName);
					}else if(File.Exists(Path.ChangeExtension(attachedBaseName, ".html"))){
						rawFilename = Path.GetFileName(Path.ChangeExtension(attachedBaseName, ".html"));
					}else{
						rawFilename = Path.GetFileName(Path.ChangeExtension(attachedBaseName, ".txt"));
					}
					return rawFilename;
				}
				return MIME.DecodeMimeHeader(rawFilename);
			}finally{
				fileStream.BaseStream.Close();
			}
		}
		/// <summary>
		/// 添付ファイルの順番に従って添付ファイルのメディアタイプを返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <param name="order">添付ファイルの順番</param>
		/// <returns>タイプ文字列</returns>
		public string GetTypeString(int count, int order) {
			string attachedHeaderFile = buildAttachedFileBaseName(count, order) + ".header";
			FileStreamWithWait fileStream = new FileStreamWithWait(attachedHeaderFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			try{
				TransferSafeInetMail eachMessage = TransferSafeInetMail.Parse(fileStream.BaseStream, true);
				// Returns type and subtype as stored, without the lowercasing that
				// getFirstTextOrder applies.
				return eachMessage.Headers.GetContentType().Type + "/" + eachMessage.Headers.GetContentType().SubType;
			}finally{
				fileStream.BaseStream.Close();
			}
		}
		/// <summary>
		/// メッセージの添付ファイルの数を返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>添付ファイル(本文を除く)の個数。</returns>
		public int GetNumberOfAttachesWithoutFirstText(int count) {
			int numberOfAttachments = getNumberOfAttachedFiles(count);
			// The first text/plain part counts as the body, so it is subtracted: 3 header files
			// with part 0 being text/plain give 2.
			if(getFirstTextOrder(count) >= 0){
				numberOfAttachments --;
			}
			return numberOfAttachments;
		}
		/// <summary>
		/// メッセージの添付ファイルの数を返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <returns>添付ファイルの個数。</returns>
		public int GetNumberOfAttaches(int count){
			return getNumberOfAttachedFiles(count);
		}
		/// <summary>
		/// 添付ファイルの順番が最初のテキストかどうかを返す。
		/// </summary>
		/// <param name="count">指定メッセージ番号</param>
		/// <param name="order">添付ファイルの順序</param>
		/// <returns>最初のテキストならばtrue</returns>
		public bool IsFirstTextOrder(int count, int order){
			// With no text/plain part, getFirstTextOrder gives -1, so an order of -1 then returns
			// true.
			return getFirstTextOrder(count) == order;
		}
		/// <summary>
		/// 登録されている最も小さい、または最も大きいメッセージ番号を取得する
		/// </summary>
		/// <returns>格納されているメッセージ番号の最小値(maxがtrueなら最大値)、メッセージが一つもなければ-1を返す</returns>
		private int getMinMaxMessageCount(bool max){
			// Finds the lowest or highest stored number from names alone. Folders with
			// four-character names are sorted and walked from the front for min or the back for
			// max, and the four-character .raw names inside each are walked the same way. The
			// first folder/file pair whose names parse as integers gives folder×1000 + file; for
			// example, folders 0003 and 0012 with files 0000.raw to 0345.raw in 0012 give 12345
			// for max.
			string[] dirs = Directory.GetDirectories(LogDBDirectory.FullName, "????");
			if(dirs.Length == 0){
				return -1;
			}
			Array.Sort(dirs);

			int i_start, i_end, i_step;
			if(max){
				i_step = -1;
				i_start = dirs.Length - 1;
				// For max, the loop runs down to index 0 and stops at -1.
				i_end = i_step;
			}else{
				i_step = 1;
				i_start = 0;
				i_end = dirs.Length;
			}

			for(int i = i_start; i != i_end;i += i_step){
				string[] files = Directory.GetFiles(dirs[i], "????.raw");
				// Folders without .raw files, such as those created by lookups, are skipped.
				if(files.Length == 0){
					continue;
				}
				Array.Sort(files);

				int j_start, j_end, j_step;
				if(max){
					j_step = -1;
					j_start = files.Length - 1;
					j_end = j_step;
				}else{
					j_step = 1;
					j_start = 0;
					j_end = files.Length;
				}

				for(int j = j_start; j != j_end; j += j_step){
					try{
						int dirnum = int.Parse(Path.GetFileNameWithoutExtension(dirs[i])) * 1000;
						int filenum = int.Parse(Path.GetFileNameWithoutExtension(files[j]));
						return dirnum + filenum;
					}catch(FormatException){
						continue;
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// 蓄積している最も小さいメッセージ番号を求める。
		/// </summary>
		/// <returns></returns>
		public int GetMinMessageCount(){
			return getMinMaxMessageCount(false);
		}
		/// <summary>
		/// 蓄積している最も大きいメッセージ番号を求める。
		/// </summary>
		/// <returns></returns>
		public int GetMaxMessageCount(){
			return getMinMaxMessageCount(true);
		}

		/// <summary>
		/// Moves a reply link: srcMessageNumber leaves oldDst's .refs and is appended to newDst's,
		/// under the checks of removeReference and appendReference. If newDst has no .raw file, the
		/// link is only removed. The instance lock keeps appends to the same .refs out meanwhile.
		/// </summary>
		public void ReplaceMessageRefer(int srcMessageNumber, int oldDstMessageNumber, int newDstMessageNumber){
			lock(this){
				removeReference(srcMessageNumber, oldDstMessageNumber);
				appendReference(srcMessageNumber, newDstMessageNumber);
			}
		}

		/// <summary>
		/// Headers that DeleteMessage carries from the original message into its placeholder.
		/// </summary>
		private readonly string[] copyingFieldNamesInDelete = new string[]{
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

		/// <summary>
		/// Only stores the directory; the directory is created on first use through LogDBDirectory.
		/// </summary>
		public LogDataBase(DirectoryInfo LogDBDirectory) {
			lock(this){
				rawLogDBDirectory = LogDBDirectory;
			} /* lock */
		}
	}
}
