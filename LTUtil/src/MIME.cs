/*
 * Converts header text to and from RFC 2047 encoded words, and creates multipart boundary strings.
 * Decoding takes three passes: split the text into whitespace and non-whitespace runs while
 * decoding any encoded words, drop whitespace lying between two decoded runs, then join everything
 * with each whitespace run reduced to one space. Encoding mirrors this. Runs that are not plain
 * printable ASCII are merged with neighbouring such runs and written as base64 encoded words, and
 * the result is laid out in lines joined by CRLF and a leading space. The private token classes
 * tag each run so that later passes can tell the kinds apart.
 */
using System;
using System.Text;
using System.Collections;

namespace LTUtil
{
	/// <summary>
	/// MIME の概要の説明です。
	/// </summary>
	public class MIME
	{
		private class BaseString {
			public readonly string	s;
			public BaseString(string s) { this.s = s; }
		}
		private class WSPString : BaseString {
			public WSPString(string s) : base(s) { }
		}
		private class AsciiString : BaseString {
			public AsciiString(string s) : base(s) { }
		}
		private class NonAsciiString : BaseString {
			public NonAsciiString(string s) : base(s) { }
		}

		/// <summary>
		/// Reads digits until the first character that is not a letter or digit. For example, "1F"
		/// gives 1*16+15 = 31, and "2G;" stops at the semicolon.
		/// </summary>
		public static int	Hex2value(string hex) {
			int	n = 0;
			for (int i = 0 ; i < hex.Length ; i++) {
				int	digit = 0;
				char	c = hex[i];
				if ('0' <= c && c <= '9') {
					digit = c - '0';
				} else if ('a' <= c && c <= 'z') {
					digit = c - 'a' + 10;
				} else if ('A' <= c && c <= 'Z') {
					digit = c - 'A' + 10;
				} else {
					break;
				}
				n *= 16;
				n += digit;
			}
			return n;
		}

		/// <summary>
		/// True for control bytes 0x00 to 0x1F except tab.
		/// </summary>
		private static bool isSwitchChar(sbyte b) {
			// 表 3-4 ASCII 文字表
			// http://www.microsoft.com/japan/msdn/library/ja/jamscdn/html/msdn_appctoasii.htm
			return b != 0x09  &&  0x00 <= b  &&  b < 0x20;	// 0x09 == '\t' は、符号化語句としての抑制文字にしない
		}

		// FWS = ([*WSP CRLF] 1*WSP) /  obs-FWS
		//	obs-FWS = 1*WSP *(CRLF 1*WSP)
		// -> (ヘッダでの)折返しでの１つの改行
		private static string stripCRLFWhiteSpaces(string s) {
			StringBuilder	sb = new StringBuilder("");

			int		i = 0;
			while (true) {		// mainloop
			 	if (i >= s.Length) break;
				if (s[i] == '\r' || s[i] == '\n') {
					i++;
					if (i >= s.Length) break;
					if (s[i] == '\r' || s[i] == '\n') i++;
					while (true) {
						if (i >= s.Length || s[i] != '\t' && s[i] != ' ') break;
						i++;
					}
					if (i >= s.Length) break;
					// 改行と空白の場合はwhitespaceと同じであるので消す
				}
				sb.Append(s[i]);
				i++;
			}
			return sb.ToString();
		}
		// RFC 1522
		private static string decodeToken(string s) {
			int		bi = s.ToLower().IndexOf("?b?");
			int		qi = s.ToLower().IndexOf("?q?");
			int		ei;
			if (bi > 0) ei = bi; else ei = qi;
			string enc = s.Substring(2, ei - 2);
			if (!CodeConvert.IsValidEncodingName(enc)) return s;
			string code = s.Substring(ei + 3, s.Length - ei - 3 - 2);
			if (bi > 0) {
				byte[]	b;
				if (code.Length == 0) {
					b = new byte[0];
				} else {
					try {
						b = Convert.FromBase64String(code);
					}
					catch (FormatException) {
						return s;
					}
				}
				return MyEncoding.GetEncoding(enc).GetString(b);
			} else {
				byte[]	b = QuotedPrintable.Decode(code);
				return MyEncoding.GetEncoding(enc).GetString(b);
			}
		}
		/// <summary>
		/// Decodes every encoded word inside one non-whitespace run. If any word was decoded the
		/// whole run becomes a NonAsciiString, otherwise an AsciiString, which is what pass 2
		/// tests.
		/// </summary>
		private static void parseTokens(string s, ArrayList tokens) {
			StringBuilder	sb = new StringBuilder();

			bool	tokenFlag = false;
			int	i = 0;
			while (true) {
				if (i >= s.Length) break;
				if (i+1 < s.Length  &&  s[i] == '=' && s[i+1] == '?' ) {
					int	bi = s.ToLower().IndexOf("?b?", i+1);
					int	qi = s.ToLower().IndexOf("?q?", i+1);
					if (bi > 0 || qi > 0) {
						int	ei;
						// When both markers are found the later one is used, and when only one is
						// found, that one.
						ei = (bi < qi ) ? qi : bi;
						if (ei + 3 < s.Length) {
							int	e;
							e = s.IndexOf("?=", ei+3);
							if (e >= 0) {
								string	repl = s.Substring(i, e-i+2);
								try {
									string	r = decodeToken(repl);
									sb.Append(r);
									tokenFlag = true;
								}
								catch (NotSupportedException) {
									sb.Append(repl);
								}
								i = e+2;
								continue;
							}
						}
					}
				}
				sb.Append(s[i]);
				i++;
			}
			if (tokenFlag) {
				tokens.Add(new NonAsciiString(sb.ToString()));
			} else {
				tokens.Add(new AsciiString(sb.ToString()));
			}
		}
		/// <summary>
		/// Alternates between a whitespace run, stored as a WSPString, and a non-whitespace run
		/// handed to parseTokens. Token order therefore matches the input.
		/// </summary>
		private static ArrayList decodeMimePass1(string s) {
			ArrayList	al = new ArrayList();
			int	i = 0;
			int	head;
			head = 0;
			while (true) {		// mainloop
				if (i >= s.Length) break;

				while (true) {
					if (i >= s.Length  ||  !RFC2822.IsFWSChar(s[i])) {
						if (i - head >= 1) {
							string	str = s.Substring(head, i-head);
							al.Add(new WSPString(str));
						}
						head = i;
						break;
					}
					i++;
				}

				if (i >= s.Length) break;

				while (true) {
					if (i >= s.Length  ||  RFC2822.IsFWSChar(s[i])) {
						if (i - head >= 1) {
							string	str = s.Substring(head, i-head);
							parseTokens(str, al);
						}
						head = i;
						break;
					}
					i++;
				}

				if (i >= s.Length) break;
			}
			return al;
		}
		/// <summary>
		/// A whitespace token between two decoded runs is skipped, as RFC 2047 requires between
		/// adjacent encoded words. The final two tokens are copied by the tail loop.
		/// </summary>
		private static ArrayList decodeMimePass2(ArrayList src) {
			ArrayList	dest = new ArrayList();

			int	i = 0;
			while (true) {
				if (i >= src.Count-2) break;
				if (src[i] is NonAsciiString && src[i+1] is WSPString && src[i+2] is NonAsciiString) {
					dest.Add(src[i]);		// 符号化語句の間の空白は無視する
					i += 2;
				} else {
					dest.Add(src[i]);
					i++;
				}
			}
			while (true) {
				if (i >= src.Count) break;
				dest.Add(src[i]);
				i++;
			}
			return dest;
		}
		/// <summary>
		/// Each remaining whitespace token, folded or not, becomes a single space.
		/// </summary>
		private static string decodeMimePass3(ArrayList tokens) {
			StringBuilder	sb = new StringBuilder();
			foreach (BaseString b in tokens) {
				if (b is AsciiString) {
					sb.Append(b.s);
				} else if (b is NonAsciiString) {
					sb.Append(b.s);
				} else {
					sb.Append(' ');
				}
			}
			return sb.ToString();
		}

		// 2005-02-14
		private static string decodeBogusRawISO2022String(string s) {
			// A string holding ESC is taken as raw ISO-2022-JP: its characters are read as ASCII
			// bytes and decoded as that charset.
			if (s.IndexOf('\x1b') < 0) return s;
			byte[] b = System.Text.Encoding.ASCII.GetBytes(s);
			return CodeConvert.EncodingISO2022JP.GetString(b);
		}

		/// <summary>半角空白、改行を含んだ複数行のＭＩＭＥ文字列を、１行のタグ字句、与えられた文字列スペースが混入した多行文章に
		///  変換して返す</summary>
		/// <param name="s">変換する、半角空白、改行を含んだ複数行のＭＩＭＥ文字列</param>
		/// <returns>１行のタグ字句、与えられた文字列スペースが混入した多行文章</returns>
		public static string DecodeMimeHeader(string s) {
			string	s2 = decodeBogusRawISO2022String(s);
			ArrayList	al = decodeMimePass1(s2);
			ArrayList	al2 = decodeMimePass2(al);
			return decodeMimePass3(al2);
		}


		/// <summary>
		/// Printable ASCII from '!' to '~' or an RFC2822 NO-WS-CTL character. Any other character
		/// makes the token non-ASCII, so it is encoded.
		/// </summary>
		private static bool isUnstructuredChar(char ch) {
			// RFC2822 3.2.3 Folding White Space and Comments
			// RFC2822 3.2.4 Atom
			// RFC2822 3.2.5 Quoted Strings
			// RFC2822 ANNEX D : OBSOLETE SYNTAX (unstructured)
			return RFC2822.IsNO_WS_CTL(ch) || (ch >= '!' && ch <= '~');
		}
		private static bool isUnstructuredString(string s) {
			foreach (char ch in s) {
				if (!isUnstructuredChar(ch)) return false;
			}
			return true;
		}

		/// <summary>
		/// Splits like decodeMimePass1 but classifies each run instead of decoding it. With
		/// strictQuote, a '"' ends the current run and becomes its own AsciiString, while an
		/// escaped \" stays inside the run.
		/// </summary>
		private static ArrayList encodeMimePass1(string s, bool strictQuote) {
			ArrayList	al = new ArrayList();

			int	i = 0;
			int	head;
			head = 0;
			while (true) {		// mainloop
				if (i >= s.Length) break;

				while (true) {
					if (i >= s.Length  ||  !RFC2822.IsFWSChar(s[i])) {
						if (i - head >= 1) {
							string	str = s.Substring(head, i-head);
							al.Add(new WSPString(str));
						}
						head = i;
						break;
					}
					i++;
				}

				if (i >= s.Length) break;

				// tokenize non WSP chars
				while (true) {
					// skip an escaped double quotation mark
					if (strictQuote && i+1 < s.Length && s[i] == '\\' && s[i+1] == '"') {
						i += 2;
						continue;
					}
					// break tokens at a double quotation mark
					if (strictQuote && i < s.Length && s[i] == '"') {
						if (i - head >= 1) {
							string	str = s.Substring(head, i-head);
							if (isUnstructuredString(str)) {
								al.Add(new AsciiString(str));
							} else {
								al.Add(new NonAsciiString(str));
							}
						}
						al.Add(new AsciiString("\""));
						i++;
						head = i;
						break;
					}
					// 普通の分割
					if (i >= s.Length  ||  RFC2822.IsFWSChar(s[i])) {
						if (i - head >= 1) {
							string	str = s.Substring(head, i-head);
							if (isUnstructuredString(str)) {
								al.Add(new AsciiString(str));
							} else {
								al.Add(new NonAsciiString(str));
							}
						}
						head = i;
						break;
					}
					i++;
				}

				if (i >= s.Length) break;
			}
			return al;
		}
		/// <summary>
		/// Joins non-ASCII tokens separated only by whitespace into one token, keeping that
		/// whitespace, so they become one encoded text, and drops all other whitespace tokens.
		/// [N"日本", W" ", N"語", W" ", A"abc"] becomes [N"日本 語", A"abc"].
		/// </summary>
		private static ArrayList encodeMimePass2(ArrayList src, bool strictQuote) {
			ArrayList	dest;
			dest = new ArrayList();

			int		i;
			i = 0;
			while (true) {
				if (i >= src.Count-2) break;
				if (src[i] is NonAsciiString) {
					StringBuilder	sb = new StringBuilder();
					sb.Append(((BaseString)src[i]).s);
					i++;
					while (true) {		// 連続する NonAscii を連結する
						if (i >= src.Count-1) break;
						if (src[i] is WSPString && src[i+1] is NonAsciiString) {
						    for (int j=i ; j<i+2 ; j++) {	// i, i+1を結合する
						    	sb.Append(((BaseString)src[j]).s);
						    }
							i += 2;
							continue;
						}
						break;
					}
					dest.Add(new NonAsciiString(sb.ToString()));
					continue;
				}
				if (src[i] is WSPString) {
					i++;
					continue;
				}
				dest.Add(src[i]);
				i++;
			}
			while (true) {
				if (i >= src.Count) break;
				if (!(src[i] is WSPString)) {
					dest.Add(src[i]);
				}
				i++;
			}
			return dest;
		}
		/// <summary>
		/// Plain tokens are joined with single spaces and move to a new line when the line would
		/// pass lineLength. Non-ASCII text grows one character at a time while the prefix, its byte
		/// count and "?=" still fit within firstLength, and is then flushed as an encoded word.
		/// With lineLength 67 and BodyName "utf-8", the prefix "=?utf-8?B?" is 10 characters, so
		/// firstLength is 67-10-2 = 55.
		/// </summary>
		private static string encodeMimePass3(ArrayList tokens, int lineLength, Encoding encoding, bool strictQuote) {
			string	prefix = "=?" + encoding.BodyName + "?B?";

			int	firstLength = lineLength - prefix.Length - "?=".Length;
			if (firstLength < 12) {
				firstLength = 12;
			}

			StringBuilder	first = new StringBuilder();
			StringBuilder	sb = new StringBuilder();

			foreach (BaseString b in tokens) {
				if (b is AsciiString) {
					// ラインに入らないときは改行する
					if (first.Length > 0) {
						if (first.Length + 1 + b.s.Length <= lineLength) {
							first.Append(' ');
							first.Append(b.s);
						} else {
							if (sb.Length > 0) sb.Append("\r\n");
							sb.Append(first);
							first = new StringBuilder();
							first.Append(' ');
							first.Append(b.s);
						}
					} else {
						first.Append(b.s);
						// 行に１文字も入らないときは、欲張って、次にはみだして行に入れてしまう。
					}
				} else {
					int	s = 0;
					int	i = 0;
					bool	isNewLine = false;
					while (true) {
						int	next = i + 1;
						if (next >= b.s.Length) {
							if (next - s > 0) {
								if (first.Length > 0) first.Append(" ");
								byte[]	x = encoding.GetBytes(b.s.Substring(s));
								first.Append(prefix);
								first.Append(Base64.Encode(x));
								first.Append("?=");
							}
							break;
						}
						// A continuation line starts with a space, so joining lines with CRLF
						// produces valid header folding.
						if (isNewLine) {
							isNewLine = false;
							if (sb.Length > 0) sb.Append("\r\n");
							sb.Append(first);
							first=new StringBuilder();
							first.Append(' ');
						}
						string	ss = b.s.Substring(s, next - s);
						int	len = prefix.Length + encoding.GetByteCount(ss) + "?=".Length;
						// A char that fits on no line goes on a fresh one anyway.
						if (first.Length + 1 + len > firstLength && (i > s || first.Length > 1)) {
							if (i - s >= 1) {
								string	before = b.s.Substring(s, i-s);
								byte[]	x = encoding.GetBytes(before);
								if (first.Length > 0) first.Append(" ");
								first.Append(prefix);
								first.Append(Base64.Encode(x));
								first.Append("?=");
							}
							s = i;
							isNewLine = true;
						} else {
							i = next;
						}
					}
				}
			}
			if (first.Length > 0) {
				if (sb.Length > 0) sb.Append("\r\n");
				sb.Append(first);
			}
			return sb.ToString();
		}

		public static string EncodeMimeHeader(string s, int lineLength, Encoding encoding, bool strictQuote) {
			ArrayList	tokens;
			ArrayList	converted;
			tokens = encodeMimePass1(s, strictQuote);
			converted = encodeMimePass2(tokens, strictQuote);
			return encodeMimePass3(converted, lineLength, encoding, strictQuote);
		}
		public static string EncodeMimeHeader(string s, int lineLength, Encoding encoding) {
			return EncodeMimeHeader(s, lineLength, encoding, false);
		}

		private static Random	random = new Random();
		/// <summary>
		/// Draws 70 characters, the RFC 2046 maximum boundary length, from 62 letters and digits
		/// using one shared Random.
		/// </summary>
		public static string CreateUniqueBoundaryString() {
			string	c = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
			char[]	r = new char[70];
			int	i;
			for (i = 0 ; i < r.Length ; i++) {
				r[i] = c[random.Next()%c.Length];
			}
			return new string(r);
		}
	}
}
