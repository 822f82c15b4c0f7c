/*
 * Prepares a message body for the SMTP DATA phase by doubling leading dots and normalising line
 * ends to CRLF.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;


using LTSysDef;

namespace LTUtil
{
	/// <summary>
    /// RFC2821に関係する処理を行うクラス
	/// </summary>
	public class RFC2821
	{

        /// <summary>
        /// SMTPにおいて、メール本文が . のみの行であった時、
        /// SMTP Server が処理を終了させてしまうのを防ぐため
        /// 、「先頭が .であれば、.を追加する」という処理を
        /// する必要がある。この処理を行うのが MakeTransparency
        /// である。
        /// </summary>
        /// <param name="src">変換する文字列</param>
        /// <param name="addLastPeriod">=trueならば、最後にピリオドを追加</param>
        public static string MakeTransparency(string src, bool addLastPeriod)
        {
            StringBuilder sb = new StringBuilder();

            StringReader sr = new StringReader(src);

            while (true)
            {
                // ReadLine splits on CR, LF or CRLF, so every line, including a last one without a
                // line end, is written back ending in CRLF; a line .x becomes ..x.
                string str = sr.ReadLine();
                if (str == null)
                    break;
                if (str.StartsWith("."))
                    sb.Append('.');
                sb.Append(str);
                sb.Append("\r\n");
            }

            // The lone-dot line ends the DATA transfer.
            if (addLastPeriod == true)
                sb.Append(".\r\n");

            return sb.ToString();
        }
    }

}
