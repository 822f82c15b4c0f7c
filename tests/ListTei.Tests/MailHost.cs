using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using ListTeiPublicDatatypes;
using LTEngine;
using LTUtil;

namespace ListTei.Tests
{
    /// <summary>The machine's mail host (tests/mailhost): SMTP on 25 and POP3 on 110 for lt.test.</summary>
    public static class MailHost
    {
        /// <param name="headers">Extra header lines as name and value pairs.</param>
        public static void Send(string from, string to, string subject, string body, Attachment attachment = null, params string[] headers)
        {
            using (SmtpClient smtp = new SmtpClient("127.0.0.1", 25))
            {
                MailMessage m = new MailMessage(from, to, subject, body);
                // The body and subject are encoded as ISO-2022-JP, the same encoding Fetch decodes
                // with.
                m.BodyEncoding = Encoding.GetEncoding("ISO-2022-JP");
                m.SubjectEncoding = m.BodyEncoding;
                if (attachment != null)
                    m.Attachments.Add(attachment);
                // headers must come as name and value pairs. With an odd count, the last name has
                // no value, and indexing past the array throws.
                for (int i = 0; i < headers.Length; i += 2)
                    m.Headers.Add(headers[i], headers[i + 1]);
                smtp.Send(m);
            }
            // The half-second pauses here and at the start of Fetch put time between a send and
            // the next read of a mailbox.
            System.Threading.Thread.Sleep(500);
        }

        /// <summary>Every mail waiting for the address, taken off the server.</summary>
        public static List<string> Fetch(string address)
        {
            System.Threading.Thread.Sleep(500);
            List<string> mails = new List<string>();
            Pop pop = new Pop();
            pop.connect("127.0.0.1", 110, 30);
            // Every test mailbox logs in with the password pw.
            pop.authenticate(address, "pw");
            int n = pop.numberOfMails();
            for (int i = 0; i < n; i++)
            {
                MemoryStream ms = new MemoryStream();
                // Each mail is read into memory, decoded as ISO-2022-JP and marked deleted. As
                // POP3 does, the server applies the deletions at the quit after the loop.
                pop.getMail(i, ms);
                mails.Add(Encoding.GetEncoding("ISO-2022-JP").GetString(ms.ToArray()));
                pop.deleteMail(i);
            }
            pop.quit();
            return mails;
        }

        /// <summary>A list on the port whose POP box, SMTP server and addresses are on this machine.</summary>
        public static string AddList(TestPort p, string id, bool publicML)
        {
            // After the admin password come publicML, then true and false, then the subject token
            // id and an empty user and password. This follows the order in which the gate test
            // lists the AddML elements: enableAutoJoin, dontCreateLogDirectory, subjectToken,
            // user, pass.
            new ImplementAPISuperAdmin().AddML(p.Port, id, id + " list", "127.0.0.1", id + "@lt.test", "pw", "127.0.0.1",
                id + "@lt.test", id + "-admin@lt.test", "apw", publicML, true, false, id, "", "");
            // The list's POP box and its admin's box are emptied, so mail from creating the list
            // is not counted later.
            Fetch(id + "@lt.test");
            Fetch(id + "-admin@lt.test");
            return id;
        }

        public static void Set(TestPort p, string list, string field, string value)
        {
            new ImplementAPIMLAdmin().SetMLProperty(p.Port, list, field, value, list + "-admin@lt.test", "apw");
        }

        public static void AddMember(TestPort p, string list, string address)
        {
            // New members get the password mpw, receive mail and may post. Their box is emptied
            // afterwards.
            new ImplementAPIMLAdmin().AddMember(p.Port, list, new MemberInfo { MAILADDRESS = address, PASSWORD = "mpw",
                NAME = "", URL = "", COMMENT = "", MAILDISTRIBUTE = true, POSTABLE = true }, list + "-admin@lt.test", "apw");
            Fetch(address);
        }
    }
}
