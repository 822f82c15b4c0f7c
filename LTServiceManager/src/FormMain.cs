/*
 * Main window that lists the ports known to LTSysDef.PortDirectoryHandler and starts or stops the
 * one Windows service named by LTSysDef.DataManager. Most actions end in update(), which first
 * rebuilds the port list, then sets the buttons from the service state, then asks a running
 * service for its version over .NET remoting. Creating and deleting ports is enabled only while
 * the service is stopped, and all four service and port buttons are disabled when the service is
 * not installed. Each action looks the service up afresh and disposes the controller it got.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace LTServiceManager
{
	public class FormMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Used both as the window title and as the caption of every message box.
		/// </summary>
		public const string MyName = "List-Tei Service Manager";

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListBox listBoxService;
		private System.Windows.Forms.Button buttonStart;
		private System.Windows.Forms.Button buttonStop;
		private System.Windows.Forms.Button buttonCreate;
		private System.Windows.Forms.Button buttonDelete;
		private System.Windows.Forms.Button buttonExit;
		private System.Windows.Forms.Button buttonRefresh;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label labelServiceStatus;
		private System.Windows.Forms.Button buttonDebug;
		private System.Windows.Forms.Label labelVersionString;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FormMain()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで書き換えないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.listBoxService = new System.Windows.Forms.ListBox();
			this.buttonStart = new System.Windows.Forms.Button();
			this.buttonStop = new System.Windows.Forms.Button();
			this.buttonCreate = new System.Windows.Forms.Button();
			this.buttonDelete = new System.Windows.Forms.Button();
			this.buttonExit = new System.Windows.Forms.Button();
			this.buttonRefresh = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.labelServiceStatus = new System.Windows.Forms.Label();
			this.buttonDebug = new System.Windows.Forms.Button();
			this.labelVersionString = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(126, 12);
			this.label1.TabIndex = 1;
			this.label1.Text = "作成済りすと亭ポート(&L):";
			// 
			// listBoxService
			// 
			this.listBoxService.ItemHeight = 12;
			this.listBoxService.Location = new System.Drawing.Point(8, 56);
			this.listBoxService.Name = "listBoxService";
			this.listBoxService.Size = new System.Drawing.Size(264, 64);
			this.listBoxService.TabIndex = 2;
			this.listBoxService.SelectedIndexChanged += new System.EventHandler(this.listBoxService_SelectedIndexChanged);
			// 
			// buttonStart
			// 
			this.buttonStart.Location = new System.Drawing.Point(8, 192);
			this.buttonStart.Name = "buttonStart";
			this.buttonStart.Size = new System.Drawing.Size(264, 23);
			this.buttonStart.TabIndex = 4;
			this.buttonStart.Text = "りすと亭サービスの開始(&S)";
			this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
			// 
			// buttonStop
			// 
			this.buttonStop.Location = new System.Drawing.Point(8, 224);
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.Size = new System.Drawing.Size(264, 23);
			this.buttonStop.TabIndex = 5;
			this.buttonStop.Text = "りすと亭サービスの停止(&T)";
			this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
			// 
			// buttonCreate
			// 
			this.buttonCreate.Location = new System.Drawing.Point(8, 8);
			this.buttonCreate.Name = "buttonCreate";
			this.buttonCreate.Size = new System.Drawing.Size(264, 23);
			this.buttonCreate.TabIndex = 0;
			this.buttonCreate.Text = "新規ポートの作成(&C)";
			this.buttonCreate.Click += new System.EventHandler(this.buttonCreate_Click);
			// 
			// buttonDelete
			// 
			this.buttonDelete.Location = new System.Drawing.Point(8, 128);
			this.buttonDelete.Name = "buttonDelete";
			this.buttonDelete.Size = new System.Drawing.Size(264, 23);
			this.buttonDelete.TabIndex = 6;
			this.buttonDelete.Text = "選択ポートの削除(R)";
			this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
			// 
			// buttonExit
			// 
			this.buttonExit.Location = new System.Drawing.Point(8, 288);
			this.buttonExit.Name = "buttonExit";
			this.buttonExit.Size = new System.Drawing.Size(264, 23);
			this.buttonExit.TabIndex = 7;
			this.buttonExit.Text = "終了(&X)";
			this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
			// 
			// buttonRefresh
			// 
			this.buttonRefresh.Location = new System.Drawing.Point(112, 256);
			this.buttonRefresh.Name = "buttonRefresh";
			this.buttonRefresh.Size = new System.Drawing.Size(160, 23);
			this.buttonRefresh.TabIndex = 3;
			this.buttonRefresh.Text = "最新の情報に更新(&F)";
			this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(8, 168);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(119, 12);
			this.label2.TabIndex = 8;
			this.label2.Text = "りすと亭サービスの状態:";
			// 
			// labelServiceStatus
			// 
			this.labelServiceStatus.Location = new System.Drawing.Point(136, 168);
			this.labelServiceStatus.Name = "labelServiceStatus";
			this.labelServiceStatus.Size = new System.Drawing.Size(136, 16);
			this.labelServiceStatus.TabIndex = 9;
			// 
			// buttonDebug
			// 
			this.buttonDebug.Location = new System.Drawing.Point(8, 256);
			this.buttonDebug.Name = "buttonDebug";
			this.buttonDebug.Size = new System.Drawing.Size(80, 24);
			this.buttonDebug.TabIndex = 10;
			this.buttonDebug.Text = "DEBUG";
			this.buttonDebug.Visible = false;
			this.buttonDebug.Click += new System.EventHandler(this.buttonDebug_Click);
			// 
			// labelVersionString
			// 
			this.labelVersionString.Location = new System.Drawing.Point(8, 320);
			this.labelVersionString.Name = "labelVersionString";
			this.labelVersionString.Size = new System.Drawing.Size(264, 16);
			this.labelVersionString.TabIndex = 11;
			// 
			// FormMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(278, 347);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																																	this.labelVersionString,
																																	this.buttonDebug,
																																	this.labelServiceStatus,
																																	this.label2,
																																	this.buttonRefresh,
																																	this.buttonExit,
																																	this.buttonDelete,
																																	this.buttonCreate,
																																	this.buttonStop,
																																	this.buttonStart,
																																	this.listBoxService,
																																	this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.Name = "FormMain";
			this.Text = MyName;
			this.Load += new System.EventHandler(this.FormMain_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Application.Run blocks until the form closes, and STAThread is required for Windows
			// Forms.
			Application.Run(new FormMain());
		}

		/// <summary>
		/// Rebuilding the items clears the selection, so SelectedIndex is -1 afterwards until the
		/// user picks a port again.
		/// </summary>
		private void updateList() {
			int[] ports = LTSysDef.PortDirectoryHandler.GetPorts();
			listBoxService.Items.Clear();
			foreach(int portNumber in ports) {
				listBoxService.Items.Add(new DisplayItem(portNumber));
			}
		}

		/// <summary>
		/// Compares service names exactly against the configured name and returns null when the
		/// service is not installed; the caller owns the returned controller and must dispose it.
		/// </summary>
		private System.ServiceProcess.ServiceController getListTeiServiceController() {
			System.ServiceProcess.ServiceController[] sca =
				System.ServiceProcess.ServiceController.GetServices();
			for(int i=0;i<sca.Length;i++) {
				if(sca[i].ServiceName == LTSysDef.DataManager.WindowsServiceServiceName) {
					return sca[i];
				}
			}
			return null;
		}

		private void updateButtonStatus() {
			System.ServiceProcess.ServiceController sc = getListTeiServiceController();
			if(sc==null) {
				buttonStart.Enabled = false;
				buttonStop.Enabled = false;
				buttonCreate.Enabled = false;
				buttonDelete.Enabled = false;
				labelServiceStatus.Text = "未登録";

				return;
			}
			try {
				// Start is offered only from Stopped and Stop only from Running, so a pending or
				// paused state disables both.
				buttonStart.Enabled = (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped);
				buttonStop.Enabled = (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running);
				// Port changes follow the Start button, so they need a stopped service, and Delete
				// also needs a selected item.
				buttonCreate.Enabled = buttonStart.Enabled;
				if(listBoxService.SelectedIndex>=0) {
					buttonDelete.Enabled = buttonStart.Enabled;
				}else{
					buttonDelete.Enabled = false;
				}
				// Shows the enum name, such as Running or Stopped.
				labelServiceStatus.Text = sc.Status.ToString();
			}finally{
				sc.Dispose();
			}
		}

		private void updateVersion() {
			System.ServiceProcess.ServiceController sc = getListTeiServiceController();
			if(sc==null) {
				labelVersionString.Text = "";
				return;
			}
			try {
				// Only a running service is asked, since the remoting endpoint is served by it.
				if(sc.Status == System.ServiceProcess.ServiceControllerStatus.Running) {
					try {
						// GetObject only builds a proxy and does not connect, so a failed
						// connection surfaces as a SocketException from GetVersionString.
						ListTeiAPI.Version ltv =
							(ListTeiAPI.Version)Activator.GetObject(typeof(ListTeiAPI.Version),
							"tcp://localhost:8048/LTVersion");
						labelVersionString.Text = ltv.GetVersionString();
					}catch(System.Net.Sockets.SocketException) {
						//cannot connect.
						labelVersionString.Text = "バージョン番号が取得できません。";
					}
				}else{
					labelVersionString.Text = "";
				}
			}finally{
				sc.Dispose();
			}
		}

		/// <summary>
		/// The list must be rebuilt before the buttons are set, so that Delete reflects the cleared
		/// selection.
		/// </summary>
		private void update() {
			updateList();
			updateButtonStatus();
			updateVersion();
		}

		private void FormMain_Load(object sender, System.EventArgs e)
		{
			// Fatal errors are routed to message boxes before update() first touches the service
			// and the port data.
			LTSysDef.FatalErrorManager.SetMethod(LTSysDef.EFatalErrorMethod.MESSAGE_BOX);
			update();
		}

		private void buttonExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void buttonStart_Click(object sender, System.EventArgs e)
		{
			System.ServiceProcess.ServiceController c = getListTeiServiceController();
			if(null==c) {
				MessageBox.Show("サービスが見つかりません。",MyName);
				return;
			}
			// The finally block restores the cursor and refreshes the window whether the start
			// succeeded, timed out or threw.
			Cursor.Current = Cursors.WaitCursor;
			try {
				c.Start();
				// The wait blocks the UI thread until the state is reached, or for 30 seconds
				// when the service falls back to stopped.
				c.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
			}catch(System.ServiceProcess.TimeoutException) {
				// Only the timeout from WaitForStatus is turned into a message; any other
				// exception from Start still runs the finally block and then propagates.
				MessageBox.Show("サービスを開始できませんでした。",MyName);
			}finally{
				c.Dispose();
				update();
				Cursor.Current = Cursors.Default;
			}
		}

		private void buttonStop_Click(object sender, System.EventArgs e)
		{
			System.ServiceProcess.ServiceController c = getListTeiServiceController();
			if(null==c) {
				MessageBox.Show("サービスが見つかりません。",MyName);
				return;
			}
			Cursor.Current = Cursors.WaitCursor;
			try {
				c.Stop();
				// This wait has no time limit, so the UI thread stays blocked until the service
				// reports Stopped.
				c.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
			}finally{
				c.Dispose();
				update();
				Cursor.Current = Cursors.Default;
			}
		}

		private void buttonDelete_Click(object sender, System.EventArgs e)
		{
			// Guards the call path even though the button is disabled without a selection.
			if(listBoxService.SelectedIndex<0) {
				MessageBox.Show("ポートが選択されていません。",MyName);
				return;
			}
			DialogResult yn = MessageBox.Show("本当に削除しますか?　削除した場合、そのポート番号で行われていたすべての機能は停止します。",MyName,MessageBoxButtons.YesNo);
			if(yn != DialogResult.Yes) {
				return;
			}
			// SelectedItem can be cast to DisplayItem because updateList adds only DisplayItem
			// objects.
			LTSysDef.PortDirectoryHandler.BackupPortFiles(((DisplayItem)listBoxService.SelectedItem).PortNumber);
			// Refreshing before the final message removes the port from the list while that
			// message is still open.
			update();
			MessageBox.Show("削除しました。削除されたファイルはりすと亭のデータディレクトリ下のdeletedディレクトリに移動しました。",MyName);
		}

		private void buttonCreate_Click(object sender, System.EventArgs e)
		{
			FormCreate f = new FormCreate();
			// ShowDialog blocks until the dialog closes, and the list is rebuilt however it was
			// closed.
			f.ShowDialog(this);
			update();
		}

		private void listBoxService_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Only the buttons need refreshing here, since Delete's state depends on whether an
			// item is selected.
			updateButtonStatus();
		}

		private void buttonRefresh_Click(object sender, System.EventArgs e)
		{
			update();
		}

		private void buttonDebug_Click(object sender, System.EventArgs e)
		{
			// The hidden DEBUG button repeats the Create action.
			FormCreate f = new FormCreate();
			f.ShowDialog(this);
			update();
		}
	}
}
