/*
 * Runs a dialog that makes a port folder under the data root, named by
 * PortDirectoryHandler.CreateListTeiServiceName. When a version-3 file path is given, it also
 * converts that file into the new folder. Before touching disk, the OK handler checks the port
 * number, rejects a port already created and checks that the file exists; progress from Upgrade is
 * shown in labelStatus.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace LTServiceManager
{
	/// <summary>
	/// Creates a new port folder "LTPort[n]" in the data directory, either empty or converted
	/// from a version-3 contents.ml3 through Upgrade.
	/// </summary>
	public class FormCreate : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelPort;
		private System.Windows.Forms.TextBox textBoxPort;
		private System.Windows.Forms.Label labelV3;
		private System.Windows.Forms.TextBox textBoxV3Contents;
		private System.Windows.Forms.CheckBox checkBoxMessageClear;
		private System.Windows.Forms.Label labelStatus;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public FormCreate()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.labelPort = new System.Windows.Forms.Label();
			this.textBoxPort = new System.Windows.Forms.TextBox();
			this.labelV3 = new System.Windows.Forms.Label();
			this.textBoxV3Contents = new System.Windows.Forms.TextBox();
			this.checkBoxMessageClear = new System.Windows.Forms.CheckBox();
			this.labelStatus = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			this.labelPort.Location = new System.Drawing.Point(8, 8);
			this.labelPort.Size = new System.Drawing.Size(264, 16);
			this.labelPort.Text = "ポート番号(&P):";
			this.textBoxPort.Location = new System.Drawing.Point(8, 24);
			this.textBoxPort.Size = new System.Drawing.Size(264, 19);
			this.labelV3.Location = new System.Drawing.Point(8, 52);
			this.labelV3.Size = new System.Drawing.Size(264, 16);
			this.labelV3.Text = "V3 の contents.ml3 から移行(&V):";
			this.textBoxV3Contents.Location = new System.Drawing.Point(8, 68);
			this.textBoxV3Contents.Size = new System.Drawing.Size(264, 19);
			this.checkBoxMessageClear.Location = new System.Drawing.Point(8, 92);
			this.checkBoxMessageClear.Size = new System.Drawing.Size(264, 20);
			this.checkBoxMessageClear.Text = "メッセージを初期化する(&M)";
			this.labelStatus.Location = new System.Drawing.Point(8, 116);
			this.labelStatus.Size = new System.Drawing.Size(264, 16);
			this.buttonOK.Location = new System.Drawing.Point(112, 140);
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(197, 140);
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.Text = "キャンセル";
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(280, 171);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.labelPort, this.textBoxPort, this.labelV3, this.textBoxV3Contents,
				this.checkBoxMessageClear, this.labelStatus, this.buttonOK, this.buttonCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Text = FormMain.MyName;
			this.ResumeLayout(false);
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			int port;
			if(!int.TryParse(textBoxPort.Text.Trim(), out port) || port <= 0 || port > 65535) {
				MessageBox.Show("ポート番号が正しくありません。", FormMain.MyName);
				return;
			}
			if(LTSysDef.PortDirectoryHandler.IsCreatedPortNumber(port)) {
				MessageBox.Show("ポート番号 " + port + " は作成済です。", FormMain.MyName);
				return;
			}
			string v3 = textBoxV3Contents.Text.Trim();
			if(v3.Length > 0 && !File.Exists(v3)) {
				MessageBox.Show(v3 + " が見つかりません。V3 の contents.ml3 のパスを指定して下さい。", FormMain.MyName);
				return;
			}
			string root = new LTSysDef.DataManager().DataRootDirectory.FullName;
			string target = Path.Combine(root, LTSysDef.PortDirectoryHandler.CreateListTeiServiceName(port));
			Cursor.Current = Cursors.WaitCursor;
			try {
				// The folder is created before conversion starts, so if the conversion fails the
				// folder stays and the dialog remains open.
				Directory.CreateDirectory(target);
				if(v3.Length > 0) {
					Upgrade u = new Upgrade(new UpdateStatus(showStatus));
					u.MessageClear = checkBoxMessageClear.Checked;
					u.Convert(port, u.CreateV3ContentsObject(v3), target, root, null);
				}
			}catch(Exception ex) {
				MessageBox.Show(ex.Message, FormMain.MyName);
				return;
			}finally{
				Cursor.Current = Cursors.Default;
			}
			// Closes the dialog with OK only after the folder and any conversion succeeded.
			DialogResult = DialogResult.OK;
		}

		private void showStatus(string msg)
		{
			labelStatus.Text = msg;
			// Repaints at once, since the conversion runs on the UI thread and the label would
			// otherwise not update until it ends.
			labelStatus.Refresh();
		}
	}
}
