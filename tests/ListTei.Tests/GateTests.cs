/*
 * Runs the web service gate, AspNetHost.exe from the ltwsgate bin folder, as a separate mono
 * process and calls its web methods to manage a list on a TestPort. soap builds each envelope by
 * hand and returns the response body, fault text included, so assertions can match either one.
 * member builds the memberInfo element that AddMember and UpdateMember take. The test starts
 * remoting, waits for the gate's first output line, then adds a list, sets and reads properties,
 * and adds, moves and removes a member, checking the member changes in the list's database in this
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace ListTei.Tests
{
    public class GateTests
    {
        /// <summary>
        /// The XML namespace of the gate's web methods. soap uses it both for the method element
        /// and for the SOAPAction header.
        /// </summary>
        const string ns = "http://www.vendor.example/wsns/ltwsgate";

        /// <summary>Calls a web method as a SOAP client does; a fault comes back as its text.</summary>
        static string soap(int gatePort, string service, string method, string args)
        {
            // The host element always comes first and says 127.0.0.1. args is spliced in as raw
            // XML, so any values in it must already be escaped.
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                + "<soap:Body><" + method + " xmlns=\"" + ns + "\"><host>127.0.0.1</host>" + args + "</" + method + "></soap:Body></soap:Envelope>";
            WebClient client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers["Content-Type"] = "text/xml; charset=utf-8";
            // SOAP 1.1 expects the action as a quoted URI, namespace then method, for example
            // "<ns>/AddML".
            client.Headers["SOAPAction"] = "\"" + ns + "/" + method + "\"";
            try
            {
                // The service name picks the .asmx page; for example, SuperAdmin gives
                // /SuperAdmin.asmx on the gate port.
                return client.UploadString("http://127.0.0.1:" + gatePort + "/" + service + ".asmx", envelope);
            }
            catch (WebException e)
            {
                // A SOAP fault arrives with an HTTP error status, which WebClient raises as a
                // WebException. The body of that error response holds the fault text.
                return new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
            }
        }

        static string member(string address, string password)
        {
            // The member is named N, has an empty URL and comment, is not public, receives mail
            // and may post. The address and password are inserted as given, without escaping.
            return "<memberInfo><MAILADDRESS>" + address + "</MAILADDRESS><PASSWORD>" + password + "</PASSWORD><NAME>N</NAME><URL></URL><COMMENT></COMMENT>"
                + "<PUBLICPROFILE>false</PUBLICPROFILE><MAILDISTRIBUTE>true</MAILDISTRIBUTE><POSTABLE>true</POSTABLE></memberInfo>";
        }

        [Fact]
        public void TheGateReachesTheServiceThroughTheStandInHost()
        {
            using (TestPort p = new TestPort(false))
            {
                // Remoting is started in this process before the gate is launched. gatePort is a
                // free port for the gate's own HTTP.
                TestPort.StartRemoting();
                int gatePort = TestPort.FreePort();
                string host = Path.Combine(p.Root, "..", "ltwsgate", "bin", "AspNetHost.exe");
                // The gate gets its port as its only argument. Its stdout is redirected so the
                // test can wait on it.
                using (Process gate = Process.Start(new ProcessStartInfo("mono", "\"" + host + "\" " + gatePort) { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    try
                    {
                        // Blocks until the gate writes its first line, so no request goes out
                        // before that.
                        gate.StandardOutput.ReadLine();
                        WebClient form = new WebClient();
                        form.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                        string version = form.UploadString("http://127.0.0.1:" + gatePort + "/Version.asmx/GetVersionString",
                            "POST", "host=127.0.0.1");
                        Assert.Contains(ListTeiAPI.MagicNumbers.MyName, version);

                        // These are the AddML parameters in order. {0} is filled with the ID name,
                        // so the same text serves both the good call and the bad one.
                        string list = "<port>" + p.Port + "</port><newIDName>{0}</newIDName><mlName>Gate list</mlName><popServerName>127.0.0.1</popServerName>"
                            + "<popAccountName>gate@lt.test</popAccountName><popAccountPassword>pw</popAccountPassword><smtpServer>127.0.0.1</smtpServer>"
                            + "<mlAddress>gate@lt.test</mlAddress><mlAdmin>gate-admin@lt.test</mlAdmin><mlAdminPassword>apw</mlAdminPassword><publicML>true</publicML>"
                            + "<enableAutoJoin>true</enableAutoJoin><dontCreateLogDirectory>false</dontCreateLogDirectory><subjectToken>gate</subjectToken><user></user><pass></pass>";
                        Assert.Contains("AddMLResponse", soap(gatePort, "SuperAdmin", "AddML", string.Format(list, "gate")));
                        // An ID containing a space comes back as a fault whose text says Invalid
                        // Character in ID Name.
                        Assert.Contains("Invalid Character in ID Name", soap(gatePort, "SuperAdmin", "AddML", string.Format(list, "bad id")));

                        string ml = "<port>" + p.Port + "</port><mlid>gate</mlid>";
                        string admin = "<user>gate-admin@lt.test</user><pass>apw</pass>";
                        // SetMLProperty's answer is ignored. The rename is checked by reading
                        // MLNAME back, which must arrive as the element content >Renamed<.
                        soap(gatePort, "MLAdmin", "SetMLProperty", ml + "<properyName>MLNAME</properyName><propertyValue>Renamed</propertyValue>" + admin);
                        Assert.Contains(">Renamed<", soap(gatePort, "MLAdmin", "GetMLProperty", ml + "<properyName>MLNAME</properyName>" + admin));
                        // FOOTER was never set, so it must still report its default value.
                        Assert.Contains(">true<", soap(gatePort, "MLAdmin", "IsDefaultValueMLProperty", ml + "<properyName>FOOTER</properyName>" + admin));
                        // A wrong admin password makes the call fail with a fault that names
                        // AuthorizationException.
                        Assert.Contains("AuthorizationException", soap(gatePort, "MLAdmin", "GetMLProperty",
                            ml + "<properyName>MLNAME</properyName><user>gate-admin@lt.test</user><pass>wrong</pass>"));

                        // members is read from the list's database in this process, and each gate
                        // call below must show up in it.
                        DataHandlerV4.MemberDataBase members = p.Body.GetOneML("gate").MemberDB;
                        soap(gatePort, "MLAdmin", "AddMember", ml + member("g1@lt.test", "x1") + admin);
                        Assert.True(members.IsMember("g1@lt.test"));
                        // originalAddress picks the member to change and the memberInfo gives its
                        // new address, so g1 becomes g2.
                        soap(gatePort, "MLAdmin", "UpdateMember", ml + "<originalAddress>g1@lt.test</originalAddress>" + member("g2@lt.test", "x1") + admin);
                        Assert.True(members.IsMember("g2@lt.test") && !members.IsMember("g1@lt.test"));
                        soap(gatePort, "MLAdmin", "RemoveMember", ml + "<mailAddress>g2@lt.test</mailAddress>" + admin);
                        Assert.False(members.IsMember("g2@lt.test"));
                    }
                    finally
                    {
                        // Kills the gate whether or not an assertion failed, so it does not
                        // outlive the test.
                        gate.Kill();
                    }
                }
            }
        }
    }
}
