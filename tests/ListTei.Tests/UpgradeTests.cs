/*
 * Converts a V3 list folder into a port folder through the nonpublic Upgrade class, then starts an
 * engine on the result. It checks the lists' properties, their members, the message counter and
 * the public web page. The conversion is reached by reflection on Upgrade's nonpublic constructor
 * and methods. A second test feeds a broken counter file, to check that a failed conversion
 * removes its target folder and that an empty counter is accepted.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using LTEngine;
using LTServiceManager;
using MemberInfo = ListTeiPublicDatatypes.MemberInfo;
using Xunit;

namespace ListTei.Tests
{
    public class UpgradeTests
    {
        static readonly string v3Contents = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "v3", "contents.ml3");

        /// <summary>Upgrade.Convert as the Create dialog calls it.</summary>
        static void convert(int port, string target, string contents, bool messageClear)
        {
            const BindingFlags inner = BindingFlags.NonPublic | BindingFlags.Instance;
            Type t = typeof(Upgrade);
            // Builds Upgrade through its nonpublic constructor, with a status callback that drops
            // every message.
            object u = Activator.CreateInstance(t, inner, null, new object[] { new UpdateStatus(s => { }) }, null);
            // GetField without binding flags finds only public fields. When this field is true,
            // the V3 goodbye text is not carried over, as the check below shows.
            t.GetField("MessageClear").SetValue(u, messageClear);
            object v3 = t.GetMethod("CreateV3ContentsObject", inner).Invoke(u, new object[] { contents });
            // The target folder exists before Convert runs; the failing test shows that it is gone
            // again when Convert throws.
            Directory.CreateDirectory(target);
            try
            {
                // Arguments in order: the port number, the parsed V3 contents, the target folder
                // and the data root.
                t.GetMethod("Convert", inner).Invoke(u, new object[] { port, v3, target, new LTSysDef.DataManager().DataRootDirectory.FullName, null });
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps the converter's exception, so the inner one is rethrown for
                // Assert.Throws to match, for example FormatException.
                throw e.InnerException;
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AV3FolderBecomesAWorkingPort(bool messageClear)
        {
            // The conversion runs as the fill callback, so the engine starts on the converted
            // folder instead of an empty one.
            using (TestPort p = new TestPort(true, (port, target) => convert(port, target, v3Contents, messageClear)))
            {
                ImplementAPIMLAdmin api = new ImplementAPIMLAdmin();
                Func<string, string> prop = name => api.GetMLProperty(p.Port, "v3pub", name, "v3pub-admin@lt.test", "adminpw");
                Assert.Equal("V3 Public List", prop("MLNAME"));
                Assert.Equal("v3pub@lt.test", prop("MLADDRESS"));
                Assert.Equal("v3pub-admin@lt.test", prop("MLADMIN"));
                Assert.Contains("Guide of the V3 list.", prop("GUIDERESPONCEMAIL"));
                // Trace: when messageClear is true the goodbye text must be absent, so !Contains
                // is true; when it is false the text must be present.
                Assert.Equal(messageClear, !prop("GOODBYERESPONCEMAIL").Contains("Goodbye from the V3 list."));
                Assert.Equal("V3 Hidden List", api.GetMLProperty(p.Port, "v3hidden", "MLNAME", "v3hidden-admin@lt.test", "adminpw"));

                DataHandlerV4.ML4OneML ml = p.Body.GetOneML("v3pub");
                MemberInfo m1 = ml.MemberDB.GetMemberInfo("m1@lt.test");
                Assert.True(m1.MAILDISTRIBUTE && m1.POSTABLE && m1.PUBLICPROFILE);
                Assert.Equal("Member One", m1.NAME);
                Assert.True(ml.MemberDB.ValidateMember("m1@lt.test", "m1pw"));
                MemberInfo m2 = ml.MemberDB.GetMemberInfo("m2@lt.test");
                Assert.False(m2.MAILDISTRIBUTE || m2.POSTABLE || m2.PUBLICPROFILE);
                // The V3 counter carries into the message count database, so the next number is
                // 42.
                Assert.Equal(42, ml.MessageCountDB.PeekNextMessageCount(false));

                string top = new WebClient().DownloadString("http://127.0.0.1:" + p.Port + "/");
                Assert.Contains("V3 Public List", top);
                // v3hidden is readable by its administrator but is left off the public top page.
                Assert.DoesNotContain("V3 Hidden List", top);
            }
        }

        [Fact]
        public void AFailedConversionLeavesNoHalfMadePort()
        {
            // A fixed temp folder; WriteAllText overwrites its files on each run.
            string v3 = Path.Combine(Path.GetTempPath(), "v3bad");
            Directory.CreateDirectory(v3);
            File.WriteAllText(Path.Combine(v3, "contents.ml3"), "[list]\r\nbad\r\n");
            File.WriteAllText(Path.Combine(v3, "bad.basicinfo.ml3"), "[props]\r\nmlname=Bad\r\n");
            File.WriteAllText(Path.Combine(v3, "bad.counter.ml3"), "not a number\r\n");
            string target = Path.Combine(Path.GetTempPath(), "LTPort[1]");
            // A counter line that is not a number fails the conversion with FormatException, and
            // the target folder does not exist afterwards.
            Assert.Throws<FormatException>(() => convert(1, target, Path.Combine(v3, "contents.ml3"), false));
            Assert.False(Directory.Exists(target));

            // an empty first line of the counter means no messages yet
            File.WriteAllText(Path.Combine(v3, "bad.counter.ml3"), "\r\n");
            convert(1, target, Path.Combine(v3, "contents.ml3"), false);
            Assert.True(Directory.Exists(target));
            Directory.Delete(target, true);
        }
    }
}
