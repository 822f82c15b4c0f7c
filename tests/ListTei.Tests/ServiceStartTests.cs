using System.IO;
using System.Net;
using System.Net.Sockets;
using LTEngine;
using LTSysDef;
using LTUtil;
using Xunit;

namespace ListTei.Tests
{
    public class ServiceStartTests
    {
        static int freePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void APortFolderStartsTheEngineAndItsWebServerAnswers()
        {
            InitializeAPI.Initialize();
            int port = freePort();
            string root = new DataManager().DataRootDirectory.FullName;
            string container = Path.Combine(root, PortDirectoryHandler.CreateListTeiServiceName(port));
            Directory.CreateDirectory(container);
            Assert.Contains(port, PortDirectoryHandler.GetPorts());

            MLBody body = new MLBody(container, root, port);
            try
            {
                Assert.False(body.IsRegisted());
                string page = new WebClient().DownloadString("http://127.0.0.1:" + port + "/");
                Assert.Contains("pubML", page);
            }
            finally
            {
                body.stopServer();
                Directory.Delete(container, true);
            }
        }

        [Theory]
        [InlineData("123", 123L)]
        [InlineData("2M", 2097152L)]
        [InlineData("1k", 1024L)]
        public void SizesTakeAOneLetterUnit(string text, long expected)
        {
            Assert.Equal(expected, LongIntegerWithUnit.Parse(text));
        }

        [Fact]
        public void ASizeWithATwoLetterUnitIsRefused()
        {
            Assert.Throws<System.FormatException>(() => LongIntegerWithUnit.Parse("10kb"));
        }
    }
}
