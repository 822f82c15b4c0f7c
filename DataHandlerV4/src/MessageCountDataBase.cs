/*
 * Keeps a list's message counter in a UIDB file whose layout comes from counter.uischema in
 * schemaDirectory. Each read parses the COUNTER field, and each write stores it and calls Update
 * at once. A failure loading the schema or database is reported to FatalErrorManager rather than
 * rethrown, which leaves that field null.
 */
using System;
using System.IO;
using LTSysDef;
using LTUtil;
using UISchema;

namespace DataHandlerV4
{
	public class MessageCountDataBase
	{
		public const string schemaFileName = "counter.uischema";
		UISchemaHolder schema;
		UIDB db;
		public MessageCountDataBase(string mlid, FileLayoutManagerForML layout, string schemaDirectory)
		{
			string schemaName = Path.Combine(schemaDirectory, schemaFileName);
			string dbName = layout.GetCounterFileName();
			try
			{
				System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(schemaName);
				// With no resolver, external entities and DTDs named in the schema XML are not
				// fetched.
				reader.XmlResolver = null;
				schema = new UISchemaHolder(reader);
			}
			catch(Exception ex)
			{
				FatalErrorManager.Report(ex.ToString() + ": " + schemaName + "の読み込み中に例外が発生しました。");
			}
			try
			{
				db = new UIDB(schema, null, dbName);
			}
			catch(Exception ex)
			{
				FatalErrorManager.Report(ex.ToString() + ": " + dbName + "の読み込み中に例外が発生しました。");
			}
		}
		int messageCount
		{
			get
			{
				return int.Parse(db["COUNTER"].GetValueByString());
			}
			set
			{
				db["COUNTER"] = UISchema.UIDBField.CreateUIDBField(schema, "COUNTER", value.ToString());
				db.Update();
			}
		}
		public void SetMessageCount(int count)
		{
			messageCount = count;
		}
		public int PeekNextMessageCount(bool isRegisted)
		{
			// Peek computes the next number with ListTeiLicense3.countUp without storing it;
			// ReserveMessageCount stores the same result and returns it.
			int current = messageCount;
			int ret = ListTeiLicense3.countUp(current, isRegisted);
			return ret;
		}
		public int ReserveMessageCount(bool isRegisted)
		{
			int current = messageCount;
			int ret = ListTeiLicense3.countUp(current, isRegisted);
			messageCount = ret;
			return ret;
		}
		public int LastCount()
		{
			return messageCount;
		}
	}
}
