/*
 * Models a mail message as a tree of parts (text, binary and multipart), each with its own
 * MailHeaders, and turns any part into a TransferSafeInetMailPart whose body is a string ready to
 * write. Text is re-encoded in its declared charset, or a fitting one, and sent as 7bit when the
 * bytes allow, otherwise as base64 in 72-character lines. Binary parts become base64, except
 * message parts. A multipart part renders its children the same way and picks a random boundary
 * that matches no line of that output. Import style is a second mode that keeps text bodies as
 * their original strings, and Parse splits raw text back into headers and body.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace LTUtil
{
	/// <summary>
	/// Subclasses decide how the body is rendered. ToImportStyleMailPart falls back to the
	/// transfer-safe form unless a subclass overrides it, as the text and multipart parts do.
	/// </summary>
	public abstract class InetMailPart {
		public MailHeaders	Headers = new MailHeaders();
		public abstract TransferSafeInetMailPart ToTransferSafeInetMailPart();
		public virtual TransferSafeInetMailPart ToImportStyleMailPart() {
			return this.ToTransferSafeInetMailPart();
		}
		public bool IsAttachment {
			get {
				// A missing Content-Disposition header reaches ContentDisposition.Parse as an
				// empty string, because the MailHeaders indexer returns "" for absent fields.
				ContentDisposition	cd = ContentDisposition.Parse(Headers["Content-Disposition"]);
				return cd.Type == "attachment";
			}
		}
		public string AttachedFilename {
			get {
				ContentDisposition	cd = ContentDisposition.Parse(Headers["Content-Disposition"]);
				return (string) cd.Parameters["filename"];
			}
		}
	}

	/// <summary>
	/// Holds a string body, which may be null. The multipart part derives from it, so there its
	/// Body is the text placed ahead of the sub-parts.
	/// </summary>
	public class InetMailPartSomeKindOfText: InetMailPart, ICloneable {
		private string	body;
		public string	Body {
			get { return body; }
			set { body = value; }
		}
		#region ICloneable メンバ
		public object Clone() {
			// The copy is built as an InetMailPartText, whatever the runtime type of this part,
			// and gets its own header table.
			InetMailPartText	newObj = new InetMailPartText();
			newObj.Body = (string)this.Body.Clone();
			newObj.Headers = (MailHeaders) this.Headers.Clone();
			return newObj;
		}
		#endregion

		/// <summary>
		/// Dot-stuffing: a line starting with "." gains one more dot, so ".x" is written as "..x"
		/// and no body line can look like the lone "." that ends SMTP data. Each line is
		/// re-terminated with the writer's newline.
		/// </summary>
		protected void dumpBodyWithMakingTransparent(TextWriter writer) {
			StringReader	sr = new StringReader(Body);
			while (true) {
				string	line = sr.ReadLine();
				if (line == null) break;
				if (line.StartsWith(".")) {
					writer.Write(".");		// RFC821 4.5.2. TRANSPARENCY
				}
				writer.WriteLine(line);
			}
		}

		private TransferSafeInetMailPart toTransferSafeInetMailPart(bool importStyle) {
			// A part that is already transfer-safe is returned itself rather than copied, so
			// changes to the result also change this part.
			if (this is TransferSafeInetMailPart) return (TransferSafeInetMailPart)this;

			TransferSafeInetMailPart	d = new TransferSafeInetMailPart();
			d.Headers = (MailHeaders)this.Headers.Clone();

			// A null body gives an empty 7bit part.
			if (Body == null) {
				d.Body = "";
				d.Headers.Replace("Content-Transfer-Encoding", "7bit");
				return d;
			}
				
			string	enc = Headers.GetEncodingName();
			string	b = this.Body;

			Encoding	te;
			// If the declared charset cannot hold every character of the body, the smallest
			// charset CodeConvert finds is used instead, and the copied Content-Type is rewritten
			// with it. This part's own headers stay unchanged.
			if (CodeConvert.IsValidEncodingName(enc)) {
				// 一応検査
				if (!CodeConvert.IsEnoughEncoding(enc, b)) {
					enc = CodeConvert.GetMinimumRightEncoding(b);
					ContentType	ct = d.Headers.GetContentType();
					ct.Charset = enc;
					d.Headers["Content-Type"] = ct.ToString();
				}
				te = MyEncoding.GetEncoding(enc);
			} else {
				// For an unknown charset, an error line is put ahead of the text, and the whole
				// Content-Type is replaced with text/plain in UTF-8.
				b = "Fatal Error: Unsupported Encoding Error: " + enc + "\r\n" +
					"\r\n" + this.Body;
				d.Headers.Replace("Content-Type", "text/plain; charset=\"" + "UTF-8" + "\"");
				te = System.Text.Encoding.UTF8;
			}
			byte[]	ba = te.GetBytes(b);

			// Import style keeps the original string even if it holds non-ASCII characters, and
			// leaves Content-Transfer-Encoding as it was copied. Otherwise the bytes must pass
			// is7bit and are turned back into a string through ASCII.
			if (importStyle || CodeConvert.is7bit(ba)) {
				if (importStyle) {
					d.Body = b;
				} else {
					d.Body = new string(System.Text.Encoding.ASCII.GetChars(ba));
					d.Headers.Replace("Content-Transfer-Encoding", "7bit");
				}
				// Ends the body with CRLF so that the boundary line buildPass writes after it
				// starts on its own line.
				if (!d.Body.EndsWith("\r\n")) d.Body += "\r\n";
			} else {
				// The Base64.Encode output is cut into lines of up to 72 characters, each ending
				// in CRLF. For example, a 136-character result becomes lines of 72 and 64.
				System.Text.StringBuilder	sb = new StringBuilder();
				string	content = Base64.Encode(ba);
				StringReader	sr = new StringReader(content);
				while (true) {
					char[]	c = new char[72];
					int	i = sr.Read(c, 0, c.Length);
					if (i == 0) break;
					sb.Append(new string(c, 0, i));
					sb.Append("\r\n");
				}
				d.Body = sb.ToString();
				d.Headers.Replace("Content-Transfer-Encoding", "base64");
			}
			return d;
		}

		public override TransferSafeInetMailPart	ToTransferSafeInetMailPart() {
			return this.toTransferSafeInetMailPart(false);
		}
		public override TransferSafeInetMailPart	ToImportStyleMailPart() {
			return this.toTransferSafeInetMailPart(true);
		}
	}
	public class InetMailPartText: InetMailPartSomeKindOfText {
	}
	/// <summary>
	/// Its body is already in wire form. Write emits the header block, an empty line and the body,
	/// with dot-stuffing applied only when transparent is true.
	/// </summary>
	public class TransferSafeInetMailPart: InetMailPartText {
		public void Write(TextWriter writer, bool transparent) {
			Headers.Dump(writer);
			writer.WriteLine();
			if (transparent) {
				this.dumpBodyWithMakingTransparent(writer);
			} else {
				writer.Write(Body);
			}
		}	
		/// <summary>
		/// Splits raw message text at the first empty line. Header lines and their continuations go
		/// into Headers as pre-formatted values, and the remaining lines become Body.
		/// </summary>
		public static TransferSafeInetMailPart Parse(string src)
		{
			TransferSafeInetMailPart	part = new TransferSafeInetMailPart();
			part.Headers = new MailHeaders();
			part.Body = "";

			StringReader	sr = new StringReader(src);

			StringBuilder	sbLF = new StringBuilder();
			while (true) {
				string	line = sr.ReadLine();	// 行末ラインフィードが除去される
				if (line == null) break;
				// In the header section, lines longer than five characters that begin with "from "
				// in any case are skipped, such as an mbox envelope line.
				if (line.Length > "from ".Length) {
					if (line.Substring(0, "from ".Length).ToLower().Equals("from ")) {
						continue;
					}
				}
				if (line.CompareTo("") == 0) break;
				// A line starting with a space or tab continues the previous header. It is joined
				// with CRLF so the value stays folded, and AddByLine stores it formatted so Dump
				// writes it back unchanged.
				if (line[0] == ' '  ||  line[0] == '\t') {
					sbLF.Append("\r\n"+line);
				} else {
					if (sbLF.ToString().CompareTo("") != 0) {
						part.Headers.AddByLine(sbLF.ToString());
					}
					sbLF = new StringBuilder(line);
				}
			}
			// Flushes the last header, which no following line has closed.
			if (sbLF.ToString().CompareTo("") != 0) {
				part.Headers.AddByLine(sbLF.ToString());
			}
			StringBuilder	sb = new StringBuilder();
			// Body lines are rejoined with CRLF, so LF-only endings become CRLF and a final line
			// without a newline gains one.
			while (true) {
				string	line = sr.ReadLine();
				if (line == null) break;
				sb.Append(line+"\r\n");
			}
			part.Body = sb.ToString();

			return part;
		}
	}
	public class InetMailPartBinary: InetMailPart, ICloneable {
		private byte[]	body;
		public byte[]	Body {
			get { return body; }
			set { body = value; }
		}
		#region ICloneable メンバ
		public object Clone() {
			InetMailPartBinary	newObj = new InetMailPartBinary();
			newObj.Body = (byte[])this.Body.Clone();
			newObj.Headers = (MailHeaders) this.Headers.Clone();
			return newObj;
		}
		#endregion

		public override TransferSafeInetMailPart ToTransferSafeInetMailPart() {
			// A message part is mapped byte for byte to characters through ISO-8859-1 and labelled
			// 7bit, instead of being base64 encoded.
			if (this.Headers.GetContentType().Type.ToLower() == "message") {
				// message パートは、ISO-8859-1 で文字列にして 7bit として返す
				TransferSafeInetMailPart	m = new TransferSafeInetMailPart();
				m.Headers = (MailHeaders)Headers.Clone();
				m.Body = MyEncoding.GetEncoding("ISO-8859-1").GetString(Body);
				m.Headers.Replace("Content-Transfer-Encoding", "7bit");
				return m;
			}

			TransferSafeInetMailPart	d = new TransferSafeInetMailPart();
			d.Headers = (MailHeaders)this.Headers.Clone();

			StringBuilder	sb = new StringBuilder();
			string	content = Base64.Encode(Body);
			StringReader	sr = new StringReader(content);
			while (true) {
				char[]	c = new char[72];
				int	i = sr.Read(c, 0, c.Length);
				if (i == 0) break;
				sb.Append(new string(c, 0, i));
				sb.Append("\r\n");
			}
			d.Body = sb.ToString();
			d.Headers.Replace("Content-Transfer-Encoding", "base64");
			return d;
		}
	}
	/// <summary>
	/// Clone calls Clone through ICloneable on each entry, so every part in Parts must implement it
	/// or the cast throws InvalidCastException.
	/// </summary>
	public class MultiPartBody: ICloneable {
		public ArrayList	Parts = new ArrayList();
		#region ICloneable メンバ
		public object Clone() {
			MultiPartBody	newObj = new MultiPartBody();
			newObj.Parts = new ArrayList();
			foreach (InetMailPart imp in this.Parts) {
				newObj.Parts.Add(((ICloneable)imp).Clone());
			}
			return newObj;
		}
		#endregion
	}
	public class InetMailPartMultiPart: InetMailPartSomeKindOfText, ICloneable {
		public MultiPartBody	Multi = new MultiPartBody();

		/// <summary>
		/// Returns an InetMail, not an InetMailPartMultiPart. Its header table and part list are
		/// copied, and the Body string is shared.
		/// </summary>
		public object Clone() {
			InetMail inetMail = new InetMail();
			inetMail.Body = Body;
			inetMail.Headers = (MailHeaders)Headers.Clone();
			inetMail.Multi = (MultiPartBody)Multi.Clone();
			return inetMail;
		}

		/// <summary>
		/// Searches depth first, so a nested multipart is searched before any later sibling. Binary
		/// parts are passed over, and null means no text part exists anywhere below.
		/// </summary>
		private string getFirstTextBody() {
			foreach (InetMailPart imp in Multi.Parts) {
				if (imp is InetMailPartMultiPart) {
					string	c = ((InetMailPartMultiPart)imp).getFirstTextBody();
					if (c == null) continue;
					return c;
				} else if (imp is InetMailPartText) {
					return ((InetMailPartText)imp).Body;
				}
			}
			return null;
		}
		private bool setFirstTextBody(string s) {
			foreach (InetMailPart imp in Multi.Parts) {
				if (imp is InetMailPartMultiPart) {
					bool	r = ((InetMailPartMultiPart)imp).setFirstTextBody(s);
					if (!r) continue;
					return true;
				} else if (imp is InetMailPartText) {
					((InetMailPartText)imp).Body = s;
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Reads or writes the first text part found by the searches below. When none exists it
		/// uses this part's own Body, which reads as "" when null.
		/// </summary>
		public string FirstTextBody {
			get {
				if (Multi.Parts.Count  > 0) {
					string	firstTextBody = this.getFirstTextBody();
					if (firstTextBody == null) {
						if (Body == null) return "";
						return Body;
					} else {
						return firstTextBody;
					}
				} else {
					if (Body == null) return "";
					return Body;
				}
			}
			set {
				if (Multi.Parts.Count  > 0) {
					bool	r = this.setFirstTextBody(value);
					if (!r) Body = value;
				} else {
					Body = value;
				}
			}
		}


		/// <summary>
		/// Writes each part after a separator line, then the closing separator followed by "--".
		/// Parts are always written without dot-stuffing. With an empty separator, the output
		/// serves only as text for the boundary collision check.
		/// </summary>
		private string buildPass(ArrayList parts, string uniqueBoundarySeparator, bool importStyle) {
			StringBuilder	sb = new StringBuilder();
			StringWriter	w = new StringWriter(sb);
			foreach (InetMailPart part in parts) {
				w.WriteLine(uniqueBoundarySeparator);
				if (importStyle) {
					TransferSafeInetMailPart	safePart = part.ToImportStyleMailPart();
					safePart.Write(w, false);
				} else {
					TransferSafeInetMailPart	safePart = part.ToTransferSafeInetMailPart();
					safePart.Write(w, false);
				}
			}
			w.Write(uniqueBoundarySeparator);
			w.WriteLine("--");
			w.Close();
			return sb.ToString();
		}

		private TransferSafeInetMail toTransferSafeInetMail(bool importStyle) {
			if (this is TransferSafeInetMail) return (TransferSafeInetMail)this;

			TransferSafeInetMail	d = new TransferSafeInetMail();
			if (Multi.Parts.Count > 0) {
				d.Headers = (MailHeaders)Headers.Clone();
				// コピーして
				ArrayList	parts = (ArrayList)Multi.Parts.Clone();

				// もし、Body プロパティがあれば、parts に加える
				if (Body != null) {
					InetMailPartText bodyPart = new InetMailPartText();
					// このパートのヘッダーの Content-Type を使う
					bodyPart.Headers.Replace("Content-Type", this.Headers["Content-Type"]);
					// Body 部分置き換え
					bodyPart.Body = Body;
					parts.Insert(0, bodyPart);
				}

				// ひとまずバウンダリ文字列なしでビルド
				string	s = buildPass(parts, "", importStyle);
				// 本文にないバウンダリ文字列を探す
				string	uniqueBoundaryString;
				string	uniqueBoundarySeparator;
				// Draws a new random 70-character boundary until no rendered line equals "--" plus
				// the candidate.
				while (true) {
					// ランダムに生成した文字列
					uniqueBoundaryString = MIME.CreateUniqueBoundaryString();
					// 文字列を先頭に "--" を付けたものをバウンダリ文字列とする
					uniqueBoundarySeparator = "--" + uniqueBoundaryString;
					StringReader	sr = new StringReader(s);
					bool	found = false;
					while (true) {
						string	l = sr.ReadLine();
						if (l == null) break;
						found |= (l == uniqueBoundarySeparator);
					}
					if (!found) break;
				}
				string	ct, cst;
				ct = d.Headers.GetContentType().Type;
				cst = d.Headers.GetContentType().SubType;
				// A Content-Type that is not multipart becomes multipart/mixed, while an existing
				// multipart subtype is kept. Any other parameters are dropped when the header is
				// rebuilt with only the boundary.
				if (ct.ToLower() != "multipart") {
					ct = "multipart";
					cst = "mixed";
				}
				d.Headers.Replace("Content-Type", ct + "/" + cst + ";\r\n\tboundary=" + uniqueBoundaryString);
				d.Headers.Remove("Content-Transfer-Encoding");
				// Second render with the chosen boundary, so every part goes through its
				// conversion twice.
				d.Body = buildPass(parts, uniqueBoundarySeparator, importStyle);
			} else {
				// Body のみのパートであった場合、マルチパートメールにしない
				// このパートが保持しているヘッダーをそのまま使う
				InetMailPartText	a = new InetMailPartText();
				a.Headers = (MailHeaders)this.Headers.Clone();
				a.Body = this.Body;
				TransferSafeInetMailPart	imp;
				if (importStyle) {
					imp = a.ToImportStyleMailPart();
				} else {
					imp = a.ToTransferSafeInetMailPart();
				}
				d.Headers = imp.Headers;
				d.Body = imp.Body;
			}
			return d;
		}
		#region 公開メソッド
		public TransferSafeInetMail ToTransferSafeInetMail() {
			return toTransferSafeInetMail(false);
		}
		public string ToImportStyleString() {
			TransferSafeInetMail	tsim = this.toTransferSafeInetMail(true);
			return tsim.ToString();
		}
		#endregion
		/// <summary>
		/// Converts the whole multipart into a mail and then copies its headers and body into a
		/// part, so it can be nested inside an outer multipart.
		/// </summary>
		public override TransferSafeInetMailPart	ToTransferSafeInetMailPart() {
			TransferSafeInetMail	tsim = this.ToTransferSafeInetMail();
			TransferSafeInetMailPart	tsimp = new TransferSafeInetMailPart();
			tsimp.Headers = tsim.Headers;
			tsimp.Body = tsim.Body;
			return tsimp;
		}
		// A nested multipart keeps its sub-parts in import style too.
		public override TransferSafeInetMailPart	ToImportStyleMailPart() {
			TransferSafeInetMail	tsim = this.toTransferSafeInetMail(true);
			TransferSafeInetMailPart	tsimp = new TransferSafeInetMailPart();
			tsimp.Headers = tsim.Headers;
			tsimp.Body = tsim.Body;
			return tsimp;
		}
	}
}
