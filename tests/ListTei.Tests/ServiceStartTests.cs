/*
 * Starts engines for throwaway ports and checks four things: that the web server answers, that
 * stopping one port ends only its own delivery thread, that a web port already taken does not stop
 * delivery, and how sizes with a unit letter are parsed.
 */
using System.Net;
using LTEngine;
using LTSysDef;
using LTUtil;
using Xunit;

namespace ListTei.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void APortFolderStartsTheEngineAndItsWebServerAnswers()
        {
            using (TestPort p = new TestPort(true))
            {
                Assert.Contains(p.Port, PortDirectoryHandler.GetPorts());
                Assert.False(p.Body.IsRegisted());
                string page = new WebClient().DownloadString("http://127.0.0.1:" + p.Port + "/");
                Assert.Contains("pubML", page);
            }
        }

        static System.Threading.Thread deliveryThread(MLBody body)
        {
            // Instance and static flags together find the private field however it is declared;
            // for a static field the body argument is ignored.
            const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
            return (System.Threading.Thread)typeof(MLBody).GetField("deliveryThread", any).GetValue(body);
        }

        [Fact]
        public void StoppingOnePortLeavesTheOtherDelivering()
        {
            using (TestPort second = new TestPort(true))
            {
                // Not in a using block, because it is disposed mid-test while the second port
                // keeps running.
                TestPort first = new TestPort(true);
                // Read before Dispose, so that the same thread can be checked once stopServer has
                // run.
                System.Threading.Thread firstThread = deliveryThread(first.Body);
                first.Dispose();
                Assert.False(firstThread.IsAlive);
                Assert.True(deliveryThread(second.Body).IsAlive);
                Assert.Contains("pubML", new WebClient().DownloadString("http://127.0.0.1:" + second.Port + "/"));
            }
        }

        [Fact]
        public void AWebPortInUseIsReportedAndTheServiceGoesOn()
        {
            System.Net.Sockets.TcpListener taken = null;
            using (TestPort p = new TestPort(true, (port, container) =>
            {
                // The fill callback binds this port's number on every interface before the engine
                // starts. It must create the folder itself, because it replaces the default
                // creation.
                taken = new System.Net.Sockets.TcpListener(IPAddress.Any, port);
                taken.Start();
                System.IO.Directory.CreateDirectory(container);
            }))
            {
                System.Threading.Thread.Sleep(1000);
                Assert.True(deliveryThread(p.Body).IsAlive);
            }
            // Released only after the engine is disposed, so the port stays taken for the engine's
            // whole life.
            taken.Stop();
        }

        [Theory]
        [InlineData("123", 123L)]
        [InlineData("2M", 2097152L)]
        [InlineData("1k", 1024L)]
        public void SizesTakeAOneLetterUnit(string text, long expected)
        {
            // A unit letter multiplies by a power of 1024: 2M is 2 × 1048576 = 2097152 and 1k is
            // 1024, while no letter keeps the plain number.
            Assert.Equal(expected, LongIntegerWithUnit.Parse(text));
        }

        [Fact]
        public void ASizeWithATwoLetterUnitIsRefused()
        {
            Assert.Throws<System.FormatException>(() => LongIntegerWithUnit.Parse("10kb"));
        }
    }
}
