/*
 * Drives the web admin pages over HTTP, first as a list's administrator and then as the server
 * administrator, and checks each change in the port's data through p.Body. Every request goes
 * through get, which returns the answer as text; a failed login answers "Unauthorized". Steps
 * depend on earlier ones: members added in one step are removed or mailed in later steps, and the
 * server password is set only after the server address. Mail goes through MailHost and is handled
 * only when a test calls DeliveryByContents.
 */
using System.IO;
using System.Text.RegularExpressions;
using DataHandlerV4;
using Xunit;

namespace ListTei.Tests
{
    public class AdminPageTests
    {
        /// <summary>
        /// The page path may carry a query string. User and password, when given, are the login.
        /// Form carries urlencoded fields such as NEW_VALUE=Edited. All of them go unchanged to
        /// WebPageTests.Get.
        /// </summary>
        static string get(TestPort p, string page, string user = null, string password = null, string form = null)
        {
            return WebPageTests.Get(p, page, user, password, form);
        }

        [Fact]
        public void TheListAdministratorKeepsItsList()
        {
            using (TestPort p = new TestPort(true))
            {
                string list = MailHost.AddList(p, "adm" + p.Port, true);
                string admin = list + "-admin@lt.test", q = "?MLID=" + list;
                // The assertions below read the changes the pages made straight from this list
                // object.
                ML4OneML ml = p.Body.GetOneML(list);
                // A wrong password gets the plain answer "Unauthorized". The right one gets the
                // index page, which links to 1ml_adminuiidx.html.
                Assert.Equal("Unauthorized", get(p, "1ml_admin.html" + q, admin, "wrong"));
                Assert.Contains("1ml_adminuiidx.html", get(p, "1ml_admin.html" + q, admin, "apw"));

                // The edit page for field MLNAME offers a NEW_VALUE input. Posting
                // NEW_VALUE=Edited to the matching done page stores it, and the test checks it
                // both in the database and on the settings index.
                Assert.Contains("NEW_VALUE", get(p, "1ml_adminuiedt.html" + q + "&MODE=mldef&P=a&FIELD=MLNAME", admin, "apw"));
                get(p, "1ml_adminuidone.html" + q + "&MODE=mldef&P=a&FIELD=MLNAME", admin, "apw", "NEW_VALUE=Edited");
                Assert.Equal("Edited", ml.BasicInfoDB.GetProperty("MLNAME"));
                Assert.Contains("Edited", get(p, "1ml_adminuiidx.html" + q + "&MODE=mldef&P=a", admin, "apw"));

                // Addresses carry the port number, so each TestPort gets its own members.
                // USERPASSWORD2 is given the same value as USERPASSWORD.
                string a = "a" + p.Port + "@lt.test", b = "b" + p.Port + "@lt.test";
                get(p, "1ml_adminadddone.html", admin, "apw", "MLID=" + list + "&MAILADDRESS=" + a + "&USERPASSWORD=ap1&USERPASSWORD2=ap1&POSTABLE=TRUE&DISTRIBUTION=NORMAL");
                get(p, "1ml_adminadddone.html", admin, "apw", "MLID=" + list + "&MAILADDRESS=" + b + "&USERPASSWORD=bp1&USERPASSWORD2=bp1&POSTABLE=TRUE&DISTRIBUTION=NORMAL");
                Assert.True(ml.MemberDB.IsMember(a) && ml.MemberDB.IsMember(b));
                Assert.Contains(a, get(p, "1ml_adminlist.html" + q, admin, "apw"));

                // The export is expected to hold a followed by a comma.
                string csv = get(p, "1ml_admincsvout.html" + q, admin, "apw");
                Assert.Contains(a + ",", csv);
                // In CSVTEXT, %2C is a comma and %0D%0A a CRLF. The rows therefore read c,,Cee and
                // d,,Dee with three fields, and e,,Eee,,1,0,NORMAL,,ninth with nine. All three
                // must become members, the short rows included.
                string c = "c" + p.Port + "@lt.test", d = "d" + p.Port + "@lt.test", e = "e" + p.Port + "@lt.test";
                get(p, "1ml_admincsvinpdone.html", admin, "apw", "MLID=" + list + "&CSVTEXT=" + c + "%2C%2CCee%0D%0A" + d + "%2C%2CDee%0D%0A"
                    + e + "%2C%2CEee%2C%2C1%2C0%2CNORMAL%2C%2Cninth%0D%0A");
                Assert.True(ml.MemberDB.IsMember(c) && ml.MemberDB.IsMember(d) && ml.MemberDB.IsMember(e));

                // The confirm page only shows b. b stays a member until the same form is posted to
                // the done page.
                Assert.Contains(b, get(p, "1ml_adminremoveconf.html", admin, "apw", "MLID=" + list + "&A_0=" + b));
                Assert.True(ml.MemberDB.IsMember(b));
                get(p, "1ml_adminremovedone.html", admin, "apw", "MLID=" + list + "&A_0=" + b);
                Assert.False(ml.MemberDB.IsMember(b));

                // With BEFORECHECK on, a's post is held rather than sent. Fetching a's box clears
                // whatever the run sent to a before the held list is read.
                MailHost.Set(p, list, "BEFORECHECK", "True");
                MailHost.Send(a, list + "@lt.test", "held", "held post");
                p.Body.DeliveryByContents();
                MailHost.Fetch(a);
                string held = get(p, "1ml_adminblist.html" + q, admin, "apw");
                // The held list links each post with FUNC=OKCONF and its pendQID, and the HTML
                // writes the & as &amp;, so the regex takes the digits after pendQID=. The test
                // then sends FUNC=OK straight to the done page, skipping the confirm step, and the
                // next delivery pass sends the post out.
                string id = Regex.Match(held, @"FUNC=OKCONF&amp;pendQID=(\d+)").Groups[1].Value;
                get(p, "1ml_adminbdone.html" + q + "&FUNC=OK&pendQID=" + id, admin, "apw");
                p.Body.DeliveryByContents();
                // c joined through the CSV import, and its box must now hold exactly one mail: the
                // released post.
                Assert.Contains("held post", Assert.Single(MailHost.Fetch(c)));

                get(p, "1ml_adminuidone.html" + q + "&MODE=mldef&P=a&FIELD=SUSPENDML", admin, "apw", "NEW_VALUE=DUMMY");
                // The post above sent NEW_VALUE=DUMMY for SUSPENDML, and the property now reads as
                // yes. The USE_DEFAULT post below returns it to a value that reads as no.
                Assert.True(ml.BasicInfoDB.YesNoProperty("suspendml"));
                get(p, "1ml_adminuidone.html" + q + "&MODE=mldef&P=a&FIELD=SUSPENDML", admin, "apw", "USE_DEFAULT=DUMMY");
                Assert.False(ml.BasicInfoDB.YesNoProperty("suspendml"));

                // This admin log path serves a log file of the list that must hold the held post's
                // text.
                Assert.Contains("held post", get(p, "adminlog/" + list + "/" + list + ".inbox.ml4", admin, "apw"));
            }
        }

        [Fact]
        public void TheServerAdministratorKeepsThePort()
        {
            using (TestPort p = new TestPort(true))
            {
                // Before an address and password are set, super.html answers without a login and
                // shows the menu with its superaddml.html link. The address is then set without a
                // login. The password is set while logged in with the new address and an empty
                // password, with NEW_VALUE and NEW_VALUE2 both rpw.
                Assert.Contains("superaddml.html", get(p, "super.html"));
                get(p, "superuidone.html?MODE=systemdef&P=c&FIELD=ADDRESS", form: "NEW_VALUE=root@lt.test");
                get(p, "superuidone.html?MODE=systemdef&P=c&FIELD=PASSWORD", "root@lt.test", "", "NEW_VALUE=rpw&NEW_VALUE2=rpw");
                // Once the password is set, both a missing login and a wrong password get
                // "Unauthorized".
                Assert.Equal("Unauthorized", get(p, "super.html"));
                Assert.Equal("Unauthorized", get(p, "super.html", "root@lt.test", "wrong"));
                get(p, "superuidone.html?MODE=systemdef&P=c&FIELD=INTERVAL", "root@lt.test", "rpw", "NEW_VALUE=7");
                // The INTERVAL field is stored as the port's polling interval and reads back as
                // the number 7.
                Assert.Equal(7, p.Body.ContentsObj.OnePortDB.PollingInterval());

                // Each pass adds one list, first keep and then drop, with %40 encoding the @ in
                // its addresses. drop is removed below, and keep must survive.
                foreach (string id in new[] { "keep", "drop" })
                    get(p, "superaddmldone.html", "root@lt.test", "rpw", "NEW_IDNAME=" + id + "&MLNAME=" + id + "&POPSERVERNAME=127.0.0.1&POPACCOUNTNAME=" + id
                        + "%40lt.test&POPACCOUNTPASSWORD=pw&SMTPSERVERS=127.0.0.1&MLADDRESS=" + id + "%40lt.test&MLADMIN=x%40lt.test&MLADMINPASSWORD=x&SUBJECTTOKEN=" + id + "&PUBLICML=TRUE");
                Assert.NotNull(p.Body.GetOneML("keep"));
                // The removal pages name each list by a field M_<id>. The list page and the
                // confirm page both show M_drop, drop still exists after the confirm page, and
                // only the done page removes it.
                Assert.Contains("M_drop", get(p, "superremoveml.html", "root@lt.test", "rpw"));
                Assert.Contains("M_drop", get(p, "superremovemlconf.html", "root@lt.test", "rpw", "M_drop=drop"));
                Assert.NotNull(p.Body.GetOneML("drop"));
                get(p, "superremovemldone.html", "root@lt.test", "rpw", "M_drop=drop");
                Assert.Null(p.Body.GetOneML("drop"));
                Assert.NotNull(p.Body.GetOneML("keep"));

                // The server's other_accesslog.ml4 records the earlier requests, such as GET
                // /super.html.
                Assert.Contains("GET /super.html", get(p, "serverlog/other_accesslog.ml4", "root@lt.test", "rpw"));
                get(p, "superfunc.html?FUNC=ReCreateLogs", "root@lt.test", "rpw");
                // ReCreateLogs puts the port into maintenance mode, and the next
                // DeliveryByContents ends it. After that, super.html answers the login as before.
                Assert.True(p.Body.IsMaintenanceMode);
                p.Body.DeliveryByContents();
                Assert.False(p.Body.IsMaintenanceMode);
                Assert.Contains("superaddml.html", get(p, "super.html", "root@lt.test", "rpw"));
            }
        }
    }
}
