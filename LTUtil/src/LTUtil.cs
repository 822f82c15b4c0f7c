// LTUtil.cs
using System;
using System.IO;
using System.Net; 
using System.Net.Sockets;
using System.Text;
using System.Collections;

namespace LTUtil
{
	/// <summary>
	/// Base64 encoder and decoder that work on sbyte arrays, with byte[] overloads that convert
	/// through SupportClass; the decoder ignores whitespace and also accepts input without '='
	/// padding.
	/// </summary>
	public class Base64
	{
		public static byte[] Decode(String s)
		{
			// Decodes to sbyte and then reinterprets each value as a byte, so -1 becomes 255.
			return SupportClass.ToByteArray(decode(s));
		}

		/// <summary>
		/// Drops every character from U+0000 up to the space, so line breaks and tabs inside
		/// encoded text are ignored.
		/// </summary>
		static string stripWhiteSpaces(String src) {
			StringBuilder dest = new StringBuilder();
			
			foreach (char chr in src) {
				if (chr >= '\0' && chr <= ' ')
				{ continue; }
				dest.Append(chr);
			}
			return dest.ToString();
		}

		public static sbyte[] decode(String src)
		{
			String s = stripWhiteSpaces(src);

			// Output size is six bits for each remaining character, minus six for each trailing
			// '='; for example, "QUI=" gives 24 - 6 = 18 bits, which is 18/8 = 2 bytes.
			int bits = s.Length * 6;
			for (int i = s.Length - 1; i >= 0; i--) {
				if (s[i] != '=') { break; }
				bits -= 6;
			}
			
			sbyte[] dest = new sbyte[bits / 8];
			int destIndex = 0;

			// Each four-character group is packed into 24 bits of data, with the first character
			// in the highest six bits; positions past the end add zero bits without counting as
			// valid, so an unpadded tail decodes like a padded one.
			for (int i = 0; i < s.Length; i += 4)
			{
				int data = 0;
				int validBits = 0;

				for (int j = 0; j < 4; j++)
				{
					int subData = 0;
					if (i + j < s.Length)
					{
						char chr = s[i + j];
						// '=' adds zero bits and is not counted in validBits, so it only holds its
						// place in the group.
						if (chr == '=') { subData = 0; }
						else if (chr >= 'a' && chr <= 'z') { subData = chr - 'a' + 26; validBits += 6; }
						else if (chr >= 'A' && chr <= 'Z') { subData = chr - 'A'; validBits += 6; }
						else if (chr >= '0' && chr <= '9') { subData = chr - '0' + 26 + 26; validBits += 6;}
						else if (chr == '+') {subData = 62; validBits += 6; }
						else if (chr == '/') { subData = 63; validBits += 6; }
						else {
							// Any other character rejects the whole input; characters at or below
							// the space are reported by hex code only, since they cannot be shown.
							string errMsg;
							if (chr > ' ') {
								errMsg = String.Format("'{0}'[0x{1:x}]はBase64として解釈できない文字です。", chr, (int)chr);
							}
							else {
								errMsg = String.Format("[0x{0:x}]はBase64として解釈できない文字です。", (int)chr);
							}
							throw new FormatException(errMsg);
						}
					}
					data <<= 6;
					data += subData;
				}
				// The number of bytes written follows the group's valid bits: 12 bits give one
				// byte, 18 give two and 24 give three, while a group with a single valid character
				// writes nothing.
				if (validBits >= 8)
				{
					if (validBits < 16)
					{
						dest[destIndex] = (sbyte)(data >> 16);
						destIndex++;
					}
					else if (validBits < 24)
					{
						dest[destIndex] = (sbyte)(data >> 16);
						destIndex++;
						dest[destIndex] = (sbyte)((data >> 8) & 0xff);
						destIndex++;
					}
					else
					{
						dest[destIndex] = (sbyte)(data >> 16);
						destIndex++;
						dest[destIndex] = (sbyte)((data >> 8) & 0xff);
						destIndex++;
						dest[destIndex] = (sbyte)(data & 0xff);
						destIndex++;
					}
				}
			}
			return dest;
		}

		/// <summary>
		/// Encodes length bytes starting at offset, three at a time, into four characters each,
		/// padding the last group with '='.
		/// </summary>
		public static String Encode(sbyte[] s, int offset, int length)
		{
			StringBuilder dest = new StringBuilder();
			for (int i = offset; i < offset + length; i += 3)
			{
				int data = 0;
				int remainBits = 0;

				for (int j = 0; j < 3; j++)
				{
					char chr = (char)0;
					// Positions beyond the range or the array count as zero and add no bits;
					// masking with 0xff turns negative sbytes into 0..255.
					if (i + j < offset + length && i + j < s.Length)
					{
						chr = (char)(s[i + j] & 0xff);
						remainBits += 8;
					}
					data *= 0x100;
					data += chr;
				}
	
				// The shift starts at 18 so the first character takes bits 23..18 of the 24-bit
				// group; data is never negative here, so URShift acts as a plain right shift.
				int shift = 3/* bytes*/ * 8/* bits */ - 6;
				for (int j = 0; j < 4; j++)
				{
					int subData = SupportClass.URShift(data, shift) & 0x3f;
					char subChr = (char)0;
					// Characters are written while real bits remain; for example, one input byte
					// gives remainBits of 8, then 2, then -4, so two characters are followed by
					// "==".
					if (remainBits > 0)
					{
						if (subData < 26) { subChr = (char)(subData + 'A'); }
						else if (subData < 26 + 26) { subChr = (char)(subData + 'a' - 26); }
						else if (subData < 62) { subChr = (char)(subData + '0' - 26 -26); }
						else if (subData == 62) { subChr = '+'; }
						else if (subData == 63) { subChr = '/'; }
						remainBits -= 6;
					}
					else { subChr = '='; }
					dest.Append(subChr);
					shift -= 6;
				}
			}
			return dest.ToString();
		}

		public static String Encode(sbyte[] s)
		{
			return Encode(s, 0, s.Length);
		}

		public static String Encode(byte[] s, int offset, int length)
		{
			return Encode(SupportClass.ToSByteArray(s), offset, length);
		}

		public static String Encode(byte[] s)
		{
			return Encode(s, 0, s.Length);
		}
		
		/// <summary>
		/// Encodes s with the given encoding to standard Base64 and splits it into lines of at most
		/// limitLength characters, each ending in CRLF, the last line included; for example, 10
		/// characters with a limit of 4 give "abcd", "efgh", "ij". Empty input returns "" with no
		/// line break.
		/// </summary>
		public static string ToLimitedLengthBase64Text(string s, Encoding encoding, int limitLength) {
			byte[] bs = encoding.GetBytes(s);
			if (bs.Length == 0) { return ""; }
			string base64Text = Convert.ToBase64String(bs);

			StringBuilder buffer = new StringBuilder();
			for (int i = 0; i < base64Text.Length; i += limitLength) {
				buffer.Append(base64Text.Substring(i, Math.Min(limitLength, base64Text.Length - i)));
				buffer.Append("\r\n");
			}
			return buffer.ToString();
		}
	}
	public class Html
	{
		/// <summary>
		/// Spacer element that PlaneTextToHtmlParagraphs writes in place of each blank line.
		/// </summary>
		const string spaceBetweenParaDiv = "<div class='spaceBetweenPara'></div>";

		/// <summary>
		/// Escapes the five HTML-significant characters, writing the single quote as a numeric
		/// reference, so the result works both as element text and inside quoted attribute values.
		/// </summary>
		public static string PlaneToHtml(string s) {
			int i;
			StringBuilder dest = new StringBuilder("");

			for (i = 0; i < s.Length; i++) {
				switch (s[i]) {
					case '<':  dest.Append("&lt;");   break;
					case '>':  dest.Append("&gt;");   break;
					case '&':  dest.Append("&amp;");  break;
					case '"':  dest.Append("&quot;"); break;
					case '\'': dest.Append("&#x27;"); break;
					default:   dest.Append(s[i]);     break;
				}
			}
			return dest.ToString();
		}

		/// <summary>
		/// Expands tabs to spaces at eight-column stops; the column counter counts ASCII and
		/// U+FF61..U+FF9F as one column and every other character as two, and resets after CR or
		/// LF.
		/// </summary>
		static string planeToHtmlForPrePass1(string s) {
			int counter = 0;
			StringBuilder dest = new StringBuilder("");

			foreach (char chr in s) {
				if (chr == '\t') {
					// The do-while adds at least one space, so a tab that is already on a stop
					// moves a full eight columns; after "ab" (column 2) a tab adds six spaces,
					// while at column 8 it adds eight.
					do {
						dest.Append(' ');
						counter++;
					} while ((counter & 0x7) != 0);
				}
				else {
					dest.Append(chr);
					if ((chr >= 0 && chr <= 127)
						|| (chr >= 0xff61 && chr <= 0xff9f)) {
						counter++;
					}
					else {
						counter += 2; // とりあえず、全ての文字を２バイト文字と仮定する
					}
					if (chr == '\r' || chr == '\n') { counter = 0; }
				}
			}
			return dest.ToString();				
		}

		static string planeToHtmlForPrePass2(string s) {
			StringBuilder dest = new StringBuilder("");

			foreach (char chr in s) {
				switch (chr) {
				case '<':  dest.Append("&lt;");   break;
				case '>':  dest.Append("&gt;");   break;
				case '&':  dest.Append("&amp;");  break;
				case '"':  dest.Append("&quot;"); break;
				case '\'': dest.Append("&#x27;"); break;
				default:   dest.Append(chr);     break;
				}
			}
			return dest.ToString();
		}
		
		/// <summary>
		/// Tabs are expanded before escaping so that '&amp;', '&lt;' and the like count as one
		/// column rather than the length of their entity.
		/// </summary>
		public static string PlaneToHtmlForPre(string s) {
			return planeToHtmlForPrePass2(planeToHtmlForPrePass1(s));
		}
		
		/// <summary>
		/// Escapes only and leaves tabs as they are.
		/// </summary>
		public static string PlaneToHtmlForText(string s) {
			return planeToHtmlForPrePass2(s);
		}
		
		/// <summary>
		/// Each line becomes one paragraph, and each blank or whitespace-only line becomes the
		/// spacer div instead, so a run of blank lines gives a run of spacers; every output line
		/// ends in CRLF.
		/// </summary>
		public static string PlaneTextToHtmlParagraphs(string text) {
			StringBuilder listTeiTextbody = new StringBuilder();
			StringReader reader = new StringReader(text);
			for (;;) {
				string line = reader.ReadLine();
				if (line == null) { break; }
				if (line.Trim().Length == 0) {
					listTeiTextbody.Append(spaceBetweenParaDiv).Append("\r\n");
				}
				else {
					listTeiTextbody.Append("<p>").Append(PlaneToHtmlForText(line)).Append("</p>\r\n");
				}
			}
			return listTeiTextbody.ToString();
		}
	}

	public class TransferExtractorFactory	{
		/// <summary>
		/// Chooses a decoder by Content-Transfer-Encoding name after trimming and lower-casing it;
		/// 7bit, 8bit, binary and an empty name all pass the data through unchanged.
		/// </summary>
		public static TransferExtractor CreateExtractor(string transferEncodingName) {
			switch (transferEncodingName.Trim().ToLower()) {
		        case "7bit":              return new TransparentExtractor();
		        case "8bit":              return new TransparentExtractor();
		        case "binary":            return new TransparentExtractor();
		        case "quoted-printable":  return new QuotedPrintableExtractor();
		        case "base64":            return new Base64Extractor();
		        case "":                  return new TransparentExtractor();
			}
			// A name that only begins with quoted-printable, for example one with trailing text,
			// still gets the quoted-printable decoder; any other name throws.
			if (transferEncodingName.Trim().ToLower().StartsWith("quoted-printable")) { return new QuotedPrintableExtractor(); }
			throw new ListTeiPublicExceptions.NotSupportedContentTransferEncodingException
				(transferEncodingName + "はサポートされていません。Base64の利用を推奨します。");
		}
	}
	
	/// <summary>
	/// Decoders for one transfer encoding: one overload returns the raw bytes, and the other
	/// decodes those bytes to text with the given character encoding.
	/// </summary>
	public abstract class TransferExtractor {
		public abstract String Extract(String src, Encoding encoding);
		public abstract byte[] Extract(String src);
	}
	
	public class Base64Extractor : TransferExtractor
	{
		public override String Extract(String src, Encoding encoding) {
			byte[] s = Base64.Decode(src);

			char[] chars = encoding.GetChars(s);
			return new string(chars);
		}
		public override byte[] Extract(String src) {
			return Base64.Decode(src);
		}
	}
	
	public class QuotedPrintableExtractor : TransferExtractor
	{
		public override String Extract(String src, Encoding encoding) {
			byte[] s = QuotedPrintable.Decode(src);

			char[] chars = encoding.GetChars(s);
			return new string(chars);
		}
		public override byte[] Extract(String src) {
			return QuotedPrintable.Decode(src);
		}
	}
	
	public class TransparentExtractor : TransferExtractor
	{
		public override String Extract(String src, Encoding encoding) {
			// ISO-8859-1 maps each char from U+0000 to U+00FF to the byte of the same value, so
			// this recovers the raw bytes that src holds one per char and then decodes them with
			// encoding.
			return encoding.GetString(MyEncoding.GetEncoding("ISO-8859-1").GetBytes(src));
		}
		public override byte[] Extract(String src) {
            return MyEncoding.GetEncoding("ISO-8859-1").GetBytes(src);
		}
	}
	
	/// <summary>
	/// One SMTP session over TCP: the private constructor connects and greets, sendMail runs one
	/// transaction, and Dispose sends QUIT and closes the socket; the static SendMail ties these
	/// together.
	/// </summary>
	public class Smtp : IDisposable
	{
		readonly TcpClient socket;
		readonly StreamWriter writer;
		readonly StreamReader reader;
		bool flagConnected;
		/// <summary>
		/// Local host name, sent in EHLO or HELO and recorded with each rejected recipient;
		/// connectionTo is the server name.
		/// </summary>
		readonly string connectionFrom;
		readonly string connectionTo;

		/// <summary>
		/// Records a rejected recipient as "address (reason [FROM:local][TO:server])", locking the
		/// list because it may be shared between senders.
		/// </summary>
		void appendNoSuchUsersList(ArrayList noSuchUsers, string rcptTo, string msg) {
			lock(noSuchUsers) {
				StringBuilder sb = new StringBuilder();
				sb.Append(rcptTo);
				sb.Append(" (");
				sb.Append(msg);
				sb.Append(" [FROM:"); sb.Append(connectionFrom);
				sb.Append("][TO:"); sb.Append(connectionTo); sb.Append("])");
				noSuchUsers.Add(sb.ToString());
			}
		}

		/// <summary>
		/// Skips continuation lines such as "250-..." and any line shorter than four characters,
		/// and returns the final line of the reply; end of stream returns "", which then fails the
		/// caller's reply-code check.
		/// </summary>
		string readMultiLineReply(StreamReader reader) {
			string reply;
			do {
				reply = reader.ReadLine();
				if (reply == null) { return string.Empty; }
			}
			while (reply.Length < 4 || reply[3] == '-');
			return reply;
		}

		/// <summary>
		/// Needs a greeted connection; a rejected sender throws, while rejected recipients are
		/// collected in noSuchUsers and do not stop the send.
		/// </summary>
		void sendMail(TransferSafeInetMail amail, string fromAddress, ArrayList toAddress, ArrayList noSuchUsers) {
			writer.Write("MAIL FROM: ");
			writer.Write(RFC2822.MailAddressOnly(fromAddress));
			writer.Write("\r\n");
			writer.Flush();

			string reply = readMultiLineReply(reader);
			if (!reply.StartsWith("250")) {
				throw new ListTeiPublicExceptions.CommunicateException("SMTP: FROM failed:" + reply);
			}
			Verbose.WriteLine("SMTP: MAIL FROM:{0}", reply);

			int realNumOfRcpt = 0;
			foreach(string aToAddress in toAddress) {
				// Addresses that fail validation are recorded and never sent to the server.
				if (! RFC2822.ValidateMailAddress(aToAddress)) {
					appendNoSuchUsersList(noSuchUsers, aToAddress, "電子メールアドレスに使用できない文字が含まれています");
					continue;
				}
				writer.Write("RCPT TO: ");
				writer.Write(RFC2822.MailAddressOnly(aToAddress));
				writer.Write("\r\n");
				writer.Flush();

				string rcptToReply = readMultiLineReply(reader);
				// 250 accepts the recipient; 550, 553, any other 5xx and any 4xx reply record the
				// recipient with the server's text and move on; any other reply, including "",
				// throws.
				if (rcptToReply.StartsWith("250")) {
					Verbose.WriteLine("SMTP: RCPT TO:{0}", rcptToReply);
					realNumOfRcpt++;
				}
				else if (rcptToReply.StartsWith("550")) {
					appendNoSuchUsersList(noSuchUsers, aToAddress, rcptToReply);
					Verbose.WriteLine("SMTP: RCPT TO: No such user:{0}", rcptToReply);
				}
				else if (rcptToReply.StartsWith("553")) {
					appendNoSuchUsersList(noSuchUsers, aToAddress, rcptToReply);
					Verbose.WriteLine("SMTP: RCPT TO: Invalid Address Syntax:{0}", rcptToReply);
				}
				else if (rcptToReply.StartsWith("5")) {
					appendNoSuchUsersList(noSuchUsers, aToAddress, rcptToReply);
					Verbose.WriteLine("SMTP: RCPT TO: Address Error:{0}", rcptToReply);
				}
				else if (rcptToReply.StartsWith("4")) {
					appendNoSuchUsersList(noSuchUsers, aToAddress, rcptToReply);
					Verbose.Write("SMTP: RCPT TO: Address Error:{0}", rcptToReply);
				}
				else {
					throw new ListTeiPublicExceptions.CommunicateException
						("SMTP: RCPT TO failed:" + rcptToReply);
				}
			}
			// When no recipient was accepted, RSET ends the transaction instead of DATA.
			if (realNumOfRcpt == 0) {
				writer.Write("RSET");
				writer.Write("\r\n");
				writer.Flush();

				string rset = readMultiLineReply(reader);
				if (! rset.StartsWith("250")) {
					throw new ListTeiPublicExceptions.CommunicateException("SMTP: RSET failed:" + rset);
				}
				Verbose.Write("SMTP: RSET:{0}", rset);
				return;
			}

			writer.Write("DATA");
			writer.Write("\r\n");
			writer.Flush();

			string okForData = readMultiLineReply(reader);
			if (! okForData.StartsWith("354")) {
				throw new ListTeiPublicExceptions.CommunicateException("SMTP: DATA failed:" + okForData);
			}
			Verbose.Write("SMTP: DATA:");
			Verbose.WriteLine(okForData);

			// amail.Write produces the message, then CRLF and ".\r\n" end the data so the dot
			// stands on a line of its own.
			amail.Write(writer, true);
			writer.Write("\r\n");
			writer.Write(".\r\n");
			writer.Flush();

			string dataDone = readMultiLineReply(reader);
			if (! dataDone.StartsWith("250")) {
				throw new ListTeiPublicExceptions.CommunicateException("SMTP: DATA DONE failed:" + dataDone);
			}
			Verbose.Write("SMTP: DATA DONE:");
			Verbose.WriteLine(dataDone);
		}

		/// <summary>
		/// Connects with send and receive timeouts of timeoutSecond * 1000 milliseconds, requires a
		/// 220 greeting, then tries EHLO and falls back to HELO when EHLO is not answered with 250.
		/// </summary>
		Smtp(String hostname, int port, int timeoutSecond) {
			connectionFrom = Dns.GetHostByName(Dns.GetHostName()).HostName;
			connectionTo = hostname;
			socket = new TcpClient(connectionTo, port);
			// A failed greeting closes the connection before the exception leaves.
			try {
				socket.SendTimeout = socket.ReceiveTimeout = timeoutSecond * 1000;
				writer = new StreamWriter(socket.GetStream(), CodeConvert.EncodingTransparent);
				reader = new StreamReader(socket.GetStream(), CodeConvert.EncodingTransparent);

				string msg = readMultiLineReply(reader);
				if (! msg.StartsWith("220")) {
					throw new ListTeiPublicExceptions.CommunicateException("SMTP: Connect-reply failed:" + msg);
				}
				Verbose.WriteLine("SMTP Connect:{0}", msg);
				// Set only after a valid greeting, so Dispose sends QUIT only to a server that has
				// greeted.
				flagConnected = true;

				writer.Write("EHLO ");
				writer.Write(connectionFrom);
				writer.Write("\r\n");
				writer.Flush();

				string ehloReply = readMultiLineReply(reader);
				if (! ehloReply.StartsWith("250")) {
					writer.Write("HELO ");
					writer.Write(connectionFrom);
					writer.Write("\r\n");
					writer.Flush();

					string heloReply = readMultiLineReply(reader);
					if (! heloReply.StartsWith("250")) {
						throw new ListTeiPublicExceptions.CommunicateException("SMTP: HELO failed:" + heloReply);
					}
					Verbose.WriteLine("SMTP Connect: {0}", heloReply);
				}
				else {
					Verbose.WriteLine("ESMTP Connect:{0}", ehloReply);
				}
			} catch {
				socket.Close();
				throw;
			}
		}
		/// <summary>
		/// QUIT accepts a reply whose first three characters are 221 or 250; finally closes the
		/// socket even when QUIT fails or throws.
		/// </summary>
		void System.IDisposable.Dispose() {
			try {
				if (flagConnected) {
					writer.Write("QUIT");
					writer.Write("\r\n");
					writer.Flush();

					string reply = readMultiLineReply(reader);
					if (String.Compare(reply, 0, "221", 0, 3) != 0
						&& String.Compare(reply, 0, "250", 0, 3) != 0) {
						throw new ListTeiPublicExceptions.CommunicateException("SMTP: QUIT Failed:" + reply);
					}
				}
			} finally {
				socket.Close();
			}
		}
		/// <summary>
		/// The using block runs Dispose, and with it QUIT and the socket close, whether the
		/// transaction succeeds or throws.
		/// </summary>
		public static void SendMail(String hostname, int port, int timeoutSecond,
			TransferSafeInetMail amail, string fromAddress, ArrayList toAddress, ArrayList noSuchUsers) {
			using (Smtp smtp = new Smtp(hostname, port, timeoutSecond))
			{ smtp.sendMail(amail, fromAddress, toAddress, noSuchUsers); }
		}
	}

	/// <summary>
	/// Reserves a uniquely named empty file in a directory for the life of the object and deletes
	/// it on Dispose.
	/// </summary>
	public class MyInputQueueTempFile : IDisposable {
		public readonly string FullPath;

		string createTempName(string paramDirectory, int count) {
			return Path.Combine(paramDirectory, "temp" + count.ToString() + ".$$$");
		}
		
		/// <summary>
		/// Tries temp0.$$$, temp1.$$$ and so on, creates the first missing one with CreateNew and
		/// closes it, so the name stays taken on disk.
		/// </summary>
		string allocate(string paramDirectory) {
			for (int count = 0;; count++) {
				string path = createTempName(paramDirectory, count);
				if (! File.Exists(path)) {
					Stream stream = (new LTSysDef.FileStreamWithWait(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)).BaseStream;
					stream.Close();
					return path;
				}
			}
		}
		
		public MyInputQueueTempFile(string paramDirectory) {
			// Locking on the shared Type object serializes allocation and deletion across all
			// instances in the process.
			lock(getMyType())
			{
				FullPath = this.allocate(paramDirectory);
			}			
		}
		
		private System.Type getMyType() {
			return System.Type.GetType("LTUtil.MyInputQueueTempFile");
		}
		
		/// <summary>
		/// Deletes only if the file still exists, so calling Dispose twice does no harm.
		/// </summary>
		public void Dispose() {
			lock(getMyType())
			{
				if(File.Exists(this.FullPath))
				{
					File.Delete(this.FullPath);
				}
			}
		}		
	}
}
