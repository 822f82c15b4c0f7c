using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ML35
{
	/// <summary>
	/// プロジェクト インストーラ クラスです
	/// </summary>
	[RunInstaller(true)]
	public partial class ProjectInstaller : System.Configuration.Install.Installer
	{
		public ProjectInstaller()
		{
			// この呼び出しは、Windows.Forms/コンポーネント デザイナで必要です。
			InitializeComponent();

			// プロジェクトのインストーラの追加初期化メソッドを呼び出す場合は、
			// InitializeComponent メソッドの呼び出し後に記述してください。
			serviceInstaller1.DisplayName = "List-Tei Ver4";
			serviceInstaller1.ServiceName = "ListTei4";	// サービス名
		}

		/// <summary> 
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new ServiceProcessInstaller();
			this.serviceInstaller1 = new ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.DisplayName = "List-Tei Ver4";
			this.serviceInstaller1.ServiceName = "ListTei4";	// サービス名
			this.serviceInstaller1.StartType = ServiceStartMode.Automatic;	// OSの起動時に自動立ち上げ
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new Installer[] {
															this.serviceProcessInstaller1,
															this.serviceInstaller1});

		}
	}
}
