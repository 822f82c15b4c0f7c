/*
 * Drives the port's web server over HTTP as a browser would, reading pages by GET, sending forms
 * by POST and logging in with Basic authentication. One test checks what readers see of a public
 * list: the top page, the list page, the archive, a stored message and its attachment, the RSS
 * feed and the guide. It also checks how request parameters are escaped. The other test follows a
 * member of a hidden list through login, joining, profile editing, the member list and leaving.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using Xunit;

namespace ListTei.Tests
{
    public class WebPageTests
    {
        /// <summary>A page of the port's web server as a browser gets it, with a Basic login when given.</summary>
        static string get(TestPort p, string page, string user = null, string password = null, string form = null)
        {
            return Get(p, page, user, password, form);
        }

        public static string Get(TestPort p, string page, string user, string password, string form)
        {
            WebClient client = new WebClient { Encoding = Encoding.UTF8 };
            // Basic login: the header carries "user:password" in Base64, so "a:b" becomes "YTpi".
            if (user != null)
                client.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
            string url = "http://127.0.0.1:" + p.Port + "/" + page;
            try
            {
                if (form == null)
                    return client.DownloadString(url);
                // A non-null form turns the request into a urlencoded POST.
                client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                return client.UploadString(url, form);
            }
            catch (WebException e) when (e.Response != null)
            {
                // An HTTP error answer comes back as its status name, such as "Unauthorized" or
                // "Forbidden", so tests compare it as text. Failures that have no response still
                // throw.
                return ((HttpWebResponse)e.Response).StatusCode.ToString();
            }
        }

        [Fact]
        public void ReadersSeeTheListItsArchiveAndItsFeed()
        {
            using (TestPort p = new TestPort(true))
            {
                string list = MailHost.AddList(p, "web" + p.Port, true);
                MailHost.AddMember(p, list, "w" + p.Port + "@lt.test");
                // The feed must be well-formed XML even before the list has any message; LoadXml
                // throws otherwise.
                new System.Xml.XmlDocument().LoadXml(get(p, "rss.xml?MLID=" + list));
                MailHost.Send("w" + p.Port + "@lt.test", list + "@lt.test", "archived", "archived body",
                    new Attachment(new MemoryStream(Encoding.ASCII.GetBytes("attached text")), "note.txt", "text/plain"));
                // Runs delivery so that the sent mail is archived before the pages below are read.
                p.Body.DeliveryByContents();

                Assert.Contains("1ml_main.html?MLID=" + list, get(p, ""));
                string main = get(p, "1ml_main.html?MLID=" + list);
                Assert.Contains(list + " list", main);
                Assert.Contains("1ml_join.html?MLID=" + list, main);
                Assert.Contains("archived body", main);
                Assert.Contains("archived", get(p, "1ml_logmain.html?MLID=" + list));
                string message = get(p, "log.html?MLID=" + list + "&N=1");
                Assert.Contains("archived body", message);
                string link = message.Substring(message.IndexOf("/attach/"));
                // Trace: if link is "/attach/x'..." then IndexOf('\'') is 9 and Substring(1, 8)
                // gives "attach/x", dropping the slash that get adds back.
                Assert.Equal("attached text", get(p, link.Substring(1, link.IndexOf('\'') - 1)));
                Assert.Contains("<item", get(p, "rss.xml?MLID=" + list));
                Assert.Contains("This is the guide of the list.", get(p, "1ml_guide.html?MLID=" + list));

                string dump = Path.Combine(p.Root, "www", "dump" + p.Port + ".html");
                // A temporary XHTML page in the www folder, whose ParameterDump macro shows how
                // request parameters are echoed.
                File.WriteAllText(dump, "<?xml version=\"1.0\" encoding=\"utf-8\"?><html xmlns=\"http://www.w3.org/1999/xhtml\" "
                    + "xmlns:lt=\"http://www.sellavio.co.jp/xmlns/ltmacro/\"><body><p><lt:ParameterDump/></p></body></html>");
                try
                {
                    // NOTE=a+%3Cb%3E+c decodes to "a <b> c", and the dump must show its angle
                    // brackets escaped.
                    Assert.Contains("[NOTE:a &lt;b&gt; c]", get(p, "dump" + p.Port + ".html?NOTE=a+%3Cb%3E+c"));
                }
                finally
                {
                    // Deleted even when the assert fails, so the page never stays in the shared
                    // www folder.
                    File.Delete(dump);
                }
            }
        }

        [Fact]
        public void MembersJoinEditTheirProfileLeaveAndFindHiddenLists()
        {
            using (TestPort p = new TestPort(true))
            {
                // The false argument makes the list hidden, as the checks on the top page and
                // hidden.html show.
                string list = MailHost.AddList(p, "priv" + p.Port, false);
                string member = "k" + p.Port + "@lt.test";
                MailHost.AddMember(p, list, member);
                Assert.DoesNotContain(list, get(p, ""));
                Assert.Contains("1ml_main.html?MLID=" + list, get(p, "hidden.html", member, "mpw"));
                Assert.Equal("Unauthorized", get(p, "hidden.html", member, "wrong"));

                string joiner = "j" + p.Port + "@lt.test";
                get(p, "1ml_joindone.html", form: "MLID=" + list + "&MAILADDRESS=" + joiner + "&USERPASSWORD=jp1&USERPASSWORD2=jp1&DISTRIBUTION=NORMAL");
                // The join form posted just above sends exactly one mail to the joiner, and that
                // mail carries the request tag.
                Assert.Contains("[List-Tei*Request]", Assert.Single(MailHost.Fetch(joiner)));
                // An address given with %3C and %3E decodes to j<port>@lt.test and is echoed back
                // escaped, as (j&lt;port&gt;@lt.test).
                Assert.Contains("(j&lt;" + p.Port + "&gt;@lt.test)", get(p, "1ml_joindone.html",
                    form: "MLID=" + list + "&MAILADDRESS=j%3C" + p.Port + "%3E%40lt.test&USERPASSWORD=jp1&USERPASSWORD2=jp1&DISTRIBUTION=NORMAL"));

                Assert.Contains("value=\"" + member + "\"", get(p, "1ml_medit.html?MLID=" + list, member, "mpw"));
                Assert.Equal("Unauthorized", get(p, "1ml_medit.html?MLID=" + list, member, "wrong"));
                get(p, "1ml_meditdone.html", member, "mpw", "MLID=" + list + "&ORIGINALADDRESS=" + member + "&MAILADDRESS=" + member
                    + "&USERNAME=Kay&USERURL=&COMMENT=&PUBLICPROFILE=TRUE&DISTRIBUTION=NORMAL");
                // The profile form posted above stores the new name Kay in the member database.
                Assert.Equal("Kay", p.Body.GetOneML(list).MemberDB.GetMemberInfo(member).NAME);

                // The member list is refused with 403 Forbidden until GETMEMBERLIST is set to
                // True.
                Assert.Equal("Forbidden", get(p, "1ml_memberlist.html?MLID=" + list, member, "mpw"));
                MailHost.Set(p, list, "GETMEMBERLIST", "True");
                Assert.Contains("Kay", get(p, "1ml_memberlist.html?MLID=" + list, member, "mpw"));

                // The leave form carries only the list ID; the login decides which member is
                // removed.
                Assert.Contains("OK!", get(p, "1ml_leave.html", member, "mpw", "MLID=" + list));
                Assert.False(p.Body.GetOneML(list).MemberDB.IsMember(member));
            }
        }
    }
}
