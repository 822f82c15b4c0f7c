/*
 * Holds one port's settings in the systemdef record, a UIDB file read through systemdef.uischema,
 * and exposes them as typed values: integer limits with fallbacks, the super-admin login, SMTP
 * servers and the default host name. It also appends outgoing mail to the port-wide etcoutbox
 * file. If the schema fails to load, the constructor reports and returns with db left null.
 */
using System;
using System.Net;
using System.Collections;
using System.IO;

using LTSysDef;

namespace DataHandlerV4
{
	/// <summary>
	/// あるポートにおける管理用のパラメータ
	/// </summary>
	public class OnePortDataBase
	{
		public const string schemaFileName = "systemdef.uischema";
		private FileLayoutManagerForPort fileLayout;
		public readonly int Port;
		public readonly UISchema.UISchemaHolder Schema;
		
		private UISchema.UIDB db;
		
		public string GetProperty (string name)
		{
			return db[name.ToUpper()].GetValueByString ();
		}
		public bool YesNoProperty (string propName)
		{
			UISchema.UIDBField f = db[propName.ToUpper()];
			return ((UISchema.UIDBFieldCheckBox)f).Value;
		}
		public void UpdateField (string name,UISchema.UIDBField val)
		{
			db[name.ToUpper()] = val;
		}
		
		/// <summary>
		/// Falls back in three steps: the stored field, then the schema's InitialValue, then
		/// hardCodedDefault. Each step is passed only after a FormatException is reported;
		/// OverflowException is not caught. For example, INTERVAL holding abc with an initial value
		/// of 5 gives 5.
		/// </summary>
		private int queryIntValue (string name,int hardCodedDefault)
		{
			try {
				return int.Parse (db[name].GetValueByString());
			} catch (FormatException e){
				FatalErrorManager.Report(e.ToString () + ": フィールド" + name +"の値を整数に変換できません。");
			}
			try {
				return int.Parse (Schema[name].InitialValue);
			} catch (FormatException e){
				FatalErrorManager.Report(e.ToString () + ": フィールド" + name +"のデフォルト値を整数に変換できません。");
			}
			return hardCodedDefault;
		}
		public int PollingInterval ()
		{
			return queryIntValue ("INTERVAL",3);
		}
		public int MaxSessions ()
		{
			return queryIntValue ("MAXSESSIONS",32);
		}
		public int HttpdTimeout ()
		{
			return queryIntValue ("HTTPDTIMEOUT",60);
		}
		public int MailServerTimeout ()
		{
			return queryIntValue ("MAILSERVERTIMEOUT",60);
		}
		public IDPass GetSuperAdminIDAndPassword ()
		{
			IDPass idpass;
			idpass.ID = db["ADDRESS"].GetValueByString();
			idpass.Password = db["PASSWORD"].GetValueByString();
			return idpass;
		}
		public void SetSuperAdminAddressAndPassword (IDPass idpass)
		{
			// ADDRESS and PASSWORD are replaced and saved under one lock, so the pair is written
			// together.
			lock (this){
				db["ADDRESS"] = UISchema.UIDBField.CreateUIDBField(Schema ,"ADDRESS",idpass.ID);
				db["PASSWORD"] = UISchema.UIDBField.CreateUIDBField(Schema,"PASSWORD",idpass.Password);
				db.Update();
			}
		}
		public ArrayList GetSMTPServerList ()
		{
			StringReader st = new StringReader (GetProperty ("SMTPSERVERS"));
			ArrayList ret = new ArrayList ();
			for(;;){
				string line = st.ReadLine ();
				if (line == null)
					break;
				// Unlike BasicInfoDataBase.GetSMTPServerList, whitespace-only lines are dropped,
				// so a blank line between two servers still yields two entries.
				if (line.Trim().Length > 0)
					ret.Add (line);
			}
			return ret;
		}
		public void Update ()
		{
			db.Update ();
		}
		public string DefaultHostName {
			get {
				string hostname = GetProperty ("DEFAULTHOSTNAME").Trim();
				// A blank DEFAULTHOSTNAME falls back to a DNS lookup of the local machine's name.
				if (hostname.Length == 0){
					IPHostEntry iphostinfo = Dns.GetHostByName (Dns.GetHostName ());
					return iphostinfo.HostName;
				} else
					return hostname;
			}
		}
		public UISchema.UIDB GetDB ()
		{
			return db;
		}
		public void AppendGeneralEtcOutbox (LTUtil.InetMail mail)
		{
			lock(this){
				// Opens the file for append with FileShare.None inside the instance lock, so each
				// mail from this object is written whole before the next append starts.
				FileStreamWithWait etcOutbox = new FileStreamWithWait(
				    fileLayout.GetOtherEtcOutboxFileName(),
				    FileMode.Append,
				    FileAccess.Write,
				    FileShare.None);
				try {
					StreamWriter swriter =
						new StreamWriter (etcOutbox.BaseStream,
						                  LTUtil.MyEncoding.GetEncoding("ISO-8859-1"));
					// Each mail is followed by a dot and CRLF, the terminator also used by SMTP
					// DATA.
					mail.ToTransferSafeInetMail ().Write (swriter,true);
					swriter.Write (".");
					swriter.Write ("\r\n");
					swriter.Close ();
				} finally {
					// Closing the StreamWriter already closes the base stream; this close also
					// runs when writing throws.
					etcOutbox.BaseStream.Close ();
				}
			}
		}
		public OnePortDataBase (int port,FileLayoutManagerForPort fileLayout,string schemaDirectory)
		{
			this.fileLayout = fileLayout;
			this.Port = port;
			string schemaFullPath = System.IO.Path.Combine (schemaDirectory,schemaFileName);
			string fullpath = System.IO.Path.Combine (fileLayout.BaseDirectory,fileLayout.GetSystemDefFileName ());
			try {
				System.Xml.XmlTextReader xt = new System.Xml.XmlTextReader (schemaFullPath);
				Schema = new UISchema.UISchemaHolder (xt);
			} catch (Exception e){
				FatalErrorManager.Report (e.ToString() + ": " + schemaFullPath + "の読み込み中に例外が発生しました。");
				return;
			}
			try {
				db = new UISchema.UIDB (Schema,null,fullpath);
			} catch (Exception e) {
				FatalErrorManager.Report(e.ToString() + ": " + fullpath + "の読み込み中に例外が発生しました。");
			}
		}
	}
}
