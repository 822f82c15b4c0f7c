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
