using System.Collections;
using System.ServiceProcess;
using System.Configuration.Install;
using LTSysDef;
using LTEngine;
using LTUtil;
using RemotingGateway;

namespace ML35
{
	public partial class ListTeiService : System.ServiceProcess.ServiceBase
	{
		public ListTeiService()
		{
			// この呼び出しは、Windows.Forms/Component デザイナで必要です。
			InitializeComponent();

			FatalErrorManager.SetMethod(EFatalErrorMethod.LogAndKill);
			LTUtil.Verbose.Enable = false;
		}

		static void Main(string[] argv)
		{
			ServiceBase[] ServicesToRun;
	
			// More than one user Service may run within the same process. To add
			// another service to this process, change the following line to
			// create a second service object.
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new ListTeiService() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// ListTeiService
			// 
			this.ServiceName = "ListTei4";
		}

		/// <summary> 
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		protected override void OnStart(string[] args)
		{
			startedPorts = new ArrayList();

			int[] PortList = PortDirectoryHandler.GetPorts();
			foreach (int port in PortList)
			{
				string path = System.IO.Path.Combine(DataRootDirectory, PortDirectoryHandler.CreateListTeiServiceName(port));
				string owner = new System.IO.DirectoryInfo(path).Parent.FullName;
				startedPorts.Add(new ML3Body(path, owner, port));
			}

			RemotingChannel.Start(8048);

		}

		private void ServiceStopWaiter()
		{
			foreach (ML3Body body in startedPorts)
			{
				body.stopServer();
			}
			startedPorts = new ArrayList();
		}

		protected override void OnStop()
		{
			LTUtil.Verbose.WriteLine("dying");

			RemotingChannel.Stop();

			// スレッドの作成
			System.Threading.Thread WaiterThread
				= new System.Threading.Thread(new System.Threading.ThreadStart(ServiceStopWaiter));
			WaiterThread.Start();


			while (true)
			{
				if (WaiterThread.IsAlive == false)
				{
					break;
				}

				System.Threading.Thread.Sleep(1000);
			}
		}
	}
}
