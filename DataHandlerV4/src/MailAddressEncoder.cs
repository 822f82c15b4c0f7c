/*
 * Turns a mail address into a string usable as a file name by replacing each reserved character
 * with '%' and its two-digit uppercase hex code, and reverses that mapping. MemberDataBase uses
 * the encoded form for member file names.
 */
using System;
using System.Text;

namespace DataHandlerV4 {
    /// <summary>
    /// クラス：メールアドレスをファイル名として正しいファイル名になるようにエンコードします
    /// </summary>
    public class MailAddressEncoder {
        // \/:*?"<>| % の扱い
        // コンピュータにより扱いが異なる(日本語版Windowsでは「\」は「￥」として表示されます)

        const string reserved = @"<>:""/\|?*%";

        #region パブリック メソッド

        /// <summary>
        /// エンコード(ファイル名として扱える文字に変換します)
        /// </summary>
        /// <param name="s">メールアドレス</param>
        /// <returns>変換後の文字列</returns>
        public static string Encode(string s) {
            StringBuilder r = new StringBuilder();
            foreach (char c in s) {
                if (reserved.IndexOf(c) >= 0) {
                    r.Append('%');
                    // For example '/' (code 0x2F) is written as %2F, so "a/b" encodes to "a%2Fb".
                    r.Append(string.Format("{0:X2}", (int)c));
                } else {
                    r.Append(c);
                }
            }
            return r.ToString();
        }

        /// <summary>
        /// デコード(メールアドレスに戻します)
        /// </summary>
        /// <param name="s">変換後の文字列</param>
        /// <returns>変換前の文字列</returns>
        public static string Decode(string s) {
            StringBuilder r = new StringBuilder();
            for (int i = 0; i < s.Length; ) {
                if (s[i] == '%') {
                    // Reads exactly the two hex digits after '%' and then skips all three
                    // characters, so the input is expected to come from Encode.
                    int x = Int32.Parse(s.Substring(i + 1, 2),
                        System.Globalization.NumberStyles.HexNumber);
                    r.Append((char)x);
                    i += 3;
                } else {
                    r.Append(s[i]);
                    i++;
                }
            }
            return r.ToString();
        }

        #endregion
    }

}
