/*
 * Drives the service's remoting API from client proxies over TCP, against an engine started
 * without a web server. A super administrator proxy creates a list. A list administrator proxy
 * then reads and sets the list's properties and adds, updates and removes a member. Each refused
 * call is checked for its exception type. The steps must run in this order, because each one
 * relies on the list and member state the earlier ones left.
 */
using System;
using System.IO;
using LTEngine;
using ListTeiAPI;
using ListTeiPublicDatatypes;
using ListTeiPublicExceptions;
using Xunit;

namespace ListTei.Tests
{
    public class RemotingApiTests
    {
        static T remote<T>(int channelPort, string uri)
        {
            return (T)Activator.GetObject(typeof(T), "tcp://127.0.0.1:" + channelPort + "/" + uri);
        }

        static MemberInfo member(string address)
        {
            return new MemberInfo { MAILADDRESS = address, PASSWORD = "pw1", NAME = "N", URL = "", COMMENT = "",
                MAILDISTRIBUTE = true, POSTABLE = true };
        }

        [Fact]
        public void AClientReachesTheServiceObjectsOverTcp()
        {
            using (TestPort p = new TestPort(false))
            {
                // Starts the shared channel on 8048 once per test run, so the literal port below
                // must match the one TestPort.StartRemoting uses.
                TestPort.StartRemoting();
                int channelPort = 8048;
                {
                    Assert.Equal(MagicNumbers.MyName, remote<ListTeiAPI.Version>(channelPort, "LTVersion").GetVersionString());

                    SuperAdmin super = remote<SuperAdmin>(channelPort, "SuperAdmin");
                    super.AddML(p.Port, "api-list", "API list", "127.0.0.1", "acct", "pw", "127.0.0.1",
                        "api@lt.test", "admin@lt.test", "apw", true, true, false, "api", "", "");
                    // the ID-name check: only ASCII letters, digits and '-'
                    Assert.Throws<LTArgumentException>(() => super.AddML(p.Port, "bad id", "x", "h", "a", "p", "h",
                        "x@lt.test", "a@lt.test", "p", true, true, false, "x", "", ""));
                    // an ID name already in use
                    Assert.Throws<LTArgumentException>(() => super.AddML(p.Port, "api-list", "x", "h", "a", "p", "h",
                        "x@lt.test", "a@lt.test", "p", true, true, false, "x", "", ""));

                    MLAdmin admin = remote<MLAdmin>(channelPort, "MLAdmin");
                    Assert.Equal("API list", admin.GetMLProperty(p.Port, "api-list", "MLNAME", "admin@lt.test", "apw"));
                    // EMAILLIMITSIZE is never set in this test, so the new list reports it at its
                    // default.
                    Assert.True(admin.IsDefaultValueMLProperty(p.Port, "api-list", "EMAILLIMITSIZE", "admin@lt.test", "apw"));
                    admin.SetMLProperty(p.Port, "api-list", "MLNAME", "Renamed", "admin@lt.test", "apw");
                    Assert.Equal("Renamed", admin.GetMLProperty(p.Port, "api-list", "MLNAME", "admin@lt.test", "apw"));
                    // a null value puts an address back to its empty default
                    admin.SetMLProperty(p.Port, "api-list", "CMDADDRESS", "cmd@lt.test", "admin@lt.test", "apw");
                    admin.SetMLProperty(p.Port, "api-list", "CMDADDRESS", null, "admin@lt.test", "apw");
                    Assert.True(admin.IsDefaultValueMLProperty(p.Port, "api-list", "CMDADDRESS", "admin@lt.test", "apw"));
                    // the administrator check
                    Assert.Throws<AuthorizationException>(() => admin.GetMLProperty(p.Port, "api-list", "MLNAME", "admin@lt.test", "wrong"));
                    // A wrong password in the last two arguments makes AddML refuse the caller.
                    Assert.Throws<AuthorizationException>(() => super.AddML(p.Port, "other", "x", "h", "a", "p", "h",
                        "x@lt.test", "a@lt.test", "p", true, true, false, "x", "root", "wrong"));

                    admin.AddMember(p.Port, "api-list", member("one@lt.test"), "admin@lt.test", "apw");
                    // the duplicate member
                    Assert.Throws<MemberAlreadyExistException>(() => admin.AddMember(p.Port, "api-list", member("one@lt.test"), "admin@lt.test", "apw"));
                    admin.UpdateMember(p.Port, "api-list", "one@lt.test", member("two@lt.test"), "admin@lt.test", "apw");
                    // The engine runs in this process, so its member database is read directly to
                    // confirm what the remote call changed.
                    Assert.True(MLBody.GetByPortNumber(p.Port).GetOneML("api-list").MemberDB.IsMember("two@lt.test"));
                    admin.RemoveMember(p.Port, "api-list", "two@lt.test", "admin@lt.test", "apw");
                    Assert.False(MLBody.GetByPortNumber(p.Port).GetOneML("api-list").MemberDB.IsMember("two@lt.test"));
                    // Removing the address a second time, after it has left, raises
                    // MemberAlreadyExistException, the same type as the duplicate add.
                    Assert.Throws<MemberAlreadyExistException>(() => admin.RemoveMember(p.Port, "api-list", "two@lt.test", "admin@lt.test", "apw"));
                }
            }
        }
    }
}
