/*
 * Wraps one BasicInfo record, a UIDB file read through the mldef.uischema schema, and answers
 * typed queries on it: yes/no flags, text properties, the SMTP server list and the administrator's
 * login. The constructor loads the schema before the record, because the UIDB is built from it.
 * The record's LEVEL value is copied into Schema.Level at load and again after every save through
 * updateDone.
 */
using System;
using ListTeiPublicDatatypes;
using UISchema;
using LTUtil;
using LTSysDef;

using System.Collections;
using System.IO;

namespace DataHandlerV4
{
	public class BasicInfoDataBase
	{
		const string schemaFileName = "mldef.uischema";
		private string paramDirectory;
		public readonly UISchema.UISchemaHolder Schema;
		
		private UISchema.UIDB db;

		public UIDB GetDB ()
		{
			return db;
		}

		/// <summary>
		/// The ID is the record file's name up to its first dot, so "myml.basicinfo.ml4" (the shape
		/// FileLayoutManagerForML.GetBasicInfoFileName builds) gives "myml". A name with no dot
		/// raises LTFatalErrorException.
		/// </summary>
		public string IDName {
			get {
				string dbFileName = System.IO.Path.GetFileName (db.TargetDBFullPath);
				int pos = dbFileName.IndexOf ('.');
				if (pos < 0)
					throw new LTSysDef.LTFatalErrorException (dbFileName + "は正しいBasicInfoファイルのファイル名ではありません。");
				return dbFileName.Substring(0,pos);
			}
		}
		/// <summary>
		/// Field keys are upper-cased before lookup. The field must be a checkbox, otherwise the
		/// cast throws InvalidCastException.
		/// </summary>
		public bool YesNoProperty (string propName)
		{
			UISchema.UIDBField f = db[propName.ToUpper()];
			return ((UISchema.UIDBFieldCheckBox)f).Value;
		}
		
		public bool CheckFlagDontCreateLogDirectory ()
		{
			return YesNoProperty ("dontcreatelogdirectory");
		}
		public bool IsLogBrowsingEnabled ()
		{
			return YesNoProperty("logenabled") && !YesNoProperty ("dontcreatelogdirectory");
		}

		public string GetProperty (string propName)
		{
			return db[propName.ToUpper()].GetValueByString ();
		}
		public void UpdateField (string name,UISchema.UIDBField val)
		{
			db[name.ToUpper()] = val;
		}
		public void Update ()
		{
			db.Update ();
		}
		/// <summary>
		/// Each line of the SMTPSERVERS text becomes one entry, blank lines included.
		/// </summary>
		public ArrayList GetSMTPServerList ()
		{
			StringReader st = new StringReader (GetProperty ("SMTPSERVERS"));
			ArrayList ret = new ArrayList ();
			for(;;){
				string line = st.ReadLine ();
				if (line == null)
					break;
				ret.Add (line);
			}
			return ret;
		}
		/// <summary>
		/// The admin ID is compared case-insensitively and the password exactly.
		/// </summary>
		public bool ValidateAdmin (string id,string password)
		{
			return 
				GetProperty ("mladmin").ToUpper () == id.ToUpper () &&
				GetProperty ("mladminpassword") == password;
		}
		private void updateDone (object sender, UpdateDoneEventArgs e)
		{
			int level = int.Parse (db["LEVEL"].GetValueByString());
			Schema.Level = level;
		}
		public BasicInfoDataBase (string dbFullPath,string paramDirectory,string schemaDirectory)
		{
			this.paramDirectory = paramDirectory;
			string schemaFullPath = System.IO.Path.Combine(schemaDirectory,schemaFileName);
			string fullpath = dbFullPath;
			try {
				System.Xml.XmlTextReader xt = new System.Xml.XmlTextReader (schemaFullPath);
				Schema = new UISchema.UISchemaHolder (xt);
			} catch (Exception e){
				FatalErrorManager.Report (e.ToString() + ": " + schemaFullPath + "の読み込み中に例外が発生しました。");
			}
			try {
				db = new UISchema.UIDB (Schema,null,fullpath);
				db.UpdateDone += new UpdateDoneEventHandler(updateDone);
				int level = int.Parse (db["LEVEL"].GetValueByString());
				Schema.Level = level;
			} catch (Exception e) {
				FatalErrorManager.Report(e.ToString() + ": " + fullpath + "の読み込み中に例外が発生しました。");
			}
		}
	}
}
