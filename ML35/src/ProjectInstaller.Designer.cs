using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ML35
{
	/// <summary>
	/// プロジェクト インストーラ クラスです
	/// </summary>
	public partial class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary> 
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components;

		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;
	}
}
