/*
 * Reads, converts and renders internet mail in two forms. TransferSafeInetMail keeps the headers
 * and the body as raw text, read from a stream by parse (optionally stopping at a lone dot and
 * removing leading dots) or from a whole string by ParseMailFromString, and written back by Write.
 * ToInetMail turns it into an InetMail, splitting a multipart body at boundary lines and decoding
 * each part with a TransferExtractor picked from Content-Transfer-Encoding and, for text, the
 * charset. InetMail can move its single Body into the first of Multi.Parts and build a "> "-quoted
 * digest.
 */
using System;
using System.Text;
using System.IO;

namespace LTUtil
{
	/// <summary>
	/// InetMail の概要の説明です。
	/// </summary>
	public class InetMail : InetMailPartMultiPart
	{
	#region Miscellanies
		/// <summary>
		/// このクラスのボディは単一のテキストです。
		/// ただし、ボディのテキストからもヘッダ中のContent-Typeを強制的に正当化します。
		/// つまり、us-asciiべき場合はascii判定します。
		/// 一つのパートにヘッダを付与し直して返却します。
		/// </summary>
		public void ConfirmMultiPartMail(){
			// A null Body returns at once, so calling again adds no extra part; otherwise the body
			// moves into a new text part carrying this mail's Content-Type, placed first in
			// Multi.Parts.
			if (Body==null){
				// is already multi part mail
				return;
			}
			InetMailPartText corrected = new InetMailPartText();
			corrected.Headers.Replace("Content-Type", Headers["Content-Type"]);
			corrected.Body=Body;
			Multi.Parts.Insert(0,corrected);
			Body=null;
		}
		/// <summary>
		/// DigestMessageExtractor 用の文字列を返します。dispositionのmail側が ">" で囲います。
		/// </summary>
		/// <returns></returns>
		public string ToDigestString(){
			StringBuilder bldrHeaders = new StringBuilder();
			StringWriter wrtrHeaders = new StringWriter(bldrHeaders);
			Headers.Dump(wrtrHeaders);
			wrtrHeaders.WriteLine();
			// Body text is added only for an InetMail that is not a TransferSafeInetMail; for that
			// type only the headers and the blank line get quoted.
			if (!(this is TransferSafeInetMail)){
				wrtrHeaders.Write(FirstTextBody);
				wrtrHeaders.WriteLine(); // infrustructure で情報損失
			}
			wrtrHeaders.Close();
			StringBuilder bldrResult = new StringBuilder();
			StringWriter wrtrResult = new StringWriter(bldrResult);
			StringReader rdrHeaders = new StringReader(bldrHeaders.ToString());
			while (true){
				string line = rdrHeaders.ReadLine();
				if (line==null)break;
				wrtrResult.Write("> ");
				wrtrResult.WriteLine(line);
			}
			wrtrResult.Close();
			return bldrResult.ToString();
		}
	#endregion
	}

	public class TransferSafeInetMail : InetMail{
	#region constructor
		/// <summary>
		/// これはSMTP の出力時に使用されます。
		/// </summary>
		public void Write(TextWriter writer,bool transparent){
			Headers.Dump(writer);
			writer.WriteLine();
			if (transparent)
				dumpBodyWithMakingTransparent(writer);
			else
				writer.Write(Body);
		}
		/// <summary>
		/// ストリームから TransferSafeInetMailをパースして返します。
		/// </summary>
		static private TransferSafeInetMail parse(Stream stream,bool bRemoveTransparent,bool headerOnly){
			TransferSafeInetMail result = new TransferSafeInetMail();
			StreamReader reader = new StreamReader(stream,MyEncoding.GetEncoding("ISO-8859-1"));
			// A header line starting with a space or tab is a folded continuation appended after
			// CRLF; any other line first flushes the buffered header to AddByLine, and every exit
			// path flushes too so the last header is kept.
			StringBuilder sbdyLineBuffer = new StringBuilder();
			while (true){
				string line = reader.ReadLine();
				// End of stream before the blank line returns a mail with headers only and Body
				// unset.
				if (line==null){
					if (sbdyLineBuffer.ToString().Length>0){
						result.Headers.AddByLine(sbdyLineBuffer.ToString());
					}
					return result;
				}
				if (line.ToLower().StartsWith("from ")){
					// skip "from"
					continue;
				}
				// With bRemoveTransparent, a lone dot ends the mail even while headers are still
				// being read.
				if (bRemoveTransparent && line=="."){
					// 送信元が通信の完了を示しています。
					if (sbdyLineBuffer.ToString().Length>0){
						result.Headers.AddByLine(sbdyLineBuffer.ToString());
					}
					return result;
				}
				if (line.CompareTo("")==0){
					if(sbdyLineBuffer.ToString().Length>0){
						result.Headers.AddByLine(sbdyLineBuffer.ToString());
					}
					break;
				} else {
					if (line[0]==' ' || line[0]=='\t') {
						sbdyLineBuffer.Append("\r\n");
						sbdyLineBuffer.Append(line);
					} else {
						if(sbdyLineBuffer.ToString().Length>0){
							result.Headers.AddByLine(sbdyLineBuffer.ToString());
						}
						sbdyLineBuffer = new StringBuilder(line);
					}
				}
			}
			// With headerOnly the body is never read, so Body stays unset.
			if (headerOnly)
				return result;
			StringBuilder sbdySBSBody = new StringBuilder();
			while(true){
				string line = reader.ReadLine();
				if (line==null)
					break;
				if (bRemoveTransparent){
					if (line=="."){
						// 送信元が通信の完了を示しています。
						break;
					}
					// Leading-dot removal turns ..x into .x; a line that is just a dot has already
					// ended the loop.
					if (line.Length>1 && line[0]=='.'){
						// データの先頭ドットは消す。
						line = line.Substring(1);
					}
				}
				// ReadLine strips line endings, so every stored body line ends in CRLF, whatever
				// the source used.
				sbdySBSBody.Append(line);
				sbdySBSBody.Append("\r\n");
			}
			result.Body = sbdySBSBody.ToString();
			return result;
		}
		static public TransferSafeInetMail Parse(Stream stream,bool bRemoveTransparent){
			return parse(stream,bRemoveTransparent,false);
		}
		static public TransferSafeInetMail ParseHeaderOnly(Stream stream,bool bRemoveTransparent){
			return parse(stream,bRemoveTransparent,true);
		}
		#endregion
		#region non-header

		/// <summary>
		/// False for any ESC (27) or any char of 128 or above; an empty string counts as US-ASCII.
		/// </summary>
		private bool isValidUSAsciiData(string target){
			foreach(char c in target){
				if (c == 27) return false;
				if (c >= 128) return false;
			}
			return true;
		}

		/// <summary>
		/// InetMailインスタンスを返します。
		/// </summary>
		public InetMail ToInetMail(){
			InetMail result = new InetMail();
			result.Headers = (MailHeaders)(this.Headers.Clone());
			if (Headers.GetContentType().Type.ToLower()=="multipart") {
				// Parts are split on lines equal to "--" plus the boundary parameter, and the same
				// line with a trailing "--" closes the last part; for boundary XYZ these are --XYZ
				// and --XYZ--.
				string strBoundary = "--" + Headers.GetContentType().Parameters["boundary"];
				string strBoundaryEnd = strBoundary + "--";
				StringReader bodyReader = new StringReader(Body);
				while (true){
					string line = bodyReader.ReadLine();
					// Without an opening boundary line the result keeps the cloned headers and
					// gets no parts.
					if (line==null){
						// これはヒヤリ・ハット。間違ったMultipartをさがすべきだとおもう。
						return result;
					}
					if (line == strBoundary)
						break;
				}
				StringBuilder sbdyPartSource = new StringBuilder();
				while(true){
					string line = bodyReader.ReadLine();
					// Reaching the end with no closing boundary stops the loop, and lines gathered
					// since the last boundary do not become a part.
					if (line==null)
						// これはヒヤリ・ハット。強制切断とみる。
						break;
					if (line == strBoundary || line==strBoundaryEnd){
						// パート終了。現パートで処理。
						TransferSafeInetMailPart part = TransferSafeInetMailPart.Parse(sbdyPartSource.ToString());

						// A part with neither type nor subtype is handled as
						// application/octet-stream from here on, which also sends it down the
						// binary branch below.
						if (part.Headers.GetContentType().Type.Length==0 && part.Headers.GetContentType().SubType.Length==0)
							part.Headers["Content-Type"] = "application/octet-stream";

						TransferExtractor extractor = TransferExtractorFactory.CreateExtractor(part.Headers["Content-Transfer-Encoding"]);

						if (part.Headers.GetContentType().Type.ToLower()=="text" && part.Headers.GetContentType().SubType.ToLower()=="plain") {
							// A charset name CodeConvert rejects throws NotSupportedException,
							// ending the whole conversion, not just this part.
							if (part.Headers.GetContentType().HasCharset()){
								// 文字セットがみつかった。
								if (!CodeConvert.IsValidEncodingName(part.Headers.GetEncodingName()))
									throw new System.NotSupportedException(part.Headers.GetEncodingName());
								Encoding contentEncoding = MyEncoding.GetEncoding(part.Headers.GetEncodingName());
								// それを使っててきとうにstringにする。
								InetMailPartText etxt = new InetMailPartText();
								etxt.Headers = part.Headers;
								etxt.Body = extractor.Extract(part.Body,contentEncoding);
								result.Multi.Parts.Add(etxt);
							} else {
								// 文字セットが見つからない
								string bodyStringTentativeUS = extractor.Extract(part.Body,CodeConvert.EncodingTransparent);
								// いろいろ考えて判定する。
								if (this.isValidUSAsciiData(bodyStringTentativeUS)){
									// US-ASCIIだな。
									InetMailPartText etxt = new InetMailPartText();
									etxt.Headers = part.Headers;
									// Reached after the text decoded with
									// CodeConvert.EncodingTransparent passed isValidUSAsciiData,
									// so the part is relabelled with an explicit us-ascii charset.
									etxt.Headers["Content-Type"] = "text/plain; charset=us-ascii";
									etxt.Body = bodyStringTentativeUS;
									result.Multi.Parts.Add(etxt);
								} else {
									// US-ASCIIでもない。
									InetMailPartBinary ebin = new InetMailPartBinary();
									// Text failing the ASCII test is extracted again as bytes and
									// kept as a binary part, its Content-Type forced to
									// application/octet-stream.
									ebin.Headers = part.Headers;
									ebin.Headers["Content-Type"] = "application/octet-stream";
									ebin.Body = extractor.Extract(part.Body);// transfer extractor で返したらbyte配列
									result.Multi.Parts.Add(ebin);
								}
							}
						} else {
							if (part.Headers.GetContentType().Type.ToLower()=="multipart"){
								// A nested multipart is reparsed from its full source, headers
								// included, and converted recursively, so it is added as a whole
								// InetMail.
								TransferSafeInetMail recursiveResult = ParseMailFromString(sbdyPartSource.ToString());
								result.Multi.Parts.Add(recursiveResult.ToInetMail());
							} else {
								InetMailPartBinary ebin= new InetMailPartBinary();
								ebin.Headers = part.Headers;
								ebin.Body = extractor.Extract(part.Body);// transfer extractor で返したらbyte配列
								result.Multi.Parts.Add(ebin);
							}
						}
						if (line==strBoundaryEnd)
							break;
						sbdyPartSource = new StringBuilder();
					} else {
						sbdyPartSource.Append(line);
						sbdyPartSource.Append("\r\n");
					}
				}
			} else {
				// A single-part body is decoded with the transfer encoding and the charset named
				// in the headers, a null Body being treated as empty text.
				TransferExtractor extractor = TransferExtractorFactory.CreateExtractor(result.Headers["Content-Transfer-Encoding"]);
				string encodingName = Headers.GetEncodingName();
				if (!CodeConvert.IsValidEncodingName(encodingName))
					throw new System.NotSupportedException(encodingName);
				result.Body = extractor.Extract(this.Body==null?"":this.Body,MyEncoding.GetEncoding(encodingName));
			}
			return result;
		}

		public override string ToString(){
			StringBuilder messageBuilder = new StringBuilder();
			StringWriter messageWriter = new StringWriter(messageBuilder);
			Write(messageWriter,false);
			messageWriter.Close();
			return messageBuilder.ToString();
		}

		/// <summary>
		/// 完全なインターネットメールソースから TransferSafeInetMailインスタンスを得ます。
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		static public TransferSafeInetMail ParseMailFromString(string src){
			TransferSafeInetMail result = new TransferSafeInetMail();
			result.Headers = new MailHeaders();
			result.Body = "";

			StringReader reader = new StringReader(src);
			StringBuilder sbdyLineBuffer = new StringBuilder();
			string line;
			while (true){
				line = reader.ReadLine();
				if (line == null)break;
				// Unlike parse, only lines longer than five characters whose first five lowercase
				// to "from " are skipped, and a lone dot has no special meaning here.
				if (line.Length>5 && line.Substring(0,5).ToLower().Equals("from ")){
					// skip "from"
					continue;
				}
				if (line.CompareTo("")==0){
					break;
				} else {
					if (line[0]==' ' || line[0]=='\t'){
						sbdyLineBuffer.Append("\r\n"+line);
					} else {
						if (sbdyLineBuffer.ToString().CompareTo("")!=0){
							result.Headers.AddByLine(sbdyLineBuffer.ToString());
						}
						sbdyLineBuffer = new StringBuilder(line);
					}
				}
			}
			// Flushes the last header, which the loop leaves buffered when it stops at the blank
			// line or the end of the text.
			if (sbdyLineBuffer.ToString().CompareTo("")!=0){
				result.Headers.AddByLine(sbdyLineBuffer.ToString());
			}

			StringBuilder sbdySBSBody = new StringBuilder();
			while(true){
				line = reader.ReadLine();
				if (line==null)
					break;
				sbdySBSBody.Append(line+"\r\n");
			}
			result.Body = sbdySBSBody.ToString();

			return result;
		}
		#endregion
	}
}
