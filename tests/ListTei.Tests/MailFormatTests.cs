/*
 * Checks mail text handling in LTUtil: parsing raw mail with TransferSafeInetMail and writing it
 * back in import style, keeping the bytes of an 8bit binary part, Smtp.SendMail against a scripted
 * server that refuses QUIT, and SupportClass.Tokenizer splitting. parse and head let each mail
 * test be written as one raw string.
 */
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LTUtil;
using Xunit;

namespace ListTei.Tests
{
    /// <summary>The mail text the engine reads from the POP box and writes to its log.</summary>
    public class MailFormatTests
    {
        static InetMail parse(string raw)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.GetEncoding("ISO-8859-1").GetBytes(raw)))
                return TransferSafeInetMail.Parse(ms, false).ToInetMail();
        }

        /// <summary>
        /// These header lines are shared by every parsed mail. Each test adds its own Content-Type
        /// and the blank line that ends the header.
        /// </summary>
        const string head = "From: a@lt.test\r\nSubject: s\r\nMIME-Version: 1.0\r\n";

        [Fact]
        public void ANestedMultipartKeepsItsPartsInImportStyle()
        {
            // The outer multipart/mixed holds a text part and a multipart/alternative with its own
            // boundary, in. The text from both levels must appear in the stored string.
            InetMail mail = parse(head + "Content-Type: multipart/mixed; boundary=\"out\"\r\n\r\n"
                + "--out\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\nouter text\r\n"
                + "--out\r\nContent-Type: multipart/alternative; boundary=\"in\"\r\n\r\n"
                + "--in\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\ninner text\r\n--in--\r\n"
                + "--out--\r\n");
            string stored = mail.ToImportStyleString();
            Assert.Contains("outer text", stored);
            Assert.Contains("inner text", stored);
        }

        [Fact]
        public void An8bitBinaryPartKeepsItsBytes()
        {
            InetMail mail = parse(head + "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n"
                + "--b\r\nContent-Type: application/octet-stream\r\nContent-Transfer-Encoding: 8bit\r\n\r\n\u00e9\u00ff\u0080\r\n--b--\r\n");
            InetMailPartBinary part = Assert.IsType<InetMailPartBinary>(mail.Multi.Parts[0]);
            // The part body holds the three bytes plus the CRLF before the closing --b boundary,
            // five bytes in all: E9 FF 80 0D 0A.
            Assert.Equal(new byte[] { 0xe9, 0xff, 0x80, 0x0d, 0x0a }, part.Body);
        }

        [Fact]
        public void AnSmtpSessionClosesItsConnectionWhenQuitIsRefused()
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint for the client.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The scripted server greets with 220 and answers 250 to each command. It answers 354
            // to DATA, then skips the mail lines until the lone dot, which gets 250; only QUIT
            // gets 500. It reports true when the client closes the connection, which ends ReadLine
            // with null, and false when five seconds pass with no line, which makes ReadLine throw
            // IOException.
            Task<bool> closedByClient = Task.Run(() =>
            {
                using (TcpClient c = server.AcceptTcpClient())
                {
                    c.ReceiveTimeout = 5000;
                    StreamReader r = new StreamReader(c.GetStream());
                    StreamWriter w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    w.WriteLine("220 here");
                    bool data = false;
                    try
                    {
                        for (string line; (line = r.ReadLine()) != null;)
                        {
                            if (data && line != ".")
                                continue;
                            data = line == "DATA";
                            w.WriteLine(data ? "354 go on" : line == "QUIT" ? "500 refused" : "250 ok");
                        }
                        return true;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                }
            });
            TransferSafeInetMail mail = TransferSafeInetMail.Parse(new MemoryStream(Encoding.ASCII.GetBytes(head + "\r\nbody\r\n")), false);
            // The refused QUIT must surface as CommunicateException, and the server task must see
            // the client close its side.
            Assert.Throws<ListTeiPublicExceptions.CommunicateException>(() => Smtp.SendMail("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port, 10,
                mail, "a@lt.test", new ArrayList { "b@lt.test" }, new ArrayList()));
            Assert.True(closedByClient.Result);
            server.Stop();
        }

        [Fact]
        public void WordsAreSplitOnRunsOfWhiteSpace()
        {
            // The leading and trailing spaces, the double space and the tab produce no empty
            // tokens, so three words remain.
            SupportClass.Tokenizer words = new SupportClass.Tokenizer(" text/html  html\thtm ");
            Assert.Equal(3, words.Count);
            Assert.Equal("text/html", words.NextToken());
        }
    }
}
