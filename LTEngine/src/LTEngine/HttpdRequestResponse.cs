/*
 * Parses an HTTP request read from a socket and chooses the document that answers it.
 * HttpRequest.Parse reads the request line and headers from a StreamReader and splits off the
 * query string. When Content-Length is above zero it also reads the body. Query and body both go
 * through URIParsers.ParseGetMethodParameter into ParamTable, with the Japanese encoding guessed
 * by JISAutoDetect. ResponseDocument.CreateResponseDocument maps the path to an attachment, server
 * log, admin log, macro-expanded HTML/XML or plain-file document, each giving a local path,
 * content type and authorization code. WriteDocument then sends an HTTP/1.0 header through
 * writeOKHeader, followed by the body.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Collections;

using LTUtil;
using LTSysDef;

using DataHandlerV4;

namespace LTEngine{
	/// <summary>
	/// HttpServer で共通に使うデータ
	/// </summary>
	public class HttpdEnvironment{
		public readonly MLBody Ml3body;
		public readonly int Port;
		public readonly HTMLMacros MacroHandler;
		public readonly WriteAccessLogEntry WriteAccessLogEntry;
		/// <summary>
		/// Root for URIs with at most one path segment; CreateResponseDocument joins it with the
		/// request path and serves index.html for "/".
		/// </summary>
		public readonly string DocumentRoot;
		/// <summary>
		/// Written by writeOKHeader as a whole header line, so it must already hold both the header
		/// name and its value.
		/// </summary>
		public readonly string ServerID;
		/// <summary>
		/// Looked up with a lowercase extension without its dot; an unknown extension gives null.
		/// </summary>
		public readonly MimeTypeTable MimeTypes;
		public HttpdEnvironment(MLBody ml3body,int port,HTMLMacros macroHandler,WriteAccessLogEntry writeAccessLogEntry,string documentRoot,string serverID,MimeTypeTable mimeTypes) {
			this.Ml3body = ml3body;
			this.Port = port;
			this.MacroHandler = macroHandler;
			this.WriteAccessLogEntry = writeAccessLogEntry;
			this.DocumentRoot = documentRoot;
			this.ServerID = serverID;
			this.MimeTypes = mimeTypes;
		}
	}

	/// <summary>
	/// TCP クライアントのためのユーティリティ
	/// (メソッド追加)
	/// </summary>
	public class MyTcpClient : TcpClient {
		/// <summary>
		/// Wraps a socket that was already accepted, so TcpClient members such as GetStream work on
		/// it.
		/// </summary>
		public MyTcpClient(Socket socket) {
			this.Client = socket;
		}
		public EndPoint RemoteEndPoint {
			get {
				return Client.RemoteEndPoint;
			}
		}
	}

	/// <summary>
	/// スレッドグループのためのユーティリティ
	/// (機能追加)
	/// サーバ開発への転用可
	/// </summary>
	public class MyThreadGroup{
		/// <summary>
		/// Every change and read happens under lock(this), so Started and Stopped called from
		/// different threads do not lose counts; each Started needs a matching Stopped.
		/// </summary>
		private int currentThreads = 0;
		public void Started(){
			lock(this){
				currentThreads++;
			}
		}
		public void Stopped(){
			lock(this){
				currentThreads--;
			}
		}
		public int CurrentThreads{
			get{
				lock(this){
					return currentThreads;
				}
			}
		}
	}

	/// <summary>
	/// /etc/mime.types のようなファイルを読み込んで，
	/// 拡張子から mimetype を引くための機能
	/// </summary>
	public class MimeTypeTable{
		/// <summary>
		/// Keys are suffixes exactly as written in the file, case kept, and values are the type
		/// from the same line; a suffix listed again later overwrites the earlier type.
		/// </summary>
		private readonly System.Collections.Hashtable mimeTypes = new System.Collections.Hashtable();
		public MimeTypeTable(string fullpath){
			// The file is opened with read access and read sharing, and the reader is closed in
			// finally even when reading fails.
			StreamReader reader = new StreamReader(new FileStreamWithWait(fullpath,FileMode.Open,FileAccess.Read,FileShare.Read).BaseStream);
			try{
				while(true){
					string line = reader.ReadLine();
					if(line == null){
						break;
					}
					SupportClass.Tokenizer tk = new SupportClass.Tokenizer(line);
					// Each line reads "type suffix suffix ..."; "text/html html htm" maps both
					// html and htm to text/html. A line with a type but no suffix adds nothing,
					// and an empty line is skipped.
					if(tk.HasMoreTokens()) {
						string type = tk.NextToken();
						while(tk.HasMoreTokens()) {
							string suffix = tk.NextToken();
							mimeTypes[suffix] = type;
						}
					}
				}
			}finally{
				reader.Close();
			}
		}
		/// <summary>
		/// Unknown suffixes give null, and lookups are case-sensitive, so table keys must match the
		/// lowercase extension that callers pass.
		/// </summary>
		public string this[string key]{
			get {
				return (string)mimeTypes[key];
			}
		}
	}


	/// <summary>
	/// URI パーサ．
	/// した仕事
	/// path のパース
	/// get method の引数のパースおよび，日本語変換
	/// 使われるクラス
	/// HttpdClient
	/// </summary>
	class URIParsers {
		/// <summary>
		/// Splits on '/' and drops empty segments, so leading, trailing and doubled slashes vanish:
		/// "/attach//ml/3/" gives [attach, ml, 3], and "/" gives an empty list.
		/// </summary>
		static public ArrayList ExtractPath(string path) {
			ArrayList list = new ArrayList();
			StringBuilder sb = new StringBuilder();
			foreach(char c in path) {
				if(c == '/') {
					if(sb.Length > 0) {
						list.Add(sb.ToString());
						sb = new StringBuilder();
					}
				}else{
					sb.Append(c);
				}
			}
			if(sb.Length > 0) {
				list.Add(sb.ToString());
			}
			return list;
		}


		/// <summary>
		/// Reads up to two hex digits after the '%' at p and does not check that s[p] is '%'. A
		/// non-hex character adds nothing, and digits past the string end are not read: "%4a" gives
		/// 0x4A, "%4" at the end gives 0x04, "%zz" gives 0.
		/// </summary>
		static private char parse2digitHex(string s,int p) {
			char c = '\0';
			for(int i = 0;i < 2 && p+i+1 < s.Length;i++) {
				char dig = s[p+i+1];
				if('0' <= dig && dig <= '9') {
					c = (char) (c*16 + (dig-'0'));
				}else if('a' <= dig && dig <= 'f') {
					c = (char) (c*16 + (dig-'a'+10));
				}else if('A' <= dig && dig <= 'F') {
					c = (char) (c*16 + (dig-'A'+10));
				}
			}
			return c;
		}

		/// <summary>
		/// Turns %xx into one byte and '+' into a space; the result is used only for encoding
		/// detection. The first pass counts one byte per plain character and per %xx, so the array
		/// is sized exactly.
		/// </summary>
		static private sbyte[] URIDecodeToByteArray(string sourceURI) {
			//%xx はひとつのバイトとして数える．
			int nBytes = 0;
			for(int j = 0;j < sourceURI.Length;j++) {
				if(sourceURI[j] == '%') {
					j += 2;
				}
				nBytes++;
			}
			sbyte[] decodedBytes = new sbyte[nBytes];
			for(int j = 0,k = 0;j < sourceURI.Length;j++,k++) {
				if(sourceURI[j] == '%') {
					decodedBytes[k] = (sbyte) parse2digitHex(sourceURI,j);
					j += 2;
				}else if(sourceURI[j] == '+') {
					decodedBytes[k] = (sbyte) ' ';
				}else{
					decodedBytes[k] = (sbyte) sourceURI[j];
				}
			}
			return decodedBytes;
		}
		
		/// <summary>
		/// Guesses the encoding from the decoded bytes of the whole parameter string; the returned
		/// name is later handed to CodeConvert.SByteToString.
		/// </summary>
		static private string detectEncoding(string parameterString) {
			sbyte[] sbarray = URIDecodeToByteArray(parameterString);
			return JISAutoDetect.checkArray(sbarray,0,sbarray.Length);
		}

		//get method によるパラメータのデコード
		static public void ParseGetMethodParameter(string parameterString,System.Collections.Hashtable paramOfGetMethod) {
			// One encoding is detected for the whole string and applied to every value. Keys are
			// stored as they appear, without percent-decoding.
			string startCode = detectEncoding(parameterString);
			// Walks key=value pairs separated by '&': "a=1&b=%41" stores a→"1" and b→"A". A pair
			// with no '=' ends parsing. A key whose '=' is the last character is not stored, while
			// "a=&b=2" stores a→"". A repeated key keeps its last value.
			for(int i = 0;i < parameterString.Length;) {
				int eqPos = parameterString.IndexOf('=',i);
				if(eqPos == -1) {
					//おかしなパラメータはおかしなのでここで終了 2002.05.01
					break;
				}
				string key = parameterString.Substring(i,eqPos-i);
				if(eqPos+1 >= parameterString.Length) {
					//おかしなパラメータはおかしなのでここで終了 2002.05.01
					break;
				}
				int ampPos = parameterString.IndexOf('&',eqPos+1);
				string encodedValue;
				if(ampPos == -1) {
					encodedValue = parameterString.Substring(eqPos+1);
				}else{
					encodedValue = parameterString.Substring(eqPos+1,ampPos-(eqPos+1));
				}
				// Sized to the encoded length, which is never less than the decoded byte count
				// because %xx shrinks to one byte; k ends as the number of bytes used.
				sbyte[] buf = new sbyte[encodedValue.Length];
				{
					int j,k;
					for(j = 0,k = 0;j < encodedValue.Length;k++) {
						if(encodedValue[j] == '%') {
							char c = parse2digitHex(encodedValue,j);
							buf[k] = (sbyte) c;
							j += 2;
						}else if(encodedValue[j] == '+') {
							buf[k] = (sbyte) ' ';
						}else{
							buf[k] = (sbyte) encodedValue[j];
						}
						j++;
					}
					StringBuilder sb = new StringBuilder("");
					try{
						// ISO-8859-1 maps each byte to one char and back, so ReadLine can split
						// lines before the real encoding is applied. Each line is then decoded
						// with startCode, and lines are joined again with CRLF.
						MemoryStream mem = new MemoryStream(SupportClass.ToByteArray(buf),0,k);
						StreamReader reader = new StreamReader(mem,MyEncoding.GetEncoding("ISO-8859-1"));
						while(true) {
							//文字列に対する処理はエンコーディングに依存しない．
							//バイトの領域としては，ISO-8859-1 にしてかまわない．
							string codedString = reader.ReadLine();
							if(codedString == null) {
								break;
							}
							sbyte[] bytearray = CodeConvert.StringToSByte8859_1(codedString);
							string decoded = CodeConvert.SByteToString(bytearray,startCode);
							if(sb.Length > 0) {
								sb.Append("\r\n");
							}
							sb.Append(decoded);
						}
					}catch(IOException e) {
						sb.Append(e);
					}
					string value = CodeConvert.hankakuKanaFix(sb.ToString());
					paramOfGetMethod[key] = value;
				}
				if(ampPos == -1) {
					break;
				}else{
					i = ampPos+1;
				}
			}
		}
	}


	/// <summary>
	/// ResponseDocument を作るため必要なパーサ．
	/// 低レベルマシンに移植する場合，再作成の必要性がある．
	/// 現状では手を付けていない ASI 読み取り．
	/// </summary>
	public class HttpRequest{
		/// <summary>
		/// Holds null until Parse runs, and stays null when the stream ended at once;
		/// HttpRequestLine turns null into "".
		/// </summary>
		public string httpRequestLine;
		/// <summary>
		/// Set when the request line is missing or has fewer than two tokens, or when the method is
		/// not HEAD, GET or POST; authenticateResult then holds a BadRequestResult.
		/// </summary>
		public bool IsParseError = false;
		public string HttpRequestLine {
			get{
				if(httpRequestLine == null) {
					return "";
				}
				return httpRequestLine;
			}
		}
		public string RequestURI {
			get{
				return requestURI;
			}
		}
		/// <summary>
		/// Only the path changes; parameters already in ParamTable stay.
		/// </summary>
		public void ReplaceRequestURI(string uri) {
			requestURI = uri;
		}
		/// <summary>
		/// The first token becomes Method and the second the URI; later tokens are not read. "GET
		/// /a.html?x=1 HTTP/1.0" gives Method GET, URI /a.html, and x→1 in ParamTable.
		/// </summary>
		private void parseHttpRequestLine(string httpRequestLine) {
			SupportClass.Tokenizer tk = new SupportClass.Tokenizer(httpRequestLine);
			if(!tk.HasMoreTokens()) {
				IsParseError = true;
				return;
			}
			Method = tk.NextToken();
			if(!tk.HasMoreTokens()) {
				IsParseError = true;
				return;
			}
			requestURI = tk.NextToken();
			// Everything after the first '?' is parsed as parameters and cut off, so RequestURI
			// never holds a query string.
			int qpos = RequestURI.IndexOf('?');
			if(qpos != -1) {
				string parameterString = RequestURI.Substring(qpos+1);
				requestURI = RequestURI.Substring(0,qpos);
				URIParsers.ParseGetMethodParameter(parameterString,ParamTable);
			}
		}
		public string Method = "";
		public LTEngineAuthenticator.AuthenticateResult authenticateResult;
		public string Authorization = "";
		public string Host = "";
		public bool IsHeadOnly() {
			return (this.Method.ToUpper() == "HEAD");
		}
		/// <summary>
		/// Filled from the query and the form body. The attachment and admin log constructors set
		/// MLID here after parsing, so their value replaces any MLID the client sent.
		/// </summary>
		public Hashtable ParamTable = new Hashtable();
		//IsInvalidRequest はヘッダよりボディのほうが短い場合に立てられる．
		public bool IsInvalidRequest = false;
		public string InvalidRequestReport = "(正常です)";
		/// <summary>
		/// Builds a hex dump of a body shorter than Content-Length. Each row of 16 chars shows a
		/// 4-digit hex offset, the char codes as hex, then printable ASCII with '.' for the rest.
		/// With 20 chars received there are two rows, and the second is padded after 4 entries.
		/// </summary>
		private void rememberInvalidRequest(int contentLength,int done,char[] body){
			IsInvalidRequest = true;
			StringBuilder sb = new StringBuilder();
			sb.Append("content-length ヘッダでリクエストされた本体長さ:\r\n");
			sb.Append(contentLength);
			sb.Append("\r\n");
			sb.Append("受信された本体長さ:\r\n");
			sb.Append(done.ToString());
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("受信された本体ダンプ:\r\n");
			for(int i = 0;i < done;i += 16){
				sb.AppendFormat("{0:x4} ",i);
				for(int j = 0;j < 16;j++){
					if(i+j < done){
						sb.AppendFormat("{0:x2} ",(int)body[i+j]);
					}else{
						sb.Append("   ");
					}
				}
				for(int j = 0;j < 16;j++){
					if(i+j < done){
						if(' ' <= body[i+j] && body[i+j] <= '~'){
							sb.Append(body[i+j]);
						}else{
							sb.Append(".");
						}
					}else{
						sb.Append(" ");
					}
				}
				sb.Append("\r\n");
			}
			this.InvalidRequestReport = sb.ToString();
		}
		private string requestURI = "";
		/// <summary>
		/// Must run before RequestURI, Method or ParamTable are read. On a bad request line it
		/// returns early with IsParseError set and a BadRequestResult, without reading headers.
		/// </summary>
		public void Parse(NetworkStream networkStream,StreamReader reader) {
			httpRequestLine = reader.ReadLine();
			if(httpRequestLine == null) {
				this.IsParseError = true;
				this.authenticateResult = new LTEngineAuthenticator.BadRequestResult("リクエスト本体が見つかりません。");
				return;
			}
			this.parseHttpRequestLine(httpRequestLine);
			if(this.IsParseError) {
				this.IsParseError = true;
				this.authenticateResult = new LTEngineAuthenticator.BadRequestResult("リクエストを解釈できません。");
				return;
			}
		
			// Only HEAD, GET and POST pass, compared case-insensitively; Method keeps the case it
			// was sent in.
			switch(this.Method.ToUpper()){
			case "HEAD":
			case "GET":
			case "POST":
				break;
			default:
				this.IsParseError = true;
				this.authenticateResult = new LTEngineAuthenticator.BadRequestResult("リクエストを解釈できません。");
				return;
			}
			// Stays -1 unless a Content-Length header arrives; a body is read only when the value
			// is above zero, whatever the method.
			int contentLength = -1;
			while(true) {
				string line = reader.ReadLine();
				// If the stream ends before the blank line, the header loop stops and no body is
				// read.
				if(line == null) {
					break;
				}
				if(line.Equals("")) {
					if(contentLength > 0){
						//注：成功とは限らない
						//POSTメソッドの場合，Content-Lengthをみて，
						//ストリームから追加の読み込みを行う．
						char[] chunk = new char[Math.Min(contentLength,4096)];
						StringBuilder received = new StringBuilder();
						int total;
						for(total = 0;total < contentLength;){
							int done = reader.Read(chunk,0,Math.Min(chunk.Length,contentLength - total));
							if(done == 0){
								rememberInvalidRequest(contentLength,total,received.ToString().ToCharArray());
								break;
							}
							received.Append(chunk,0,done);
							total += done;
						}
						string postBody = received.ToString();
						Verbose.WriteLine("posted="+postBody);
						// The body is parsed like a query string into the same ParamTable, so body
						// values replace query values that have the same key.
						URIParsers.ParseGetMethodParameter(postBody,ParamTable);
					}
					break;
				}
				// Header names are matched by prefix, case-insensitively, and values are trimmed;
				// a repeated header keeps its last value, and other headers are skipped.
				if(line.ToLower().StartsWith("authorization:")) {
					Authorization = line.Substring("authorization:".Length).Trim();
				}else if(line.ToLower().StartsWith("host:")) {
					Host = line.Substring("host:".Length).Trim();
				}else if(line.ToLower().StartsWith("content-length:")) {
					// A value that is not a number makes int.Parse throw, and the exception leaves
					// Parse instead of setting IsParseError.
					contentLength = int.Parse(line.Substring("content-length:".Length).Trim());
					Verbose.WriteLine("contentLength="+contentLength);
				}
			}
		}
	}

	/// <summary>
	/// アクセスに対応するドキュメント
	/// 書き込みのために必要な情報も含む．
	/// </summary>
	public abstract class ResponseDocument {
		/// <summary>
		/// Content-Type value sent by WriteDocument; set by each subclass constructor.
		/// </summary>
		protected string typeString = "";
		protected HttpdEnvironment environment;
		protected ResponseDocument(){}
		/// <summary>
		/// MacroResponseDocument throws here. The base WriteDocument and the non-ASCII
		/// Content-Disposition branch must therefore never run for that type; it overrides
		/// WriteDocument and keeps every type inline.
		/// </summary>
		protected abstract string GetLocalPath();
		/// <summary>
		/// Routes by path segments: "/attach/ml/count/order/name" (segments after the fifth are
		/// ignored), "/serverlog/file", "/adminlog/mlid/file", or at most one segment served from
		/// DocumentRoot. Any other shape throws FileNotFoundException.
		/// </summary>
		static public ResponseDocument CreateResponseDocument(HttpdEnvironment environment,HttpRequest httpRequest) {
			// A ".." anywhere in the URI, even inside a name such as a..b, ends in
			// FileNotFoundException.
			if(httpRequest.RequestURI.IndexOf("..") != -1) {
				throw new FileNotFoundException(httpRequest.RequestURI);
			}
			ArrayList path = URIParsers.ExtractPath(httpRequest.RequestURI);
			if(path.Count > 4 && (string)path[0] == "attach") {
				string mlname = (string)path[1];
				int count,order;
				try{
					// A count or order that is not a number becomes FileNotFoundException, so a
					// malformed attachment URL is reported like a missing file.
					count = int.Parse((string)path[2]);
					order = int.Parse((string)path[3]);
				}catch(FormatException e) {
					throw new FileNotFoundException(httpRequest.RequestURI,e);
				}
				return new AttachResponseDocument(environment,httpRequest,mlname,count,order,(string)path[4]);
			}else if(path.Count == 2 && (string)path[0] == "serverlog") {
				string file = (string)path[1];
				return new ServerLogResponseDocument(environment,httpRequest,file);
			}else if(path.Count == 3 && (string)path[0] == "adminlog") {
				string mlid = (string)path[1];
				string file = (string)path[2];
				return new AdminLogResponseDocument(environment,httpRequest,mlid,file);
			}else if(path.Count <= 1) {
				string localPath;
				if(httpRequest.RequestURI == "/") {
					localPath = System.IO.Path.Combine(environment.DocumentRoot,"index.html");
				}else{
					string filePath;
					if(httpRequest.RequestURI.StartsWith("/")) {
						filePath = httpRequest.RequestURI.Substring(1);
					}else{
						filePath = httpRequest.RequestURI;
					}
					// A request for 1ml_logmsg.html is served from log.html.
					if(filePath == "1ml_logmsg.html") {
						filePath = "log.html";
					}
					// A rooted path would make Path.Combine drop the document root.
					if(System.IO.Path.IsPathRooted(filePath)) {
						throw new FileNotFoundException(httpRequest.RequestURI);
					}
					localPath = System.IO.Path.Combine(environment.DocumentRoot,filePath);
				}
				// The extension is lowercased and its dot removed, so "/Index.HTML" looks up
				// "html". A missing or empty type falls back to application/octet-stream.
				string ext = System.IO.Path.GetExtension(localPath).ToLower();
				if(ext.Length >= 1) {
					ext = ext.Substring(1);
				}
				string typeString = environment.MimeTypes[ext];
				if(typeString == null || typeString.Equals("")) {
					typeString = "application/octet-stream";
				}
				// text/html and text/xml are macro-expanded and always declared as UTF-8; every
				// other type is sent byte for byte.
				if(typeString.Equals("text/html") || typeString.Equals("text/xml")) {
					return new MacroResponseDocument(environment,httpRequest,localPath,typeString+"; charset=UTF-8");
				}else{
					return new BinaryResponseDocument(environment,httpRequest,localPath,typeString);
				}
			}else{
				throw new FileNotFoundException(httpRequest.RequestURI);
			}
		}
		/// <summary>
		/// In the base class every type is inline, so no Content-Disposition is sent;
		/// AttachResponseDocument narrows this.
		/// </summary>
		virtual protected bool isInlineType(string s){
			return true;
		}
		virtual protected string getAttachedFileName() {
			return "";
		}
		/// <summary>
		/// True only when every char is printable ASCII from '!' to '~' and is not a quote, so a
		/// space also fails; an empty name passes.
		/// </summary>
		private bool isAsciiFileName(string filename) {
			foreach(char c in filename) {
				if(c < '!' || c > '~') {
					return false;
				}
				if(c == '\"') {
					return false;
				}else if(c == '\'') {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Writes the 200 status line and headers, then a blank line. It flushes the writer so
		/// these bytes reach the stream and resets the counter so only body bytes are counted. A
		/// negative contentLength leaves out Content-Length. A non-inline type is named by the
		/// attachment name when that is plain ASCII, else by the local file's name.
		/// </summary>
		protected void writeOKHeader(ByteCountedOutputStream socketOutputStream,StreamWriter socketWriter,string typeString,long contentLength){
			socketWriter.WriteLine("HTTP/1.0 200 OK");
			socketWriter.WriteLine("Content-Type: "+typeString);
			if(!isInlineType(typeString)) {
				if(isAsciiFileName(getAttachedFileName())) {
					socketWriter.WriteLine("Content-Disposition: attachment; filename=\""+getAttachedFileName()+"\"");
				}else{
					socketWriter.WriteLine("Content-Disposition: attachment; filename=\""+System.IO.Path.GetFileName(GetLocalPath())+"\"");
				}
			}
			// The "r" format gives the RFC 1123 form that HTTP expects, after converting to UTC.
			socketWriter.WriteLine("Date: " + DateTime.Now.ToUniversalTime().ToString("r"));
			socketWriter.WriteLine(environment.ServerID);
			if(contentLength >= 0) {
				socketWriter.WriteLine("Content-Length: " + contentLength);
			}
			socketWriter.WriteLine("");
			socketWriter.Flush();
			socketOutputStream.resetCounter();
		}
		/// <summary>
		/// Content-Length comes from the file size read before the file is opened. The bytes are
		/// copied in 2048-byte blocks straight to the raw stream, past socketWriter, which
		/// writeOKHeader already flushed.
		/// </summary>
		virtual public void WriteDocument(StreamWriter socketWriter,ByteCountedOutputStream socketOutputStream,Hashtable paramTable) {
			if(!File.Exists(GetLocalPath())) {
				throw new FileNotFoundException(GetLocalPath());
			}
			writeOKHeader(socketOutputStream,socketWriter,typeString,new FileInfo(GetLocalPath()).Length);
			using(FileStream fs = new FileStream(GetLocalPath(), FileMode.Open, FileAccess.Read,FileShare.Read)) {
				byte[] b = new byte[2048];
				int readLength;
				do{
					readLength = fs.Read(b, 0, b.Length);
					if(readLength == 0){
						break;
					}
					socketOutputStream.Write(b,0,readLength);
				} while (readLength == b.Length);
			}
		}
		public abstract string GetAuthorizationCode();
	}
	public class MacroResponseDocument : ResponseDocument {
		private readonly LTMacroDoc doc;
		override protected string GetLocalPath() {
			throw new FileNotFoundException("(no local path)");
		}
		override public string GetAuthorizationCode() {
			return doc.AuthorizationCode;
		}
		/// <summary>
		/// Sends the header without Content-Length and expands the whole document into a
		/// StringWriter first. It writes the result only if expansion succeeds, so a failure gives
		/// a complete error page rather than a cut-off one. That page still goes out under the 200
		/// header already sent.
		/// </summary>
		override public void WriteDocument(StreamWriter socketWriter,ByteCountedOutputStream socketOutputStream,Hashtable paramTable) {
			this.writeOKHeader(socketOutputStream,socketWriter,typeString,-1);
			using(StringWriter sw = new StringWriter(new StringBuilder())){
				try{
					// XML mode is chosen when the content type contains "xml", which here means
					// text/xml.
					this.doc.DumpToTextWriter(sw,this.environment.MacroHandler,paramTable,"utf-8",typeString.Contains("xml"));
				}catch(Exception e){
					socketWriter.WriteLine("<?xml version='1.0' encoding='utf-8'?>");
					socketWriter.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
					socketWriter.WriteLine("<html xmlns=\"http://www.w3.org/1999/xhtml\" lang=\"ja-JP\" xml:lang=\"ja-JP\">");
					socketWriter.WriteLine("<head>");
					socketWriter.WriteLine("<title>エラーの報告</title>");
					socketWriter.WriteLine("</head>");
					socketWriter.WriteLine("<body>");
					socketWriter.WriteLine("<h1>エラーの報告</h1>");
					socketWriter.WriteLine("<p>予期しないエラーが発生しました。システムはリクエストを正常に終了することができませんでした。</p>");
					socketWriter.WriteLine("<p>エラーに関する例外情報は以下の通りです。</p>");
					socketWriter.WriteLine("<pre>");
					socketWriter.WriteLine(LTUtil.Html.PlaneToHtmlForPre(e.ToString()));
					socketWriter.WriteLine("</pre>");
					socketWriter.WriteLine("</body>");
					socketWriter.WriteLine("</html>");
					return;
				}
				socketWriter.Write(sw.ToString());
			}
		}
		public MacroResponseDocument(HttpdEnvironment environment,HttpRequest httpRequest,string localPath,string typeString) {
			this.environment = environment;
			this.typeString = typeString;
			this.doc = LTMacroDoc.GetDocument(localPath);
		}
	}
	public class BinaryResponseDocument : ResponseDocument {
		private string localPath;
		override protected string GetLocalPath() {
			return localPath;
		}
		override public string GetAuthorizationCode() {
			return "";
		}
		public BinaryResponseDocument(HttpdEnvironment environment,HttpRequest httpRequest,string localPath,string typeString) {
			this.environment = environment;
			this.localPath = localPath;
			this.typeString = typeString;
		}
	}
	public class AttachResponseDocument : ResponseDocument {
		private string localPath;
		private readonly string attachedFileNameForContentDisposition;
		/// <summary>
		/// Only plain text and a few image types stay inline; every other attachment type gets
		/// Content-Disposition: attachment.
		/// </summary>
		override protected bool isInlineType(string s) {
			switch(s.ToLower()) {
			case "text/plain":
			case "image/bmp":
			case "image/gif":
			case "image/jpeg":
			case "image/png":
			case "image/tiff":
				return true;
			default:
				return false;
			}
		}
		override protected string getAttachedFileName() {
			return this.attachedFileNameForContentDisposition;
		}
		override protected string GetLocalPath() {
			return localPath;
		}
		override public string GetAuthorizationCode() {
			return "SECLASS_USER_LOG";
		}
		/// <summary>
		/// Looks up the list by name and the attachment by count and order. The last URL segment
		/// must equal the URL-encoded stored name, so a stored "a b.txt" must appear as "a+b.txt".
		/// An unknown list or a mismatched name throws FileNotFoundException.
		/// </summary>
		public AttachResponseDocument(HttpdEnvironment environment,HttpRequest httpRequest,string mlname,int count,int order,string attachedFileName) {
			this.environment = environment;
			ML4OneML oneml = environment.Ml3body.GetOneML(mlname);
			if(oneml == null) {
				throw new FileNotFoundException(httpRequest.RequestURI);
			}
			this.attachedFileNameForContentDisposition = oneml.Log.GetAttachFileName(count,order);
			if(HttpUtility.UrlEncode(this.attachedFileNameForContentDisposition) != attachedFileName) {
				throw new FileNotFoundException(httpRequest.RequestURI);
			}
			localPath = oneml.Log.GetAttachedFileLocalPath(count,order);
			typeString = oneml.Log.GetTypeString(count,order);
			httpRequest.ParamTable["MLID"] = mlname;
		}
	}
	public class ServerLogResponseDocument : ResponseDocument {
		private string localPath;
		override protected string GetLocalPath() {
			return localPath;
		}
		override public string GetAuthorizationCode() {
			return "SECLASS_SUPERADMIN";
		}
		static string[] acceptNames = new string[]{
													  "other_accesslog",
													  "etcoutbox",
												  };
		/// <summary>
		/// Compares the name without its extension, ignoring case, so "Other_AccessLog.txt" and
		/// "etcoutbox.1" pass; the full token, extension included, is then joined to BaseDirectory.
		/// </summary>
		static public bool IsAcceptName(string fileNameToken) {
			foreach(string name in acceptNames) {
				if(Path.GetFileNameWithoutExtension(fileNameToken).ToLower() == name.ToLower()) {
					return true;
				}
			}
			return false;
		}
		public ServerLogResponseDocument(HttpdEnvironment environment,HttpRequest httpRequest,string fileNameToken) {
			this.environment = environment;
			this.typeString = "application/octet-stream";
			if(IsAcceptName(fileNameToken)) {
				this.localPath = System.IO.Path.Combine(environment.Ml3body.FileLayout.BaseDirectory,fileNameToken);
			}else{
				throw new FileNotFoundException(httpRequest.RequestURI);
			}
		}
	}
	public class AdminLogResponseDocument : ResponseDocument {
		private string localPath;
		override protected string GetLocalPath() {
			return localPath;
		}
		override public string GetAuthorizationCode() {
			return "SECLASS_ADMIN";
		}
		static string[] acceptNames = new string[]{
													  "etcoutbox",
													  "cmdinbox",
													  "inbox",
													  "accesslog",
												  };
		/// <summary>
		/// Accepts mlid.name with any extension, ignoring case: for mlid "ML1" the token
		/// "ml1.inbox.txt" passes because its name without extension is "ml1.inbox".
		/// </summary>
		static public bool IsAcceptName(string mlid,string fileNameToken) {
			mlid = mlid.ToLower();
			foreach(string name in acceptNames) {
				if(Path.GetFileNameWithoutExtension(fileNameToken).ToLower() == mlid+"."+name.ToLower()) {
					return true;
				}
			}
			//mode削除した残骸をチェック
			string f = Path.GetFileNameWithoutExtension(fileNameToken).ToLower();
			// Also accepts mlid.outbox or mlid.delmsg followed by exactly eight more characters
			// before the extension: "ml1.delmsg12345678.txt" passes.
			if(f.Length >= 8 && f.Substring(0,f.Length-8) == mlid+".outbox") {
				return true;
			}
			if(f.Length >= 8 && f.Substring(0,f.Length-8) == mlid+".delmsg") {
				return true;
			}
			return false;
		}
		public AdminLogResponseDocument(HttpdEnvironment environment,HttpRequest httpRequest,string mlid,string fileNameToken) {
			this.environment = environment;
			this.typeString = "application/octet-stream";
			if(IsAcceptName(mlid,fileNameToken)) {
				this.localPath = System.IO.Path.Combine(environment.Ml3body.FileLayout.BaseDirectory,fileNameToken);
			}else{
				throw new FileNotFoundException(httpRequest.RequestURI);
			}
			httpRequest.ParamTable["MLID"] = mlid;
		}
	}
}
