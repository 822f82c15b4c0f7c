using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ML35
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {	// インストールに際しての はなし
        public ProjectInstaller()
        {
            components = null;

            // この呼び出しは、Windows.Forms フォーム デザイナで必要です。
            InitializeComponent();

            serviceInstaller1.DisplayName = "List-Tei Ver4";
            serviceInstaller1.ServiceName = "ListTei4";
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "List-Tei Ver4";
            this.serviceInstaller1.ServiceName = "ListTei4";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
