/*
 * Installs the service to run under the LocalSystem account with automatic start, taking its
 * service and display names from LTSysDef.DataManager.
 */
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

            // These are the same names InitializeComponent already assigned.
            serviceInstaller1.DisplayName = LTSysDef.DataManager.WindowsServiceDisplayName;
            serviceInstaller1.ServiceName = LTSysDef.DataManager.WindowsServiceServiceName;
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
            this.serviceInstaller1.DisplayName = LTSysDef.DataManager.WindowsServiceDisplayName;
            this.serviceInstaller1.ServiceName = LTSysDef.DataManager.WindowsServiceServiceName;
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
