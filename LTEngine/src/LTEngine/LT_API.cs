/*
 * Holds several engine helpers: CSV conversion of member records, random password generation, an
 * exception type, a renderer for XML pages mixed with ltmacro-namespace elements, and a
 * super-admin API for creating an ML. LTMacroDoc loads a page once per lowercased path into a
 * shared static cache. It then renders the page by a recursive walk: ltmacro elements are expanded
 * through an HTMLMacros handler, and other nodes are echoed as escaped XHTML. AddML checks in a
 * fixed order: maintenance mode, super-admin credentials, ID characters, ID availability, then
 * required fields. Only after all of these pass does it write the basic-info fields and register
 * the new ML.
 */
using System;
using System.Text;
using ListTeiAPI;
using ListTeiPublicDatatypes;
using DataHandlerV4;
using System.Collections;
using System.IO;
using LTUtil;
using LTSysDef;
using System.Security.Cryptography;
using System.Xml;
using ListTeiPublicExceptions;
using UISchema;

namespace LTEngine
{
	/// <summary>
	/// CSVでメンバ情報を表現したもの。MemberInfo型とほぼ同じであるがCSVとの
	/// 変換機能をもっている。
	/// 　　CSVの順序 Address,CryptedPW,Name,URL,IsPostable,IsProfileOpen,IsMailDelivery,Comment
	/// </summary>
	public class CSVMemberInfoConvert
	{
		const int numberOfFields=8;

		/// <summary>
		/// Encodes the password with Scanty.Encode, writes both flags as "1" or "0", and writes
		/// delivery as "NORMAL" or "INACTIVE".
		/// </summary>
		public static string MemberInfoToCSV(MemberInfo mi)
		{
			string[]	csvField=new string[numberOfFields];
			csvField[0]=mi.MAILADDRESS;
			csvField[1]=Scanty.Encode(mi.PASSWORD);
			csvField[2]=mi.NAME;
			csvField[3]=mi.URL;
			if(mi.POSTABLE)
				csvField[4]="1";
			else
				csvField[4]="0";
			if(mi.PUBLICPROFILE)
				csvField[5]="1";
			else
				csvField[5]="0";
			if(mi.MAILDISTRIBUTE)
				csvField[6]="NORMAL";
			else
				csvField[6]="INACTIVE";
			csvField[7]=mi.COMMENT;

			return CSV.BuildCSVLine(csvField);
		}

		/// <summary>
		/// Missing trailing fields keep the defaults (postable "1", public profile "0", delivery
		/// "NORMAL", text fields ""), and fields past the eighth are ignored. For example,
		/// "a@b,xyz,Name" gives postable true, public profile false and delivery on. Flag fields go
		/// through int.Parse, so non-numeric text throws, and any nonzero number means true.
		/// </summary>
		public static MemberInfo CSVToMemberInfo(string csv)
		{
			string[] parsedFields=CSV.ParseCSVLine(csv);
			string[] fields=new string[numberOfFields]{"","","","","1","0","NORMAL",""};

			// ちょっと変だが、知らないフィールドが来たときに、配列範囲外の
			// エラーよりは他の方がましなため、こういう実装にしている。
			for(int i=0;i<parsedFields.Length && i<numberOfFields;i++)
				fields[i]=parsedFields[i];

			// Every field is assigned before ret is returned, as the compiler requires for a
			// struct local declared without new.
			MemberInfo ret;
			ret.MAILADDRESS=fields[0];
			ret.PASSWORD=Scanty.Decode(fields[1]);
			ret.NAME=fields[2];
			ret.URL=fields[3];
			ret.PUBLICPROFILE=0!=int.Parse(fields[5]);
			// Delivery is off only for "INACTIVE", compared case-insensitively after trimming, and
			// any other value turns it on.
			if(fields[6].Trim().ToUpper()=="INACTIVE")
				ret.MAILDISTRIBUTE=false;
			else
				ret.MAILDISTRIBUTE=true;
			ret.POSTABLE=0!=int.Parse(fields[4]);
			ret.COMMENT=fields[7];
			return ret;
		}
	}

	/// <summary>
	/// 推測できない文字列生成クラス
	/// </summary>
	public class PasswordGenerator{
		const string group1="abcdefghijklmnopqrstuvwxyz";
		const string group2="ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		const string group3="0123456789";

		/// <summary>
		/// Turns four random bytes into an unsigned value modulo max, giving an index from 0 to
		/// max-1. max must be positive.
		/// </summary>
		static private int nextIndex(RandomNumberGenerator random,int max)
		{
			byte[] buffer=new byte[4];
			random.GetBytes(buffer);
			return (int)(BitConverter.ToUInt32(buffer,0)%(uint)max);
		}

		static private void AppendRandomCharacter(
			RandomNumberGenerator random,StringBuilder sb,string group,int length)
		{
			for(int i=0;i<length;i++){
				sb.Append(group[nextIndex(random,group.Length)]);
			}
		}

		/// <summary>
		/// Builds eight characters: two lowercase, two uppercase, two digits and two from all 62.
		/// It then swaps each position with a random one, so the guaranteed classes do not sit at
		/// fixed places. The result always holds at least two characters of each class.
		/// </summary>
		public static string CreateRandomPassword()
		{
			using(RandomNumberGenerator random=new RNGCryptoServiceProvider()){
				StringBuilder sb=new StringBuilder();
				AppendRandomCharacter(random,sb,group1,2);
				AppendRandomCharacter(random,sb,group2,2);
				AppendRandomCharacter(random,sb,group3,2);
				const string all=group1+group2+group3;
				AppendRandomCharacter(random,sb,all,2);
				char[] letters=sb.ToString().ToCharArray();
				for(int i=0;i<letters.Length;i++)
				{
					int swapIndex=nextIndex(random,letters.Length);
					char tmp=letters[i];
					letters[i]=letters[swapIndex];
					letters[swapIndex]=tmp;
				}
				return new string(letters);
			}
		}
	}

	#region PublicDataTypes
	/// <summary>
	/// ML操作で起こりうる一般的なエラーについての例外クラス
	/// </summary>
	public class LTMacroException:ApplicationException{
		public LTMacroException(){}
		public LTMacroException(string msg):base(msg){}
		public LTMacroException(string msg,Exception ex):base(msg,ex){}
	}
	#endregion

	#region LT混じりのXMLの読み込み、出力関連
	/// <summary>
	/// LT混じりのXMLファイルを表すクラス。
	/// </summary>
	public class LTMacroDoc
	{
		const string ltmacroNS="http://www.sellavio.co.jp/xmlns/ltmacro/";
		const string xhtmlNS="http://www.w3.org/1999/xhtml";

		readonly XmlDocument doc;

		/// <summary>
		/// Access is guarded by a lock because requests run on separate threads. Keys are
		/// lowercased, so paths that differ only in case share one entry. Nothing in this class
		/// removes entries, so a loaded page is not reread if its file changes.
		/// </summary>
		static Hashtable documentCache=new Hashtable();

		/// <summary>
		/// LT混じりのXMLファイル(たぶんHTML)をファイル名から取得する。
		/// 内部的にはLoadを呼ぶが、同じファイルがすでに読み込まれているときは
		/// キャッシュが利くようになっている。
		/// </summary>
		/// <param name="fullpath">ファイル名</param>
		/// <returns>キャッシュマネージされたLTMacroDocクラスのインスタンス</returns>
		public static LTMacroDoc GetDocument(string fullpath)
		{
			lock(documentCache)
			{
				if(documentCache[fullpath.ToLower()]!=null)
					return (LTMacroDoc)documentCache[fullpath.ToLower()];
				LTMacroDoc doc=new LTMacroDoc(fullpath);
				documentCache[fullpath.ToLower()]=doc;
				return doc;
			}
		}

		/// <summary>
		/// Escapes all five XML special characters, so a&lt;b &amp; "c" becomes a&amp;lt;b
		/// &amp;amp; &amp;quot;c&amp;quot;.
		/// </summary>
		public string MyXmlQuote(string s)
		{
			StringBuilder sb=new StringBuilder();
			foreach(char c in s){
				switch(c){
					case '&':
						sb.Append("&amp;");
						break;
					case '<':
						sb.Append("&lt;");
						break;
					case '>':
						sb.Append("&gt;");
						break;
					case '"':
						sb.Append("&quot;");
						break;
					case '\'':
						sb.Append("&apos;");
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			return sb.ToString(); 
		}

		/// <summary>
		/// Searches depth-first in document order and returns the full local name of the first
		/// element whose name starts with "seclass_", prefix included.
		/// </summary>
		private string searchSecurityClass(XmlNode node)
		{
			foreach(XmlNode child in node.ChildNodes){
				if(child.LocalName.StartsWith("seclass_"))
					return child.LocalName;
				string found=searchSecurityClass(child);
				if(found!=null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// 認証コード（0～9,A～Zの文字でできた文字列）を返す。
		/// ドキュメント内に認証コードがない時は空の文字列を返す。
		/// </summary>
		public string AuthorizationCode{
			get{
				string ret=searchSecurityClass(doc);
				if(ret==null)
					return "";
				return ret;
			}
		}

		/// <summary>
		/// Only XHTML-namespace elements on this list are written self-closing and without an end
		/// tag.
		/// </summary>
		private bool isEmptyElement(XmlNode node)
		{
			string[] emptyElementArray={"hr","br","area","link","img","param","input","col","base","meta"};
			if(node.NamespaceURI!=xhtmlNS)
				return false;
			foreach(string name in emptyElementArray){
				if(node.LocalName==name)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Renders one node and its subtree. ltmacro elements are handled by local name and never
		/// echoed, while other elements, text and CDATA are written escaped. Other node types write
		/// nothing themselves but still have their children rendered, which is how the document
		/// node reaches the root.
		/// </summary>
		private void dumpSub(XmlNode node,TextWriter writer,HTMLMacros macroHandler,
			Hashtable paramOfGetMethod)
		{

			if(node.NamespaceURI==ltmacroNS){
				// The security class and the manual's document entry are read from the page, not written.
				if(node.LocalName.StartsWith("seclass_") || node.LocalName=="document")
					return;
				if(node.LocalName=="if"){
					// An if element must carry a cond attribute. Its children are rendered only
					// when the condition holds.
					string cond=node.Attributes["cond"].Value;
					if(macroHandler.CheckCondition(cond,paramOfGetMethod)){
						foreach(XmlNode child in node.ChildNodes){
							dumpSub(child,writer,macroHandler,paramOfGetMethod);
						}
					}
					return;
				}
				if(node.LocalName=="input"){
					writer.Write("<input ");
					foreach(XmlAttribute attrib in node.Attributes){
						writer.Write(attrib.Name);
						writer.Write("=\"");
						// Only the unqualified value attribute is expanded as a macro, and all
						// other attributes are copied escaped.
						if(attrib.NamespaceURI=="" && attrib.LocalName=="value"){
							macroHandler.replaceHtmlMacro(
								writer,attrib.Value,paramOfGetMethod);
						}else{
							writer.Write(MyXmlQuote(attrib.Value));
						}
						writer.Write("\" ");
					}
					writer.Write("/>");
					return;
				}
				if(node.LocalName=="check"){
					writer.Write("<input ");
					foreach(XmlAttribute attrib in node.Attributes){
						// The unqualified checked attribute is written without a name or quotes,
						// so the macro output alone decides what appears there.
						if(attrib.NamespaceURI=="" && attrib.LocalName=="checked"){
							macroHandler.replaceHtmlMacro(
								writer,attrib.Value,paramOfGetMethod);
							writer.Write(" ");
						}else{
							writer.Write(attrib.Name);
							writer.Write("=\"");
							writer.Write(MyXmlQuote(attrib.Value));
							writer.Write("\" ");
						}
					}
					writer.Write("/>");
					return;
				}
				// default behavior
				Hashtable parameters=paramOfGetMethod;
				if(node.Attributes.Count>0){
					parameters=(Hashtable)paramOfGetMethod.Clone();
					foreach(XmlAttribute attrib in node.Attributes){
						parameters[attrib.LocalName]=attrib.Value;
					}
				}
				macroHandler.replaceHtmlMacro(writer,node.LocalName,parameters);
				return;
			}
			switch(node.NodeType){
				case XmlNodeType.Element:
					writer.Write("<");
					writer.Write(node.Name);
					writer.Write(" ");
					foreach(XmlAttribute attrib in node.Attributes){
						// Drops the xmlns:lt declaration so the output carries no ltmacro
						// namespace.
						if(attrib.NamespaceURI=="http://www.w3.org/2000/xmlns/" && attrib.LocalName=="lt")
							continue;
						writer.Write(attrib.Name);
						writer.Write("=\"");
						writer.Write(MyXmlQuote(attrib.Value));
						writer.Write("\" ");
					}
					if(node.Name=="html"){
						writer.Write(" lang=\"ja-JP\" xml:lang=\"ja-JP\"");
					}
					if(isEmptyElement(node)){
						writer.Write(" /");
					}
					writer.Write(">");
					break;
				// CDATA content is written as escaped text, not as a CDATA section.
				case XmlNodeType.CDATA:
					writer.Write(MyXmlQuote(node.Value));
					break;
				case XmlNodeType.Text:
					writer.Write(MyXmlQuote(node.Value));
					break;
			}
			// The stylesheet link is written right after the head start tag, so it becomes the
			// first child of head.
			if(node.NamespaceURI==xhtmlNS &&
				node.NodeType==XmlNodeType.Element && node.LocalName=="head"){
				string cssHref=macroHandler.GetCssUrl(paramOfGetMethod);
				writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"");
				writer.Write(cssHref);
				writer.Write("\" />");
			}
			foreach(XmlNode child in node.ChildNodes){
				dumpSub(child,writer,macroHandler,paramOfGetMethod);
			}
			switch(node.NodeType){
				case XmlNodeType.Element:
					if(!isEmptyElement(node)){
						writer.Write("</");
						writer.Write(node.Name);
						writer.Write(">");
					}
					break;
			}
		}

		/// <summary>
		/// The encoding argument only fills the XML declaration, so the caller must give a writer
		/// that really uses that encoding. noHeader suppresses only the DOCTYPE line.
		/// </summary>
		public void DumpToTextWriter(TextWriter writer,HTMLMacros macroHandler,
			Hashtable paramOfGetMethod,string encoding, bool noHeader)
		{
			writer.Write("<?xml version='1.0' encoding='");
			writer.Write(encoding);
			writer.WriteLine("'?>");
			if(!noHeader){
				writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
			}
			dumpSub(doc,writer,macroHandler,paramOfGetMethod);
		}

		public LTMacroDoc(string fullpath)
		{
			doc=DOMLoad.FromFile(fullpath);
		}
	}
	#endregion


	#region サーバ管理者によってAPIを利用する場合の実装
	/// <summary>
	/// サーバ管理者によって外部のアプリから呼び出されるAPIインターフェース
	/// の実装
	/// </summary>
	public class ImplementAPISuperAdmin:ISuperAdmin
	{

		private static MLBody getBody(int port)
		{
			return MLBody.GetByPortNumber(port);
		}

		/// <summary>
		/// Throws LTServiceUnavailableException while the ML body on that port is in maintenance
		/// mode.
		/// </summary>
		private void checkServiceUnavailable(int port)
		{
			if(getBody(port).IsMaintenanceMode)
				throw new LTServiceUnavailableException();
		}

		/// <summary>
		/// The user ID is compared case-insensitively and the password case-sensitively.
		/// </summary>
		public void ValidateSuperAdmin(MLBody ml3body,string user,string pass)
		{
			IDPass idPass=ml3body.ContentsObj.OnePortDB.GetSuperAdminIDAndPassword();
			if(user.ToUpper()!=idPass.ID.ToUpper()
				|| pass!=idPass.Password)
				throw new AuthorizationException("サーバ管理者を認証できません。");
		}

		/// <summary>
		/// String values go through the schema's field factory, while the bool overload stores a
		/// checkbox field directly.
		/// </summary>
		private void addMLInitialValue(BasicInfoDataBase basicInfoDB,string fieldName,string val)
		{
			basicInfoDB.UpdateField(fieldName,UIDBField.CreateUIDBField(basicInfoDB.Schema,fieldName,val));
		}

		private void addMLInitialValue(BasicInfoDataBase basicInfoDB, string fieldName, bool val)
		{
			basicInfoDB.UpdateField(fieldName, new UIDBFieldCheckBox(val));
		}


		public void AddML(int port,
			string newIDName,string mlName,
			string popServerName,string popAccountName,string popAccountPassword,string smtpServer,
			string mlAddress,string mlAdmin,string mlAdminPassword,
			bool publicML, bool enableAutoJoin, bool dontCreateLogDirectory, string subjectToken, string user,string pass)
		{
			checkServiceUnavailable(port);
			MLBody ml3body=MLBody.GetByPortNumber(port);

			ValidateSuperAdmin(ml3body,user,pass);

			{
				int i;
				// Only ASCII letters, digits and '-' are allowed, and the loop stops at the first
				// other character. "list_1" stops at '_', leaving i below the length. An empty ID
				// passes here and is rejected by the required-field check.
				for(i=0;i<newIDName.Length;i++){
					char c=newIDName[i];
					if(!(c=='-' || (c>='a' && c<='z') || (c>='A' && c<='Z') || (c>='0' && c<='9')))
						break;
				}
				if(i<newIDName.Length)
					throw new LTArgumentException("ERROR: Invalid Character in ID Name　内部識別名は<strong>半角</strong>のアルファベット、数字、-記号に限定して下さい");
			}

			if(!ml3body.IsSafeMLIDForAdd(newIDName))
				throw new LTArgumentException(newIDName+"は既に使われています。");

			// Every string argument except subjectToken must be non-empty, so the subject token
			// may be left blank.
			if(newIDName.Length==0
				|| mlName.Length==0
				|| popServerName.Length==0
				|| popAccountName.Length==0
				|| popAccountPassword.Length==0
				|| smtpServer.Length==0
				|| mlAddress.Length==0
				|| mlAdmin.Length==0
				|| mlAdminPassword.Length==0)
				throw new LTArgumentException("ERROR: FILL OUT ALL FIELD! すべての項目に記入して下さい");

			FileLayoutManagerForML flm=new FileLayoutManagerForML(
				ml3body.ContentsObj.FileLayout,newIDName);

			BasicInfoDataBase bi=new BasicInfoDataBase(flm.GetBasicInfoFileName(),ml3body.ContentsObj.FileLayout.BaseDirectory,ml3body.ContentsObj.SchemaDirectory);
			addMLInitialValue(bi,"MLNAME",mlName);
			addMLInitialValue(bi,"POPSERVERNAME",popServerName);
			addMLInitialValue(bi,"POPACCOUNTNAME",popAccountName);
			addMLInitialValue(bi,"POPACCOUNTPASSWORD",popAccountPassword);
			addMLInitialValue(bi,"SMTPSERVERS",smtpServer);
			addMLInitialValue(bi,"MLADDRESS",mlAddress);
			addMLInitialValue(bi,"MLADMIN",mlAdmin);
			addMLInitialValue(bi,"MLADMINPASSWORD",mlAdminPassword);
			addMLInitialValue(bi,"PUBLICML", publicML);
			addMLInitialValue(bi,"ENABLEAUTOJOIN", enableAutoJoin);
			addMLInitialValue(bi,"DONTCREATELOGDIRECTORY", dontCreateLogDirectory);
			addMLInitialValue(bi,"SUBJECTTOKEN", subjectToken);

			// The ML is built from the filled basic-info database and registered only after every
			// check above has passed.
			ML4OneML newML=new ML4OneML(bi,ml3body.ContentsObj.FileLayout,ml3body.ContentsObj.SchemaDirectory);
			ml3body.ContentsObj.AddML(newML);
		}
	}
	#endregion
}
