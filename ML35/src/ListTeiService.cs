/*
 * Runs as a Windows service that, on start, creates one MLBody for each port returned by
 * PortDirectoryHandler.GetPorts and then opens the remoting channel on port 8048. On stop, the
 * channel is closed first. A separate thread then calls stopServer on each MLBody and empties the
 * list, while OnStop waits for that thread. The startedPorts list is the state shared between
 * start and stop.
 */
using System.ServiceProcess;
using RemotingGateway;
using LTSysDef;
using LTUtil;
using LTEngine;
using System.IO;
using System.Threading;
using System.Collections;

namespace ML35
{
	/// <summary>
	/// ListTeiService を実装します。
	/// </summary>
	public partial class ListTeiService : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// サービス プロジェクト開始の設計用メソッド
		/// </summary>
		public ListTeiService()
	    {   
            components = null;

		    // この呼び出しは、Windows.Forms フォーム デザイナで必要です。
		    InitializeComponent();
	    }

		/// <summary>
		/// メイン エントリ ポイントを設定します。
		/// </summary>
	    static void Main(string[] argv)
		{
            // Engine setup and fatal error handling are configured here, before ServiceBase.Run,
            // so they are already in effect when OnStart runs.
            LTEngine.InitializeAPI.Initialize();
            LTSysDef.FatalErrorManager.SetMethod(LTSysDef.EFatalErrorMethod.EXCEPTION);
            Verbose.Enable = false;

			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] { new ListTeiService() };
			ServiceBase.Run(ServicesToRun);
		}

        private void InitializeComponent()
        {
            this.ServiceName = LTSysDef.DataManager.WindowsServiceServiceName;
        }

		/// <summary>
		/// Dispose methods.
		/// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
		/// <summary>
		/// 開始
		/// </summary>
		protected override void OnStart(string[] args)
		{
            startedPorts = new ArrayList();
            int[] ports = PortDirectoryHandler.GetPorts();
            for(int i=0; i<ports.Length; i++){
                // The port directory is DataRootDirectory combined with the service name built
                // from the port, and its parent's full path is passed to MLBody as the data root.
                string portDirectory = Path.Combine(DataRootDirectory, PortDirectoryHandler.CreateListTeiServiceName(ports[i]));
                DirectoryInfo di = new DirectoryInfo(portDirectory);
                string dataRootDirectory = di.Parent.FullName;
                startedPorts.Add(new MLBody(portDirectory, dataRootDirectory, ports[i]));
            }
            // ポート８０４８で待ち受けます。
            RemotingChannel.Start(8048);
		}

        // スレッドの実体。
        private void ServiceStopWaiter(){
            foreach(MLBody mlb in startedPorts){
                mlb.stopServer();
            }
            // A fresh empty list is left behind, so a later stop pass has nothing to stop.
            startedPorts = new ArrayList();
        }

		/// <summary>
		/// 止める
		/// </summary>
		protected override void OnStop()
		{
            Verbose.WriteLine("dying");
            RemotingChannel.Stop();
            // ここで、たすきを、受け渡さずんば あるまい。
            Thread waiter = new Thread(new ThreadStart(ServiceStopWaiter));
            waiter.Start();
            // 価値ある死を求めて。
            while(true){
                // OnStop returns only after the waiter thread has stopped every MLBody, checking
                // once per second.
                if (!waiter.IsAlive)
                    break;
                Thread.Sleep(1000);
            }
        }

   } // クラス ListTeiService
} // ML35 名前空間
