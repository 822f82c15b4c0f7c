using System.Collections;

namespace ML35
{
	public partial class ListTeiService : System.ServiceProcess.ServiceBase
	{
		/// <summary> 
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// One MLBody per port folder, started by OnStart and stopped by OnStop.
		/// </summary>
		private ArrayList startedPorts;

		/// <summary>
		/// The folder that holds the LTPort[n] folders.
		/// </summary>
		private string DataRootDirectory
		{
			get { return new LTSysDef.DataManager().DataRootDirectory.FullName; }
		}
	}
}
