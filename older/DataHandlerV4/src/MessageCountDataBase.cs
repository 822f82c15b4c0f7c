/*
 * Keeps the last assigned message number in the COUNTER field of a UIDB file at the layout's
 * counter path. The value is re-read from the record on every access, and each assignment saves at
 * once. PeekNextMessageCount computes the next number without storing it, while
 * ReserveMessageCount stores and returns it.
 */
using System;

namespace DataHandlerV4
{
	/// <summary>
	/// 最後に割り当てたメッセージ番号を管理する。
	/// </summary>
	public class MessageCountDataBase
	{
		public const string schemaFileName = "counter.uischema";
		private UISchema.UISchemaHolder schema;
		
		private UISchema.UIDB db;
		
		public MessageCountDataBase (string mlid,FileLayoutManagerForML layout,string schemaDirectory)
		{
			string schemaFullPath = System.IO.Path.Combine(schemaDirectory,schemaFileName);
			string fullpath = layout.GetCounterFileName();
			try {
				System.Xml.XmlTextReader xt = new System.Xml.XmlTextReader (schemaFullPath);
				schema = new UISchema.UISchemaHolder (xt);
			} catch (Exception e){
				LTSysDef.FatalErrorManager.Report (e.ToString() + ": " + schemaFullPath + "の読み込み中に例外が発生しました。");
			}
			try {
				db = new UISchema.UIDB (schema,null,fullpath);
			} catch (Exception e) {
				LTSysDef.FatalErrorManager.Report(e.ToString() + ": " + fullpath + "の読み込み中に例外が発生しました。");
			}

		}
		/// <summary>
		/// The stored text must parse as an int, otherwise int.Parse throws FormatException.
		/// </summary>
		private int messageCount {
			get {
				string i = db["COUNTER"].GetValueByString();
				return int.Parse(i);
			}
			set {
				db["COUNTER"] = UISchema.UIDBField.CreateUIDBField(schema,"COUNTER",value.ToString());
				db.Update();
			}
		}
		public void SetMessageCount (int count)
		{
			messageCount = count;
		}
		public int PeekNextMessageCount(bool isRegisted)
		{
			// The next number comes from ListTeiLicense3.countUp, given the current count and
			// isRegisted.
			int newcount = LTUtil.ListTeiLicense3.countUp(messageCount,isRegisted);
			return newcount;
		}
		public int ReserveMessageCount(bool isRegisted)
		{
			int newcount = LTUtil.ListTeiLicense3.countUp(messageCount,isRegisted);
			messageCount = newcount;
			return newcount;
		}
		public int LastCount ()
		{
			return messageCount;
		}
	}
}
