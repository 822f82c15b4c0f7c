/*
 * End-to-end tests of mail through a list. Each test makes a list on a fresh TestPort, posts mail
 * or sends commands over SMTP through MailHost, runs p.Body.DeliveryByContents, then reads the
 * boxes and the list's databases and log. Every send is followed by a delivery pass before any box
 * is read. Addresses are built by at, and command sends one command mail and returns its single
 * reply.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DataHandlerV4;
using Xunit;

namespace ListTei.Tests
{
    public class MailTests
    {
        static string at(string name, TestPort p) { return name + p.Port + "@lt.test"; }

        [Fact]
        public void AMemberPostReachesEveryMemberNumberedAndArchived()
        {
            using (TestPort p = new TestPort(false))
            {
                string list = MailHost.AddList(p, "post" + p.Port, true);
                MailHost.AddMember(p, list, at("a", p));
                MailHost.AddMember(p, list, at("b", p));
                MailHost.Send(at("a", p), list + "@lt.test", "hello", "first post");
                MailHost.Send(at("a", p), list + "@lt.test", "again", "second post");
                // One pass handles both waiting posts, numbering them 1 and 2 in the order sent.
                p.Body.DeliveryByContents();

                List<string> got = MailHost.Fetch(at("b", p));
                Assert.Equal(2, got.Count);
                // The subject gains the prefix [<list> <number>]. The List-Post header carries the
                // list address, and X-Mail-Count carries the message number.
                Assert.Contains("Subject: [" + list + " 1] hello", got[0]);
                Assert.Contains("Subject: [" + list + " 2] again", got[1]);
                Assert.Contains("List-Post: <mailto:" + list + "@lt.test>", got[0]);
                Assert.Contains("X-Mail-Count: 2", got[1]);
                Assert.Contains("first post", got[0]);
                // The sender a is a member, so it gets both posts back too.
                Assert.Equal(2, MailHost.Fetch(at("a", p)).Count);

                ML4OneML ml = p.Body.GetOneML(list);
                // After messages 1 and 2, the next number to give out is 3.
                Assert.Equal(3, ml.MessageCountDB.PeekNextMessageCount(false));
                // The log must also hold thread IDs and outbox paths for the posts.
                Assert.NotEmpty(ml.Log.GetNewThreadIDs(10));
                Assert.NotEmpty(ml.Log.GetOutboxPaths());
            }
        }

        [Fact]
        public void ANonMemberPostIsNotDistributedButAnsweredOrForwarded()
        {
            using (TestPort p = new TestPort(false))
            {
                string list = MailHost.AddList(p, "closed" + p.Port, true);
                MailHost.AddMember(p, list, at("a", p));
                // an empty line among the postable patterns lets no one in
                MailHost.Set(p, list, "POSTABLEFILTER", "@friends.test\r\n\r\n@others.test");
                // x is not a member and matches neither pattern. a gets nothing, and x gets one
                // refusal.
                MailHost.Send(at("x", p), list + "@lt.test", "spam", "from outside");
                p.Body.DeliveryByContents();
                Assert.Empty(MailHost.Fetch(at("a", p)));
                List<string> reply = MailHost.Fetch(at("x", p));
                Assert.Single(reply);
                Assert.Contains("You may not post to this list.", reply[0]);

                // With SENDPOSTABLEWARNMAILTOMLADMIN on, the refused post goes to the list admin
                // as a forwarded mail, and x gets no refusal.
                MailHost.Set(p, list, "SENDPOSTABLEWARNMAILTOMLADMIN", "True");
                MailHost.Send(at("x", p), list + "@lt.test", "spam", "from outside");
                p.Body.DeliveryByContents();
                Assert.Empty(MailHost.Fetch(at("a", p)));
                Assert.Empty(MailHost.Fetch(at("x", p)));
                Assert.Contains("AUTO FORWARD MAIL FROM List-Tei", Assert.Single(MailHost.Fetch(list + "-admin@lt.test")));
            }
        }

        [Fact]
        public void ARepliedMessageKeepsItsRepliesWhenDeletedAndThreadsSurviveACycle()
        {
            using (TestPort p = new TestPort(false))
            {
                string list = MailHost.AddList(p, "thr" + p.Port, true);
                MailHost.AddMember(p, list, at("a", p));
                MailHost.Send(at("a", p), list + "@lt.test", "first", "first post");
                p.Body.DeliveryByContents();
                // The In-Reply-To id names this list and message number 1, so the reply becomes
                // message 2, which refers to message 1.
                MailHost.Send(at("a", p), list + "@lt.test", "Re: first", "a reply", null,
                    "In-Reply-To", "<20260101000000.listtei." + list + ".1@localhost>");
                p.Body.DeliveryByContents();
                // Emptying a's box leaves it clean for later; the checks below read only the log.
                MailHost.Fetch(at("a", p));
                ML4OneML ml = p.Body.GetOneML(list);
                Assert.Equal(new[] { 2 }, ml.Log.GetReferencedNumbers(1));

                // Deleting message 1 keeps the record that message 2 refers to it.
                ml.Log.DeleteMessage(1, "gone");
                Assert.Equal(new[] { 2 }, ml.Log.GetReferencedNumbers(1));
                // After ReplaceMessageRefer(1, 2, list), the only number referenced from 2 is
                // expected to be 1.
                ml.Log.ReplaceMessageRefer(1, 2, list);
                Assert.Equal(new[] { 1 }, ml.Log.GetReferencedNumbers(2));
            }
        }

        [Fact]
        public void AListKeepingNoAttachmentsStoresItsJapaneseText()
        {
            using (TestPort p = new TestPort(false))
            {
                string list = MailHost.AddList(p, "noatt" + p.Port, true);
                MailHost.Set(p, list, "DONTSTOREATTACHEDFILES", "True");
                MailHost.AddMember(p, list, at("a", p));
                // The body is Japanese text sent as ISO-2022-JP, with a three-byte attachment.
                // With DONTSTOREATTACHEDFILES on, message 1's first text body must still hold the
                // Japanese text.
                MailHost.Send(at("a", p), list + "@lt.test", "att", "日本語の本文",
                    new System.Net.Mail.Attachment(new MemoryStream(new byte[] { 1, 2, 3 }), "a.bin"));
                p.Body.DeliveryByContents();
                MailHost.Fetch(at("a", p));
                Assert.Contains("日本語の本文", p.Body.GetOneML(list).Log.GetFirstTextBody(1));
            }
        }

        static string command(TestPort p, string list, string from, string body)
        {
            // Every command goes out in a mail with the subject cmd. Assert.Single fails unless
            // exactly one reply came back.
            MailHost.Send(from, list + "@lt.test", "cmd", body);
            p.Body.DeliveryByContents();
            string reply = Assert.Single(MailHost.Fetch(from));
            return reply;
        }

        [Fact]
        public void CommandMailsAreAnsweredAndChangeTheMembers()
        {
            using (TestPort p = new TestPort(false))
            {
                string list = MailHost.AddList(p, "cmd" + p.Port, true);
                // Turning GETMEMBERLIST on allows the #getmemberlist command used below.
                MailHost.Set(p, list, "GETMEMBERLIST", "True");
                ML4OneML ml = p.Body.GetOneML(list);
                string j = at("j", p);

                // #join only asks for confirmation: j is not a member yet, and the reply carries a
                // code after its label.
                string confirm = command(p, list, j, "#join pw1");
                Assert.False(ml.MemberDB.IsMember(j));
                // \S+ takes the code up to the next white space. With no match, Value is empty,
                // which the NotEqual check catches.
                string code = Regex.Match(confirm, @"通知コード: (\S+)").Groups[1].Value;
                Assert.NotEqual("", code);
                // Sending the code back in the body of a reply with this subject completes the
                // join.
                MailHost.Send(j, list + "@lt.test", "Re: [List-Tei*Request] Confirmation", code);
                p.Body.DeliveryByContents();
                MailHost.Fetch(j);
                Assert.True(ml.MemberDB.IsMember(j));

                Assert.Contains("This is the guide of the list.", command(p, list, j, "#help"));
                Assert.Contains("This is the guide of the list.", command(p, list, j, "#guide"));
                Assert.Contains(j, command(p, list, j, "#getmemberlist pw1"));
                // A wrong password is refused with a message and leaves the member active. With
                // pw1, #inactive and #active switch the member off and back on.
                Assert.Contains("The password is wrong.", command(p, list, j, "#inactive wrong"));
                Assert.True(ml.MemberDB.IsActiveMember(j));
                command(p, list, j, "#inactive pw1");
                Assert.False(ml.MemberDB.IsActiveMember(j));
                command(p, list, j, "#active pw1");
                Assert.True(ml.MemberDB.IsActiveMember(j));
                // #leave also checks the password, and only pw1 takes j off the list.
                Assert.Contains("The password is wrong.", command(p, list, j, "#leave wrong"));
                Assert.True(ml.MemberDB.IsMember(j));
                Assert.Contains("You have left the list.", command(p, list, j, "#leave pw1"));
                Assert.False(ml.MemberDB.IsMember(j));
            }
        }

        [Fact]
        public void APreCheckedListHoldsThePostAndNotifiesTheAdmin()
        {
            using (TestPort p = new TestPort(false))
            {
                string list = MailHost.AddList(p, "held" + p.Port, true);
                // The held post never reaches b. The admin is notified, and a file matching
                // *.<list>.pendQ appears in p.Container.
                MailHost.Set(p, list, "BEFORECHECK", "True");
                MailHost.AddMember(p, list, at("a", p));
                MailHost.AddMember(p, list, at("b", p));
                MailHost.Send(at("a", p), list + "@lt.test", "wait", "held post");
                p.Body.DeliveryByContents();
                Assert.Empty(MailHost.Fetch(at("b", p)));
                Assert.NotEmpty(MailHost.Fetch(list + "-admin@lt.test"));
                Assert.NotEmpty(Directory.GetFiles(p.Container, "*." + list + ".pendQ"));
            }
        }

        [Fact]
        public void AMailOverTheSizeLimitGetsTheWarning()
        {
            using (TestPort p = new TestPort(false))
            {
                string list = MailHost.AddList(p, "size" + p.Port, true);
                // The limit is written as 1k. The 3000-character body is over it, so b gets
                // nothing and a gets one warning instead of the post.
                MailHost.Set(p, list, "EMAILLIMITSIZE", "1k");
                MailHost.AddMember(p, list, at("a", p));
                MailHost.AddMember(p, list, at("b", p));
                MailHost.Send(at("a", p), list + "@lt.test", "big", new string('x', 3000));
                p.Body.DeliveryByContents();
                Assert.Empty(MailHost.Fetch(at("b", p)));
                Assert.Contains("Your mail is larger than the limit.", Assert.Single(MailHost.Fetch(at("a", p))));
            }
        }

        [Fact]
        public void AListWithoutPopSettingsIsReportedAndTheOthersGoOn()
        {
            using (TestPort p = new TestPort(false))
            {
                string broken = MailHost.AddList(p, "nopop" + p.Port, true);
                // An empty POPACCOUNTNAME leaves the first list unable to fetch. The single
                // delivery pass still serves the second list, and the broken list's admin gets one
                // mail that mentions POP.
                MailHost.Set(p, broken, "POPACCOUNTNAME", "");
                string list = MailHost.AddList(p, "fine" + p.Port, true);
                MailHost.AddMember(p, list, at("a", p));
                MailHost.AddMember(p, list, at("b", p));
                MailHost.Send(at("a", p), list + "@lt.test", "still", "goes on");
                p.Body.DeliveryByContents();
                Assert.Contains("POP", Assert.Single(MailHost.Fetch(broken + "-admin@lt.test")));
                Assert.Single(MailHost.Fetch(at("b", p)));
            }
        }
    }
}
