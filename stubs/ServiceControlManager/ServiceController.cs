/*
 * Stand-in for the Windows service control manager, which Mono does not have: the service manager
 * window references it in place of the framework's System.ServiceProcess. It knows one service,
 * "ListTei4", installed as the README starts it: `mono-service -d:<bin> -l:/tmp/listtei.lock
 * ML35.exe`, where <bin> is the folder of this assembly. The service is Running while the process
 * named in the lock file lives and its remoting port 8048 answers (StartPending before that), else
 * Stopped. Start runs that command; Stop ends that process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        const string lockFile = "/tmp/listtei.lock";
        const int remotingPort = 8048;

        public string ServiceName { get { return "ListTei4"; } }

        public static ServiceController[] GetServices()
        {
            return new ServiceController[] { new ServiceController() };
        }

        static Process serviceProcess()
        {
            try
            {
                Process p = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim()));
                return p.HasExited ? null : p;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static bool remotingAnswers()
        {
            try
            {
                using (TcpClient c = new TcpClient("127.0.0.1", remotingPort))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (serviceProcess() == null)
                    return ServiceControllerStatus.Stopped;
                return remotingAnswers() ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
            }
        }

        public void Start()
        {
            if (serviceProcess() != null)
                throw new InvalidOperationException("ListTei4 is already running.");
            // mono-service does not start while a lock file of an ended run is left.
            File.Delete(lockFile);
            string bin = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);
            ProcessStartInfo psi = new ProcessStartInfo("mono-service", "-d:" + bin + " -l:" + lockFile + " ML35.exe");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = bin;
            Process.Start(psi).WaitForExit();
        }

        public void Stop()
        {
            Process p = serviceProcess();
            if (p == null)
                throw new InvalidOperationException("ListTei4 is not running.");
            Process.Start("kill", p.Id.ToString()).WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(250);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("ListTei4 did not reach " + desiredStatus + ".");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
