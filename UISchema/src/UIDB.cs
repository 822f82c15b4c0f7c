/*
 * Stores per-user UI settings as typed fields, saves them to an XML file, and falls back to
 * defaults when a field has no stored value. UIDBField.CreateUIDBField turns a name and its string
 * form into the subclass chosen by the schema entry's type. UIDB uses it both when loading the
 * file and when building defaults. A UIDB keeps only explicitly registered values in its table;
 * reads try that table, then an optional chained default UIDB, then the schema's initial value.
 * Update writes the table through a temporary file and raises UpdateDone afterwards.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;

using LTSysDef;
using LTUtil;
using ListTeiPublicExceptions;

namespace UISchema
{
	/// <summary>
	/// 型付けされたデータ(UIDBField)の文字列表現に対し、登録時に特殊な処理を行うことができるように
	/// するクラス
	/// </summary>
	public abstract class UIDBField
	{
		public readonly string Name;

		public abstract string GetValueByString();

		public static bool StringToBool(string s)
		{
			// Comparison uses the trimmed, lower-cased text, so " Checked " counts as true; a null
			// argument fails at Trim.
			switch(s.Trim().ToLower())
			{
				case "": case "0":
					return false;

				case "1": case "checked": case "dummy":
					return true;

				default:
					// Anything else goes to bool.Parse on the original string, which is how
					// "True"/"False" written by UIDBFieldCheckBox are read back. Example: "True"
					// lower-cases to "true", matches no case, and bool.Parse gives true; text it
					// cannot parse throws FormatException.
					return bool.Parse(s);
			}
		}

		public static UIDBField CreateUIDBField(UISchemaHolder schema, string name, 
			string val, bool isDefaultValue)
		{
			// Schema keys are upper-cased when the schema is loaded and the lookup is
			// case-sensitive, so name must already be in that form.
			PropertyEntry theEntry = schema[name];
			if(theEntry == null) 
			{
				throw new SchemaErrorException("Found Unknown Field Name: " + name);
			}
			switch(theEntry.Type)
			{
				case EUIDataType.Text:
					return new UIDBFieldText(val);
				case EUIDataType.Password:
					return new UIDBFieldPassword(val);
				case EUIDataType.TextArea:
					return new UIDBFieldTextArea(val);
				case EUIDataType.MailAddress:
					// isDefaultValue only matters here, where it lets an empty default skip
					// address validation.
					return new UIDBFieldMailAddress(val, isDefaultValue);
				case EUIDataType.CheckBox:
					// The check box is the one type not kept as text, so its string is converted
					// before construction.
					return new UIDBFieldCheckBox(StringToBool(val));
				default:
					throw new SchemaErrorException("Found Unknown Type: " + name);
			}
		}
		
		public static UIDBField CreateUIDBField(UISchemaHolder schema, string name, string val)
		{
			return CreateUIDBField(schema, name, val, false);
		}

	}

	/// <summary>
	/// 文字列スタイルのフィールド
	/// </summary>
	public class UIDBTextStyle : UIDBField
	{
		public string Value;

		public override string GetValueByString()
		{
			return Value;
		}
		
		public UIDBTextStyle(string initialValue)
		{
			Value = initialValue;
		}
	}

	public class UIDBFieldText : UIDBTextStyle
	{
		public UIDBFieldText(string initialValue) : base(initialValue) {}
	}

	public class UIDBFieldMailAddress : UIDBTextStyle
	{
		private void checkInitialValue(string initialValue)
		{
			// Validation runs in the constructor, so an address that fails it never becomes a
			// UIDBFieldMailAddress instance.
			if(!RFC2822.ValidateMailAddress(initialValue))
			{
				throw new LTArgumentException("[" + initialValue + "] は" +
					"正しい電子メールアドレスではありません。");
			}
		}

		public UIDBFieldMailAddress(string initialValue, bool isDefaultValue) : base(initialValue)
		{
			// Only an empty schema default is exempt; a non-empty default and every user-supplied
			// value must still validate.
			if(isDefaultValue && initialValue.Length==0)
			{
				return;
			}
			checkInitialValue(initialValue);
		}

		public UIDBFieldMailAddress(string initialValue) : base(initialValue) 
		{
			checkInitialValue(initialValue);
		}
	}

	public class UIDBFieldPassword : UIDBTextStyle
	{
		public UIDBFieldPassword(string initialValue) : base(initialValue) {}
	}
	public class UIDBFieldTextArea : UIDBTextStyle
	{
		public UIDBFieldTextArea(string initialValue) : base(initialValue) {}
	}

	public class UIDBFieldCheckBox : UIDBField
	{
		public bool Value;

		public override string GetValueByString()
		{
			// Produces "True" or "False", the form save writes and StringToBool accepts on reload.
			return Value.ToString();
		}

		/// <param name="initialValue">初期値</param>
		public UIDBFieldCheckBox(bool initialValue)
		{
			Value = initialValue;
		}
	}

	public class UpdateDoneEventArgs : EventArgs
	{
		public readonly string FullPath;
		public UpdateDoneEventArgs(string fullPath)
		{
			this.FullPath = fullPath;
		}
	}
	public delegate void UpdateDoneEventHandler(object sender, UpdateDoneEventArgs e);

	/// <summary>
	/// UIデータベース(User Interface DataBase)を扱うクラス。 
	/// XMLファイルにユーザーの入力を保存し、実際の値と初期値を返却する 
	/// </summary>
	public class UIDB
	{
		/// <summary>
		/// Public and mutable: the constructor and save both build their XPath prefix and element
		/// names from it, so a change after loading affects the next save.
		/// </summary>
		public string NamespaceURI="http://www.sellavio.co.jp/xmlns/UIDB";
		/// <summary>
		/// May be null; when present, its values are consulted before the schema's initial values.
		/// </summary>
		private UIDB defaultDB;
		private UISchemaHolder schema;
		/// <summary>
		/// Maps field name to UIDBField and holds only values registered for this database, never
		/// defaults.
		/// </summary>
		private Hashtable fields=new Hashtable();
		private string targetDBFullPath;

		#region UpdateDone
		public event UpdateDoneEventHandler UpdateDone;
		#endregion

		public string TargetDBFullPath
		{
			get { return targetDBFullPath; }
		}

		private string getDefaultValueFromSchema(string name)
		{
			PropertyEntry theEntry = schema[name];
			if(theEntry == null) return null;
			return theEntry.InitialValue;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="schema">スキーマ</param>
		/// <param name="defaultDB">デフォルト値データベース</param>
		/// <param name="targetDBFullPath">保存先データベースのフルパス</param>
		public UIDB(UISchemaHolder schema, UIDB defaultDB, string targetDBFullPath)
		{
			this.schema = schema;
			this.defaultDB = defaultDB;
			this.targetDBFullPath = targetDBFullPath;
		
			// A missing file is not an error: the database starts empty and every read falls back
			// to defaults.
			if(!File.Exists(targetDBFullPath)) return;
			XmlDocument doc = DOMLoad.FromFile(targetDBFullPath);
			XmlNamespaceManager nsmgr=new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("db", NamespaceURI);
			// Each field element needs name and value children; the "db" prefix is bound to
			// NamespaceURI just above.
			XmlNodeList theNodes = doc.SelectNodes("//db:field", nsmgr);
			foreach(XmlNode theNode in theNodes)
			{
				string name = theNode.SelectSingleNode("db:name", nsmgr).InnerText;
				string val = theNode.SelectSingleNode("db:value", nsmgr).InnerText;
				// Password values pass through Scanty.Encode in save and Scanty.Decode here, so
				// both sides must change together.
				if(schema[name].Type == EUIDataType.Password) 
					val = Scanty.Decode(val);

				// Loaded values are built without the default flag, so stored mail addresses get
				// no exemption for an empty value; a failed validation aborts loading.
				fields[name] = UIDBField.CreateUIDBField(schema, name, val);
			}
		}

		/// <summary>fullPath で指定されたパスにファイルを保存</summary>
		private void save(string fullPath)
		{
			XmlTextWriter dw = new XmlTextWriter(fullPath, System.Text.Encoding.UTF8);
			try
			{
				dw.WriteStartDocument();

				dw.WriteStartElement("UIDB", NamespaceURI);
				dw.WriteWhitespace("\r\n");

				//Iterate through all keys to store the data
				foreach(string key in fields.Keys)
				{
					// Hashtable enumeration order is unspecified, so field order in the file need
					// not match insertion or schema order.
					dw.WriteStartElement("field", NamespaceURI);
					dw.WriteElementString("name", NamespaceURI, key);

					string val = ((UIDBField)fields[key]).GetValueByString();
					if(schema[key].Type == EUIDataType.Password) 
						val = Scanty.Encode(val);
					dw.WriteElementString("value", NamespaceURI, val);
					dw.WriteEndElement();
					dw.WriteWhitespace("\r\n");
				}
				dw.WriteEndElement();
				dw.WriteEndDocument();
			}
			finally
			{
				dw.Close();
			}
		}

		/// <summary>UpdateDone イベントを発生</summary>
		protected virtual void OnUpdateDone()
		{
			if(UpdateDone != null)
			{
				UpdateDone(this, new UpdateDoneEventArgs(targetDBFullPath));
			}
		}

		/// <summary>スレッドセーフな保存</summary>
		public void Update()
		{
			// lock(this) only serializes Update calls on this instance; other UIDB objects
			// pointing at the same path are not coordinated.
			lock(this)
			{
				// Example: settings.xml gives settings.tmp and settings.bak next to it.
				string temp_path = Path.ChangeExtension(targetDBFullPath, "tmp");
				string bak_path = Path.ChangeExtension(targetDBFullPath, "bak");
				// Writing the full content to the temporary file first means a failed write leaves
				// the current file untouched.
				save(temp_path);
	
				// File.Move throws when the destination exists, so the old backup is deleted and
				// the current file moved aside before the new file takes its name; the previous
				// content survives as the .bak file.
				if(File.Exists(bak_path)) File.Delete(bak_path);
				if(File.Exists(targetDBFullPath)) File.Move(targetDBFullPath, bak_path);
				File.Move(temp_path, targetDBFullPath);

				// Raised inside the lock, so handlers finish before another Update on this
				// instance can start.
				OnUpdateDone();
			}
		}

		/// <remarks>指定された名前の UIField のデフォルト値を返す</remarks>
		public UIDBField GetDefaultValue(string name)
		{
			if(defaultDB != null)
			{
				// The default database's indexer applies its own chain (its table, its defaultDB,
				// its schema), so defaults can be layered several deep.
				UIDBField theField = defaultDB[name];
				if(theField != null) return theField;
			}
			
			// The schema's initial value is used whatever IsDynamicDefault says; for entries
			// loaded from the schema file it is null only when the name is unknown.
			string initialValue = getDefaultValueFromSchema(name);
			if(initialValue != null)
			{
				// Built as a default so that an empty initial mail address is accepted.
				UIDBField directField = UIDBField.CreateUIDBField(schema, name, initialValue, true);
				if(directField != null) return directField;
			}

			throw new SchemaErrorException("Found Unknown Field Name: " + name);
		}

		/// <param name="name">UIField の名前</param>
		/// <returns>指定された UIField に対して値が登録されているかどうか</returns>
		public bool IsDefaultValue(string name)
		{
			// True when this database has no entry of its own, even if the chained default
			// database holds one.
			return fields[name] == null;
		}

		/// <summary>
		/// 登録された UIField の値を削除する。登録されなかった場合はデフォルト値が有効となる。
		/// </summary>
		/// <param name="name">UIField の名前</param>
		public void RemoveRecord(string name)
		{
			PropertyEntry entry = schema[name];
			// Refuses removal when the default would fail mail validation, since a read after
			// removal would have to build a field from that default; an empty default is read.
			if(entry.Type == EUIDataType.MailAddress && entry.InitialValue != "" &&
				!RFC2822.ValidateMailAddress(entry.InitialValue))
			{
				throw new LTArgumentException("デフォルト値が電子メールアドレスとして不適切であるため、" + 
					"現在のレコード(データ)を削除できません。");
			}
			// Removing a name that was never registered leaves the table unchanged.
			fields.Remove(name);
		}

		/// <remarks>指定された名前の UIField の値を取得または設定する</remarks>
		public UIDBField this[string name]
		{
			get 
			{
				//登録された値
				UIDBField registeredValue = (UIDBField)fields[name];
				// A registered value always wins over defaults; the getter never returns null,
				// because GetDefaultValue either returns a field or throws.
				if(registeredValue != null) return registeredValue;

				//登録された値が無い場合
				return GetDefaultValue(name);
			}
			set
			{
				PropertyEntry schemaEntry = schema[name];
				if(schemaEntry == null) throw new SchemaErrorException("Found Unknown Field Name: " + name);
				// Only the name is checked against the schema; the change stays in memory until
				// Update writes it.
				fields[name] = value;
			}
		}
	}
}
