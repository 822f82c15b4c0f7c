/*
 * Loads a UI schema document and turns each entry element into an immutable PropertyEntry holding
 * its level, type, label, description and default. The constructor parses everything at once. It
 * keys entries by upper-cased name in a hashtable and keeps the names in document order in a
 * separate list. GetGroupNames and GetEntryList walk that ordered list and hide entries whose
 * level is below the holder's Level field, which callers may change at any time. The indexer and
 * the enumerator bypass that filter.
 */
using System;
using System.Xml;
using System.Collections;

using ListTeiPublicExceptions;

namespace UISchema
{
	/// <summary>
	/// UISchema に含まれる UI のデータ型を指定
	/// </summary>
	/// <remarks>
	/// 新しく UI の型を追加する場合は、UISchemaHolder.parseUIDataType にも
	/// 対応する型の文字列表現を追加すべし(XmlSchema では文字列として登録されるため)
	/// </remarks>
	public enum EUIDataType
	{
		/// <summary>通常のテキスト</summary>
		Text,
		
		/// <summary>パスワード</summary>
		Password,

		/// <summary>チェックボックス</summary>
		CheckBox,

		/// <summary>複数行テキスト</summary>
		TextArea,

		/// <summary>電子メールアドレス</summary>
		MailAddress
	}

	/// <summary>個々の UIField に対して、その固有の属性を登録している情報</summary>
	public class PropertyEntry
	{
		/// <summary>
		/// この UIField が設定できるレベル。UISchemaHolder.Level に対して、この値以上の
		/// レベルのユーザーが設定することができる
		/// </summary>
		public readonly int Level;
		public readonly EUIDataType Type;
		/// <summary>
		/// Always upper-cased by UISchemaHolder, the form every lookup must use.
		/// </summary>
		public readonly string Name;
		/// <summary>
		/// デフォルト値。IsDynamicDefault が trueならば、常に DefaultValueを
		/// デフォルト値とし、IsDynamicDefault が false ならばこのことは無視される。
		/// </summary>
		public readonly string InitialValue;
		/// <summary>ユーザーインターフェース部分でのこの UIField のラベルを表示するための文字列</summary>
		public readonly string Head;
		/// <summary>設定ファイル編集ツールでこの UIField の説明を表示するための文章</summary>
		public readonly XmlNode Desc;
		/// <summary>
		/// InitialValue をデフォルト値とするかどうか。例えば、Rich List Ticker ではリストが
		/// 区分ごとに取得されるため、値に文字列の置換が必要であるため、falseとなる。
		/// </summary>
		public readonly bool IsDynamicDefault;
		/// <summary>設定ファイル編集ツールで UIField をグループ分けするための分類名</summary>
		public readonly string GroupName;
		/// <summary>設定ファイル編集ツールでこの UIField の説明を表示するための文章(Desc より詳細)</summary>
		public readonly XmlNode Detail;

		public PropertyEntry(int level, EUIDataType type, string name, string initialValue, 
			string head, XmlNode desc, bool isDynamicDefault, string groupName, XmlNode detail)
		{
			Level = level;
			Type = type;
			Name = name;
			InitialValue = initialValue;
			Head = head;
			Desc = desc;
			IsDynamicDefault = isDynamicDefault;
			GroupName = groupName;
			Detail = detail;
		}
	}

	/// <summary>
	/// スキーマ情報を取り扱うクラス
	/// </summary>
	public class UISchemaHolder : IEnumerable
	{
		public const string NamespaceURI="http://www.sellavio.co.jp/xmlns/UISchema";

		private XmlDocument doc;

		/// <summary>
		/// Name to PropertyEntry; the indexer returns null for names it does not hold, which UIDB
		/// tests to detect unknown fields.
		/// </summary>
		private Hashtable entrys;

		/// <summary>追加された順番に格納</summary>
		/// <remarks>あまり凝ったことをせず、キーのリストだけ</remarks>
		private ArrayList nameList;

		/// <summary>この値以上のレベルの UIField のみを学習する</summary>
		public int Level = 0;

		/// <summary>
		/// Enumerates every entry in hashtable order, ignoring both Level and document order.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return entrys.Values.GetEnumerator();
		}

		/// <param name="name">UIDataTypeに対する文字列表現</param>
		/// <returns>UIDataTypeに対する文字列表現に対応する値を返す</returns>
		private EUIDataType parseUIDataType(string name)
		{
			// Matching is case-insensitive: "MailAddress" and "mailaddress" both become
			// "MAILADDRESS".
			switch(name.ToUpper())
			{
				case "TEXT":
					return EUIDataType.Text;
				case "PASSWORD":
					return EUIDataType.Password;
				case "CHECKBOX":
					return EUIDataType.CheckBox;
				case "TEXTAREA":
					return EUIDataType.TextArea;
				case "MAILADDRESS":
					return EUIDataType.MailAddress;
			}
			throw new SchemaErrorException("Unknown UIDataType " + name);
		}

		/// <param name="node">XML要素</param>
		/// <param name="elementName">名前空間 "sc" の名前空間に含まれる要素の名前</param>
		/// <param name="nsmgr">名前空間</param>
		/// <returns>"sc:" + elementName と一致する子ノードを返す</returns>
		private XmlNode getValueByXmlNode(XmlNode node, string elementName, XmlNamespaceManager nsmgr)
		{
			// The relative path selects direct children only, and a missing one throws, which
			// makes name, type, initialValue, head and desc mandatory in every entry.
			XmlNode eText = node.SelectSingleNode("sc:" + elementName, nsmgr);
			if(eText == null)
			{
				throw new SchemaErrorException("Element " + elementName + " not found");
			}
			return eText;
		}
		
		/// <summary>
		/// <see cref="getValueByXmlNode"/> で取得したノードの文字列を取得する
		/// </summary>
		private string getValueByString(XmlNode node, string elementName, XmlNamespaceManager nsmgr)
		{
			XmlNode eText = getValueByXmlNode(node, elementName, nsmgr);
			return eText.InnerText;
		}

		/// <param name="node">XML要素</param>
		/// <param name="elementName">名前空間 "sc" の名前空間に含まれる要素の名前</param>
		/// <param name="nsmgr">名前空間</param>
		/// <returns>node配下に、"sc:" + elementName と一致する要素ノードが存在すれば true</returns>
		private bool isElementExists(XmlNode node, string elementName, XmlNamespaceManager nsmgr)
		{
			// Unlike the required elements, this searches all descendants and only tests presence,
			// so an empty dynamicDefault element still sets the flag.
			XmlNodeList children = node.SelectNodes(".//sc:" + elementName, nsmgr);
			return children.Count > 0;
		}

		/// <summary>
		/// 親要素内の最初の "sc:gdesc" 要素を取得
		/// </summary>
		private string getGroupName(XmlNode node, XmlNamespaceManager nsmgr)
		{
			// The path looks at the entry's parent, so all entries under one parent share its
			// gdesc text as group name; a parent without gdesc makes loading fail.
			XmlNode gdescNode = node.SelectSingleNode("../sc:gdesc", nsmgr);
			if(gdescNode == null)
			{
				throw new SchemaErrorException("'gdesc' element not found");
			}
			return gdescNode.InnerText;
		}

		/// <summary>
		/// 親要素内の最初の "sc:detail" 要素を取得
		/// </summary>
		private XmlNode getDetail(XmlNode node, XmlNamespaceManager nsmgr)
		{
			// Optional: returns null when the parent has no detail element.
			return node.SelectSingleNode("../sc:detail", nsmgr);
		}
		
		
		/// <summary>あり得る全てのグループ名を ArrayList に返す</summary>
		public ArrayList GetGroupNames()
		{
			ArrayList ret = new ArrayList();
			foreach(string name in nameList)
			{
				PropertyEntry entry = (PropertyEntry)entrys[name];
				// Groups come out in the order their first visible entry appears. Example: with
				// Level 1, a level 0 entry in group A adds nothing, while a level 2 entry in group
				// B adds B.
				if(entry.Level >= Level && !ret.Contains(entry.GroupName))
				{
					ret.Add(entry.GroupName);
				}
			}
			return ret;
		}

		/// <summary>指定されたグループ名を持つ全ての PropertyEntry を ArrayList に返す</summary>
		public ArrayList GetEntryList(string groupName)
		{
			ArrayList ret = new ArrayList();
			foreach(string name in nameList)
			{
				PropertyEntry entry = (PropertyEntry)entrys[name];
				// Same level filter as GetGroupNames; matching entries come back in document
				// order.
				if(entry.Level >= Level && entry.GroupName == groupName)
				{
					ret.Add(entry);
				}
			}
			return ret;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="reader">スキーマとなるXMLファイルをロードしているリーダー</param>
		public UISchemaHolder(XmlReader reader)
		{
			doc = new XmlDocument();
			try
			{
				doc.Load(reader);
			}
			finally
			{
				// The reader is closed even when loading fails, so the caller must not reuse it.
				reader.Close();
			}

			XmlNamespaceManager nsmgr=new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("sc", NamespaceURI);

			entrys = new Hashtable();
			nameList = new ArrayList();
			// Finds entry elements at any depth in document order, which fixes the order of
			// nameList.
			XmlNodeList theElements = doc.GetElementsByTagName("entry", NamespaceURI);

			foreach(XmlNode theNode in theElements)
			{
				int lv=0;
				// An absent level attribute means 0; a non-numeric value makes int.Parse throw.
				if(theNode.Attributes["level"] != null)
					lv = int.Parse( theNode.Attributes["level"].Value );
				
				// Upper-casing here means the schema file's name casing does not matter, but
				// callers of the indexer must pass the upper-cased name.
				string name = getValueByString(theNode, "name", nsmgr).ToUpper();

				PropertyEntry x = new PropertyEntry(
					lv, 
					parseUIDataType(getValueByString(theNode, "type", nsmgr)),
					name,
					getValueByString(theNode, "initialValue", nsmgr),
					getValueByString(theNode, "head", nsmgr),
					getValueByXmlNode(theNode, "desc", nsmgr),
					isElementExists(theNode, "dynamicDefault",nsmgr),
					getGroupName(theNode, nsmgr),
					getDetail(theNode, nsmgr)
					);
				entrys[name] = x;
				nameList.Add(name);
			}
		}

		public PropertyEntry this[string name]
		{
			get { return (PropertyEntry)entrys[name]; }
			// Setting changes the table only; nameList is not updated, so an added entry is
			// visible through the indexer and enumerator but not in the group lists.
			set { entrys[name] = value; }
		}
	}
}
