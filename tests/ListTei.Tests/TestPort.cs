using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LTEngine;
using LTSysDef;

namespace ListTei.Tests
{
    /// <summary>A port folder under the data root with its engine, removed again on Dispose.</summary>
    public sealed class TestPort : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string Root = new DataManager().DataRootDirectory.FullName;
        public readonly string Container;
        public readonly MLBody Body;

        /// <param name="fill">Makes the port folder's files before the engine starts; else an empty folder is made.</param>
        public TestPort(bool withServer, Action<int, string> fill = null)
        {
            InitializeAPI.Initialize();
            Container = Path.Combine(Root, PortDirectoryHandler.CreateListTeiServiceName(Port));
            if (fill != null)
                fill(Port, Container);
            else
                Directory.CreateDirectory(Container);
            Body = new MLBody(Container, Root, string.Empty, Port, withServer);
        }

        static bool remotingStarted;

        /// <summary>The service's remoting channel on its port 8048, started once for all tests.</summary>
        public static void StartRemoting()
        {
            lock (typeof(TestPort))
            {
                if (!remotingStarted)
                    RemotingGateway.RemotingChannel.Start(8048);
                remotingStarted = true;
            }
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Body.stopServer();
            Directory.Delete(Container, true);
        }
    }
}
