/*
 * Static helpers for RFC 2822 mail headers: character-class tests, line folding, date formatting
 * and parsing, comment stripping, extracting and checking an address, and quoting a phrase.
 * getDateFromMailDate chains StripHeaderComments and NormalizeWhiteSpaces, splits off a trailing
 * zone token that TimeZone resolves, then tries a fixed pattern list in order. The members share
 * only constant tables.
 */
using System;
using System.Text;
using SimpleCharTestLib;

namespace LTUtil
{
	public class RFC2822
	{

        private const int lineLimit = 72; //folding する桁数

        private const string myRFC1123JSTPattern = "ddd, d MMM yyyy HH':'mm':'ss '+0900'";

        /// <summary>
        /// Fold splits on these, so runs of blanks and line breaks collapse to single spaces
        /// between words.
        /// </summary>
        private static char[] separators = { '\r', '\n', '\t', ' ' };

        public static bool IsWSP(char ch)
        {
            return ch == ' ' || ch == '\t';
        }

        public static bool IsFWSChar(char ch)
        {
            return IsWSP(ch) || ch == '\r' || ch == '\n';
        }

        /// <summary>
        /// Matches control codes other than NUL, tab, LF and CR; isSafeQtextChar lets these through
        /// without escaping.
        /// </summary>
        public static bool IsNO_WS_CTL(char ch)
        {
            if (ch >= 1 && ch <= 8)
                return true;
            if (ch == 11)
                return true;
            if (ch == 12)
                return true;
            if (ch >= 14 && ch <= 31)
                return true;
            if (ch == 127)
                return true;

            return false;
        }

        /// <summary>
        /// RFC2822形式にフォールディングする。
        /// </summary>
        /// <param name="line">フォールディングをかける行</param>
        /// <param name="fieldName">フィールド名（１行目に書かれる）</param>
        /// <remarks>
        /// fieldNameが list- で始っている場合は
        /// フォールディングを行わない。
        /// </remarks>
        public static string Fold(string line, string fieldName)
        {
            if (fieldName.ToLower().StartsWith("list-"))
                return line;

            string[] words = line.Split(separators);
            StringBuilder sb = new StringBuilder();
            StringBuilder sbLine = new StringBuilder();

            // column counts the field name toward the first line's width; continuation lines start
            // after eight spaces, hence column 8 after each break.
            int column = fieldName.Length;

            foreach (string word in words)
            {
                if (word.Length == 0)
                    continue;
                // A line's first word is always placed, even if it alone exceeds 72 columns.
                // Example: with a 7-character field name, a 60-character line so far and a
                // 10-character word, 7+60+1+10 = 78 > 72, so the line is flushed and the word
                // starts a new one.
                if (sbLine.Length == 0)
                    sbLine.Append(word);
                else if (column + sbLine.Length + " ".Length + word.Length > lineLimit)
                {
                    if (sb.Length > 0)
                        sb.Append("\r\n        ");
                    sb.Append(sbLine.ToString());
                    sbLine = new StringBuilder();
                    column = 8;
                    sbLine.Append(word);
                }
                else
                {
                    sbLine.Append(" ");
                    sbLine.Append(word);
                }
            }
            // The field name itself is not part of the result, and input with no words gives an
            // empty string.
            if (sbLine.Length > 0)
            {
                if (sb.Length > 0)
                    sb.Append("\r\n        ");
                sb.Append(sbLine.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// 日付時刻から、RFC2822形式の日付を生成する。
        /// RFC1123形式にJST (+0900)指定を付加する。
        /// </summary>
        public static string createMailDateFromDate(System.DateTime d)
        {
            // The +0900 is a literal in the pattern, so d is written as given with no zone
            // conversion; the caller must pass a time already in that zone.
            return d.ToString(myRFC1123JSTPattern, new System.Globalization.CultureInfo(1033)); // 英語固定
        }
        /// <summary>
        /// RFC2822形式の日付から、日付時刻に変換する。
        /// </summary>
        /// <param name="s">RFC2822形式の日付</param>
        public static DateTime getDateFromMailDate(String s)
        {
            // A blank string maps to DateTime.MinValue instead of throwing.
            if (s.Trim().Length == 0)
                return DateTime.MinValue;

            s = StripHeaderComments(s);
            s = NormalizeWhiteSpaces(s);

            TimeZone _zone = TimeZone.getDefaultTimeZone();
            string datepart = s;
            // The last space may set off a zone token. A final token shaped like hh:mm:ss (8 chars
            // ending in two digits) or hh:mm (5 chars, colon third) belongs to the time, so the
            // default offset 0 stays. Anything else, such as +0900 whose third char is 9, goes to
            // TimeZone and is cut off.
            int tzsep = s.LastIndexOf(" ");
            if (tzsep >= 0)
            {
                string tzstr = s.Substring(tzsep + 1);
                // A time of hh:mm:ss or hh:mm is no zone.
                if ((tzstr.Length != 8
                    || !SimpleCharTest.IsDigit(tzstr[tzstr.Length-2])
                    || !System.Char.IsDigit(tzstr[tzstr.Length-1]))
                    && !(tzstr.Length == 5 && tzstr[2] == ':'))
                {
                    _zone = TimeZone.getTimeZone(tzstr);
                    datepart = s.Substring(0, tzsep);
                }
            }

            DateTime _date;
            Exception orgex = null;
            foreach (String _fmt in myRFC1123woTimeZonePatterns)
            {
                try
                {
                    _date = DateTime.ParseExact(datepart, _fmt, new System.Globalization.CultureInfo(1033)); // 英語固定
                    // Offset is in minutes east of GMT, so subtracting it yields GMT: for +0900
                    // the parsed time moves back 540 minutes. ToLocalTime treats this
                    // unspecified-kind value as UTC and converts it to the machine's zone.
                    DateTime _srcgmt = _date.AddMinutes(-1 * _zone.Offset);
                    return _srcgmt.ToLocalTime();
                }
                catch (FormatException ex)
                {
                    orgex = ex;
                }
            }


            // Reached only when no pattern matched; the last pattern's exception is wrapped
            // together with the date text.
            throw new FormatException(datepart + ": " + orgex.Message, orgex);
        }

        private static String NormalizeWhiteSpaces(String s)
        {
            // Trimming and collapsing whitespace runs to one space lets LastIndexOf find the zone
            // separator and lets the single-space patterns match.
            s = s.Trim();

            StringBuilder ret = new StringBuilder();
            bool inSpace = false;
            foreach (char _ch in s)
            {
                if (Char.IsWhiteSpace(_ch))
                {
                    if (!inSpace)
                    {
                        ret.Append(' ');
                    }
                    inSpace = true;
                }
                else
                {
                    ret.Append(_ch);
                    inSpace = false;
                }
            }

            return ret.ToString();
        }

        /// <summary>
        /// RFC2822メールヘッダのコメント部分を取り除く
        /// </summary>
        public static String StripHeaderComments(String s)
        {
            StringBuilder ret = new StringBuilder();
            bool comment = false;
            bool quote = false;
            char quoteCh = (char)0;
            // Parenthesised comments are dropped unless they sit inside matching double or single
            // quotes, and the quotes are kept. Comments do not nest: in a (b (c) d) e the first
            // ')' ends the comment, leaving a  d) e.
            foreach (char _ch in s)
            {
                if ((!comment) && (!quote) && (_ch == '\"' || _ch == '\''))
                {
                    quote = true;
                    quoteCh = _ch;
                    ret.Append(_ch);
                }
                else if (!comment && quote && _ch == quoteCh)
                {
                    quote = false;
                    ret.Append(_ch);
                }
                else if (!quote && !comment && _ch == '(')
                {
                    comment = true;
                }
                else if (!quote && comment && _ch == ')')
                {
                    comment = false;
                }
                else
                {
                    if (!comment)
                        ret.Append(_ch);
                }
            }
            return ret.ToString();
        }

        /// <summary>
        /// RFC822 address-normからメールアドレス部分のみを取り出す。
        /// quoted-pairは非RFC-compliant。
        /// comment内のquotingは無視する。
        /// </summary>
        /// <param name="src">アドレス文字列</param>
        public static string MailAddressOnly(string src)
        {
            // CR, LF and NUL become spaces, so folded input reads as one line.
            string dst = src.Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' ');
            StringBuilder sb = new StringBuilder();

            bool inquote = false;
            bool isjis = false;
            int n = 0;
            while (n < dst.Length)
            {
                // These escape sequences switch JIS mode on and off; while it is on, every
                // character is copied without checking for quotes, angle brackets or comments.
                if (String.Compare(dst, n, "\x1b(B", 0, 3) == 0)
                {
                    // to ascii
                    isjis = false;
                    n += 3;
                }
                else if (String.Compare(dst, n, "\x1b(J", 0, 3) == 0)
                {
                    // to ascii
                    isjis = false;
                    n += 3;
                }
                else if (String.Compare(dst, n, "\x1b$@", 0, 3) == 0)
                {
                    // to jis
                    isjis = true;
                    n += 3;
                }
                else if (String.Compare(dst, n, "\x1b$B", 0, 3) == 0)
                {
                    // to jis
                    isjis = true;
                    n += 3;
                }
                else if (isjis)
                {
                    // in jis
                    sb.Append(dst[n]);
                    n++;
                }
                else if (dst[n] == '\\')
                {
                    // quoted-pair
                    sb.Append(dst[n++]);
                    if (n < dst.Length)
                        sb.Append(dst[n++]);
                }
                else if (dst[n] == '"')
                {
                    // quote
                    inquote = !inquote;
                    sb.Append(dst[n]);
                    n++;
                }
                else if (dst[n] == '<' && !inquote)
                {
                    // The first '<' outside quotes decides the result: the text up to the next '>'
                    // is returned, so "A" <x> gives x. Without a '>' the whole line-joined input
                    // is returned untrimmed.
                    int e = dst.IndexOf(">", n + 1);
                    if (e >= 0)
                    {
                        return dst.Substring(n + 1, e - (n + 1));
                    }
                    else
                    {
                        return dst;
                    }
                }
                else if (dst[n] == '(' && !inquote)
                {
                    // comment
                    int e = dst.IndexOf(")", n + 1);
                    // A comment is skipped only when its ')' exists; otherwise the '(' is kept as
                    // an ordinary character. For x (note) the result is x after the final trim.
                    if (e >= 0)
                        n = e + 1;
                    else
                    {
                        sb.Append(dst[n]);
                        n++;
                    }
                }
                else
                {
                    sb.Append(dst[n]);
                    n++;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// RFC2822メールアドレスの見た目だけチェックする。
        /// </summary>
        /// <param name="s">メールアドレス</param>
        public static bool ValidateMailAddress(string s)
        {
            // string.Empty チェック
            if (s.Length == 0)
                return false;

            // Text that contains both =? and ?= is rejected as an encoded word.
            if (s.IndexOf("=?") >= 0 && s.IndexOf("?=") >= 0)
            {
                return false;
            }

            // 擬似アトム文字をざっくりチェックする。quoting は考慮しない。
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch >= 128)
                {
                    return false;
                }
                // Only ASCII is allowed and these specials are rejected, while '@', '.' and spaces
                // pass, so the check is lexical only.
                if (("()<>,;:\\\"[]".IndexOf(ch) >= 0))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// getDateFromMailDate tries these in order and the first match wins. Patterns with seconds
        /// come before those without; within each group a four-digit year comes before two digits,
        /// and a weekday before none.
        /// </summary>
        private static string[] myRFC1123woTimeZonePatterns
            = {
                  "ddd, d MMM yyyy HH':'mm':'ss",
                  "d MMM yyyy HH':'mm':'ss",
                  "ddd, d MMM yy HH':'mm':'ss",
                  "d MMM yy HH':'mm':'ss",
                  "ddd, d MMM yyyy HH':'mm",
                  "d MMM yyyy HH':'mm",
                  "ddd, d MMM yy HH':'mm",
                  "d MMM yy HH':'mm"
              };

        /// <summary>
        /// The excluded characters are NUL, CR, LF, double quote and backslash; everything else,
        /// including non-ASCII, passes.
        /// </summary>
        private static bool isSafeQtextChar(char ch)
        {
            if (IsWSP(ch)) return true;
            if (IsNO_WS_CTL(ch)) return true;
            if (ch == '!') return true;
            if (ch >= '#' && ch <= '[') return true;
            if (ch >= ']' && ch <= '~') return true;
            if (ch >= 128) return true;
            return false;
        }

        /// <summary>
        /// RFC2822に適合するように、必要な文字を quoted-pair に
        /// エスケープし、その場合は文字列全体を quoted-string に包む。
        /// </summary>
        public static string QuoteStringForHeader(string unquotedString)
        {
            // Each unsafe character gets a backslash, and any escape wraps the whole result in
            // double quotes: a"b becomes "a\"b". Safe input is returned unchanged.
            bool safe = true;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in unquotedString)
            {
                if (isSafeQtextChar(ch))
                {
                    sb.Append(ch);
                    continue;
                }
                sb.Append('\\');
                sb.Append(ch);
                safe = false;
            }
            if (safe)
                return sb.ToString();
            else
                return "\"" + sb.ToString() + "\"";
        }
	}
}
