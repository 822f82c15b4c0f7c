/*
 * Turns a mail address into a file-name-safe string and back, escaping only the reserved
 * characters as % plus two hex digits.
 */
using System;
using System.Text;
using System.Globalization;

namespace DataHandlerV4
{
	public class MailAddressEncoder
	{
		private const string reserved = "<>:\"/\\|?*%";
		static public string Encode (string s)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in s){
				if (reserved.IndexOf(c) >= 0){
					sb.Append('%');
					// For example a<b becomes a%3Cb and % itself becomes %25, so Decode can tell
					// escapes from text.
					sb.Append (string.Format("{0:X2}",(int)c));
				} else {
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
		static public string Decode (string s)
		{
			StringBuilder sb = new StringBuilder();
			int n = 0;
			while(n < s.Length){
				if (s[n] == '%'){
					// A % needs two hex digits after it; otherwise Substring or int.Parse throws.
					int c = int.Parse(s.Substring(n + 1,2),NumberStyles.HexNumber);
					sb.Append((char)c);
					n += 3;
				} else {
					sb.Append(s[n]);
					n += 1;
				}
			}
			return sb.ToString();
		}
	}
}
