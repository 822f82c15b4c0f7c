/*
 * Renders the HTML fragments behind several page macros for a mailing-list board: the
 * recent-thread table on the main page, the per-list link menu, the admin member list and admin
 * menu, and a schema-driven settings UI. Each macro takes a TextWriter and the request's parameter
 * Hashtable, looks up the list data through helpers such as myGetOneML, validateAdmin or UIParams,
 * and writes markup straight to the writer. The settings UI works in three steps. macroUIIndex
 * lists every schema entry with a link to uiedt.html. macroUIEdit writes a form that posts to
 * uidone.html with MODE, P, FIELD and optionally MLID and ADDRESS, and macroUIResult reads the
 * NEW_VALUE, NEW_VALUE2 and USE_DEFAULT fields that form sends. dumpDBValue and
 * encodeAttributeValue are the formatters these steps share.
 */
using System;
using System.IO;

using System.Collections;
using System.Text;

using System.Web;
using System.Xml;

using System.Xml.XPath;

using System.Xml.Xsl;

using LTUtil;

using HDB=DataHandlerV4;
using LDR=ListTeiPublicDatatypes;

namespace LTEngine
{
	public partial class HTMLMacros
	{
		#region MACRO MainPage

		/// <summary>
		/// Passes 10 to GetNewThreadIDs and writes one table row per returned id. When no ids come
		/// back, nothing is written, not even the heading. Both links in a row go to log.html with
		/// the same MLID, TID, F=0 and L=10 and differ only in R: the thread-name link uses R=1 and
		/// the 時間順 link uses R=0.
		/// </summary>
		private void writeMainPageNewThreads(TextWriter writer, HDB.ML4OneML mldb)
		{
			int[] tids = mldb.Log.GetNewThreadIDs( 10 );
			
			if(tids.Length == 0)
				return;

			writer.WriteLine( "<h2>最近更新されたスレッド</h2>" );

			writer.WriteLine( "<table class='mtl' summary='最近更新されたスレッド'>" );

			writer.Write( "<tr>" );
			writer.Write( "<th class='mtldate'>最終更新</th>" );
			writer.Write( "<th class='mtlcount'>数</th>" );
			writer.Write( "<th class='mtlnormal'>スレッド名</th>" );
			writer.Write( "<th class='mtlforward'>順序</th>" );
			writer.WriteLine( "</tr>" );

			foreach( int tid in tids )
			{
				writer.Write( "<tr>" );
				writer.Write( "<td class='mtldate'>" );
				writer.Write( mldb.Log.GetThreadLastDate(tid).ToString("yyyy/MM/dd HH:mm") );
				writer.Write( "</td>" );
				writer.Write( "<td class='mtlcount'>" );
				writer.Write( mldb.Log.GetThreadMessageCount(tid).ToString() );
				writer.Write( "</td>" );
				writer.Write( "<td class='mtlnormal'>" );
				HTMLAssist.WriteA( writer, "log.html", mldb.Log.GetThreadName(tid), new ParamPair( "MLID", mldb.BasicInfoDB.IDName ), new ParamPair( "TID", tid.ToString() ), new ParamPair( "F", "0" ), new ParamPair( "L", "10" ), new ParamPair( "R", "1" ) );
				writer.Write( "</td>" );
				writer.Write( "<td class='mtlforward'>" );
				HTMLAssist.WriteA( writer, "log.html", "時間順", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ), new ParamPair( "TID", tid.ToString() ), new ParamPair( "F", "0" ), new ParamPair( "L", "10" ), new ParamPair( "R", "0" ) );
				writer.Write( "</td>" );
				writer.WriteLine( "</tr>" );
			}
			writer.WriteLine( "</table>" );
		}

		/// <summary>
		/// Checks the log security class using the user and password taken from the request
		/// parameters. Only OK produces content: the thread table comes first, then the output of
		/// writeMainPageNew10Message, then a rule. Unauthorized writes a warning box instead.
		/// </summary>
		private void macroMainPageLog(TextWriter writer, Hashtable paramTable)
		{
			HDB.ML4OneML mldb = myGetOneML( paramTable );
			HDB.SecurityResultCode result = mldb.CheckSecurityClassUserLog( getUser(paramTable), getPassword(paramTable) );

			switch( result )
			{
				// Forbidden writes nothing, so the section is left out of the page silently.
				case HDB.SecurityResultCode.Forbidden:
					return ;

				case HDB.SecurityResultCode.Unauthorized:
					writer.WriteLine( "<div class='warnbox'>" );
					writer.WriteLine( "<p class='warntext'>　認証されていないのでメッセージを表示できません。表示するためにはログインが必要です。" + "メンバー登録されていない場合は、メンバー登録も必要です。</p>" );
					writer.WriteLine( "</div>" );
					return ;

				case HDB.SecurityResultCode.OK:
					writeMainPageNewThreads( writer, mldb );
					writeMainPageNew10Message( writer, mldb );
					writer.WriteLine( "<hr />" );
					return ;

				// ServiceUnavailable is not expected here and is treated the same as an unknown code;
				// adding a new SecurityResultCode without a case here makes the page throw.
				case HDB.SecurityResultCode.ServiceUnavailable:
				default:
					throw new ApplicationException("Internal Error: Unexpected SecurityResultCode");
			}		
		}

		#endregion

		#region MACRO MESSAGE

		/// <summary>
		/// Writes a single paragraph of bracketed links. Every link except the site top and login
		/// carries the list's MLID. Which optional links appear depends on the request's membership
		/// and on yes/no properties in BasicInfoDB, so a change to those properties changes the
		/// menu without touching this code.
		/// </summary>
		private void macroMLMenu(TextWriter writer, Hashtable paramTable)
		{
			HDB.ML4OneML mldb = myGetOneML( paramTable );

			writer.Write( "<p>" );
			writer.Write( "[" );
			HTMLAssist.WriteA( writer, "index.html", "サイトのトップ" );
			writer.Write( "]" );
			writer.Write( "[" );
			HTMLAssist.WriteA( writer, "1ml_main.html", mldb.BasicInfoDB.GetProperty( "mlname" ) + " メニューページ", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
			writer.Write( "]" );
			if( !isValidMember(paramTable) )
			{
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "hidden.html", "ログイン" );
				writer.Write( "]" );
			}
			writer.Write( "[" );
			HTMLAssist.WriteA( writer, "1ml_guide.html", "参加ガイド", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
			writer.Write( "]" );

			// The flag is inverted: the new-thread link is shown unless disablewebwrite is set.
			if( !mldb.BasicInfoDB.YesNoProperty( "disablewebwrite" ) )
			{
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "1ml_write.html", "新スレッド作成", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
				writer.Write( "]" );
			}

			// IsLogBrowsingEnabled gates both the thread list (FORMAT=MTL) and the message
			// browsing page.
			if( mldb.BasicInfoDB.IsLogBrowsingEnabled() )
			{
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "log.html", "スレッド一覧", new ParamPair("MLID", mldb.BasicInfoDB.IDName), new ParamPair("FORMAT", "MTL") );
				writer.Write( "]" );
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "1ml_logmain.html", "メッセージ閲覧", new ParamPair("MLID", mldb.BasicInfoDB.IDName) );
				writer.Write( "]" );
			}

			if( mldb.BasicInfoDB.YesNoProperty( "getmemberlist" ) )
			{
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "1ml_memberlist.html", "メンバーリスト", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
				writer.Write( "]" );
			}
			if( mldb.BasicInfoDB.YesNoProperty( "enableautojoin" ) )
			{
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "1ml_join.html", "メンバー登録", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
				writer.Write( "]" );
			}
			// meditenabled controls both the profile-edit link and the password-change link. The
			// forgotten-password link below is always written. Both password links target
			// 1ml_main.html and differ only in the extra string argument passed to WriteA.
			if( mldb.BasicInfoDB.YesNoProperty( "meditenabled" ) )
			{
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "1ml_medit.html", "メンバー登録情報変更", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
				writer.Write( "]" );
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "1ml_main.html", "パスワード変更", "passwordchange", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
				writer.Write( "]" );
			}

			writer.Write( "[" );
			HTMLAssist.WriteA( writer, "1ml_main.html", "パスワードを忘れたら", "passwordnotify", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
			writer.Write( "]" );

			if( mldb.BasicInfoDB.YesNoProperty( "leaveenabled" ) )
			{
				writer.Write( "[" );
				HTMLAssist.WriteA( writer, "1ml_leaveconf.html", "メンバー登録解除", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
				writer.Write( "]" );
			}
			writer.Write( "[" );
			HTMLAssist.WriteA( writer, "1ml_delmsg.html", "メッセージ削除", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
			writer.Write( "]" );
			writer.Write( "[" );
			HTMLAssist.WriteA( writer, "1ml_errorlist.html", "エラーで配信停止したメンバーリスト", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
			writer.Write( "]" );
			writer.Write( "[" );
			HTMLAssist.WriteA( writer, "rss.xml", "RSS 1.0", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) );
			writer.Write( "]" );
			writer.Write( "</p>" );
		}

		#endregion

		#region MACRO ADMIN

		/// <summary>
		/// Calls validateAdmin before writing anything. Member rows are split across several
		/// tables, and each table's header is written only when the next member's info has been
		/// read successfully, so an empty member list writes nothing. The counter resets at each
		/// header and the table closes once it passes 16, which happens after 17 rows. For example,
		/// 40 members give tables of 17, 17 and 6 rows.
		/// </summary>
		private void macroAdminMemberList(TextWriter writer, Hashtable paramTable)
		{
			HDB.ML4OneML mldb = validateAdmin( paramTable );
			
			bool listStarted = false;
			int listCounter=0;

			foreach( string address in mldb.MemberDB.GetMemberList() )
			{
				// When GetMemberInfo throws IOException, that member is skipped. Because the
				// header comes after that call, a member that fails to load never opens a table.
				try
				{
					LDR.MemberInfo minfo = mldb.MemberDB.GetMemberInfo( address );

					if(!listStarted)
					{
						writer.Write( "<table summary='メンバーリスト' >" );
						writer.Write( "<tr>" );
						writer.Write( "<td>修正</td>" );
						writer.Write( "<td>アドレス</td>" );
						writer.Write( "<td>本名</td>" );
						writer.Write( "<td>url</td>" );
						writer.Write( "<td>個人情報公開</td>" );
						writer.Write( "<td>メール配送</td>" );
						writer.Write( "<td>投稿可</td>" );
						writer.Write( "<td>コメント</td>" );
						writer.WriteLine( "</tr>" );
						listStarted=true;
						listCounter=0;
					}

					writer.Write( "<tr>" );
					writer.Write( "<td>" );
					HTMLAssist.WriteA( writer, "1ml_adminuseruiidx.html", "修正", new ParamPair( "MLID", mldb.BasicInfoDB.IDName ), new ParamPair( "MODE", "member"), new ParamPair( "P", "b" ), new ParamPair("ADDRESS", address) );
					writer.Write( "</td>" );
					writer.Write( "<td>" );
					writer.Write( Html.PlaneToHtml(address) );
					writer.Write( "</td>" );

					writer.Write( "<td>" );
					writer.Write( Html.PlaneToHtml(minfo.NAME) );
					writer.Write( "</td>" );

					writer.Write( "<td>" );
					// The URL cell holds a link only when the stored URL is non-empty. The same
					// attribute-encoded string is passed as both arguments to WriteRawA.
					string ourl = minfo.URL;
					if( ourl.Length > 0 )
						HTMLAssist.WriteRawA( writer, encodeAttributeValue(ourl), encodeAttributeValue(ourl) );
					writer.Write( "</td>" );

					writer.Write( "<td>" );
					writer.Write( minfo.PUBLICPROFILE.ToString() );
					writer.Write( "</td>" );

					writer.Write( "<td>" );
					writer.Write( minfo.MAILDISTRIBUTE.ToString() );
					writer.Write( "</td>" );

					writer.Write( "<td>" );
					writer.Write( minfo.POSTABLE );
					writer.Write( "</td>" );

					writer.Write( "<td>" );
					writer.Write( Html.PlaneToHtml(minfo.COMMENT) );
					writer.Write( "</td>" );

					writer.Write( "</tr>" );
					writer.Write( "\r\n" );

					listCounter++;
					// listStarted is always true at this point, so only the counter decides
					// whether the table closes.
					if( listStarted && listCounter > 16 )
					{
						writer.Write( "</table>" );
						listStarted=false;
					}
				}
				catch( IOException )
				{
				}
			}

			// Closes the last table unless the final row was the 17th, in which case the loop has
			// already closed it.
			if(listStarted)
				writer.Write( "</table>" );

		}

		/// <summary>
		/// Starts with a form that posts ADDRESS to 1ml_adminuseruiidx.html with MODE=member and
		/// P=b. These are the same target and parameters as the 修正 links in macroAdminMemberList,
		/// so typing an address here reaches the same per-member settings index. The admin link
		/// list follows.
		/// </summary>
		private void macroAdminMainMenu(TextWriter writer, Hashtable paramTable)
		{
			HDB.ML4OneML mldb = myGetOneML( paramTable );
			
			writer.Write( "<form method='post' action='1ml_adminuseruiidx.html?MLID=" );
			writer.Write( mldb.BasicInfoDB.IDName );
			// The query separators are written as &amp; because they sit inside an HTML attribute.
			writer.WriteLine( "&amp;MODE=member&amp;P=b'>" );

			writer.WriteLine( "<h2>指定メンバー設定変更</h2>" );

			writer.WriteLine( "<p><input type='text' name='ADDRESS' value='' />変更したいメンバーの電子メールアドレス</p>" );
			writer.WriteLine( "<p><input type='submit' value='メンバー設定変更' /></p>" );
			writer.WriteLine( "</form>" );

			writer.WriteLine( "<h2>管理メニュー</h2>" );
			writer.WriteLine( "<ul>" );
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "docmladmin.html", "リスト板管理者向けマニュアル目次ページへ" );
			writer.WriteLine( "</li>");
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "1ml_adminblist.html", "事前チェック待ちメッセージリスト", new ParamPair("MLID", mldb.BasicInfoDB.IDName) );
			writer.WriteLine( "</li>");
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "1ml_adminuiedt.html", "各リスト板のトップページに表示するテキストを設定", new ParamPair("MLID", mldb.BasicInfoDB.IDName), new ParamPair("MODE", "mldef"), new ParamPair("P", "a"), new ParamPair("FIELD", "TITLEMESSAGE") );
			writer.WriteLine( "</li>");
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "1ml_adminadd.html", "メンバー登録", new ParamPair("MLID", mldb.BasicInfoDB.IDName) );
			writer.WriteLine( "</li>");
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "1ml_adminlist.html", "メンバーリスト", new ParamPair("MLID", mldb.BasicInfoDB.IDName) );
			writer.WriteLine( "</li>");
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "1ml_adminremove.html", "メンバー削除", new ParamPair("MLID", mldb.BasicInfoDB.IDName) );
			writer.WriteLine( "</li>");

			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "1ml_adminuiidx.html", "リスト板設定の変更", new ParamPair("MLID", mldb.BasicInfoDB.IDName), new ParamPair("MODE", "mldef"), new ParamPair("P", "a") );
			writer.WriteLine( "</li>");
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer,  "1ml_admincsvout.html", "メンバーリストCSV出力", new ParamPair("MLID", mldb.BasicInfoDB.IDName) );
			writer.WriteLine( "</li>");
			writer.Write( "<li>");
			HTMLAssist.WriteA( writer, "1ml_admincsvinp.html", "メンバーリストCSV入力", new ParamPair("MLID", mldb.BasicInfoDB.IDName) );
			writer.WriteLine( "</li>");
			writer.WriteLine( "</ul>" );
		}

		#endregion

		#region MACRO UI

		/// <summary>
		/// Turns null into an empty string, then HTML-encodes the value and makes sure apostrophes
		/// become &amp;#39;. This matters because the attributes written in this file are delimited
		/// with single quotes. For example, O'Neil &amp; Co becomes O&amp;#39;Neil &amp;amp; Co.
		/// </summary>
		private static string encodeAttributeValue( string s )
		{
			if( s == null )
				return "";
			return HttpUtility.HtmlEncode( s ).Replace( "'", "&#39;" );
		}

		/// <summary>
		/// Rebuilds a node's inner markup recursively, writing element and attribute names by
		/// LocalName so that any prefix is dropped. Attribute values go in single quotes. An
		/// element with no children is written self-closing, and every non-element child is copied
		/// with OuterXml. For example, &lt;x:b class="k"&gt;hi&lt;/x:b&gt; becomes &lt;b
		/// class='k'&gt;hi&lt;/b&gt;.
		/// </summary>
		private string getInnerXMLWithOutNamespace( XmlNode node )
		{
			StringBuilder ret = new StringBuilder();

			foreach( XmlNode child in node.ChildNodes )
			{
				if( child.NodeType == XmlNodeType.Element )
				{
					ret.Append( "<" );
					ret.Append( child.LocalName );
					foreach( XmlAttribute attr in child.Attributes )
					{
						ret.Append( " " );
						ret.Append( attr.LocalName );
						ret.Append( "='" );
						ret.Append( attr.Value );
						ret.Append( "'" );
					}
					if( child.ChildNodes.Count == 0 )
					{
						ret.Append( " />" );
					}
					else
					{
						ret.Append( ">" );
						string text = getInnerXMLWithOutNamespace( child );
						ret.Append( text );
						ret.Append( "</" );
						ret.Append( child.LocalName );
						ret.Append( ">" );
					}
				}
				else
				{
					ret.Append( child.OuterXml );
				}
			}

			return ret.ToString();
		}

		/// <summary>
		/// Shows a setting's current value in one of three shapes. A password is never shown. A
		/// text area gets a label, an optional default marker and a preformatted block. Any other
		/// type is shown HTML-escaped inside brackets. The default marker appears whenever
		/// IsDefaultValue reports that the field has no stored override.
		/// </summary>
		private void dumpDBValue(TextWriter writer, UISchema.PropertyEntry ent, UIParams uip)
		{
			if( ent.Type == UISchema.EUIDataType.Password )
			{
				writer.Write( "設定値[ (非表示) ]" );
				return;
			}
			else if( ent.Type == UISchema.EUIDataType.TextArea )
			{
				writer.Write( "設定値" );
				if( uip.db.IsDefaultValue(ent.Name) )
				{
					writer.Write( " (デフォルト設定を使用)" );
				}
				writer.Write( "<br />" );
				HTMLAssist.WritePreText( writer, uip.db[ent.Name].GetValueByString() );
				return;
			}
			else
			{
				writer.Write( "設定値[" );
				writer.Write( Html.PlaneToHtml(uip.db[ent.Name].GetValueByString()) );
				if( uip.db.IsDefaultValue(ent.Name) )
				{
					writer.Write( " (デフォルト設定を使用)" );
				}
				writer.Write( "]" );
			}
		}

		/// <summary>
		/// When building UIParams throws LTMacroException, the message is shown on the page and the
		/// method returns. Other exceptions propagate. Each schema group becomes a heading and a
		/// list, and each entry becomes a link to uiedt.html keyed by the entry's Name, followed by
		/// its current value.
		/// </summary>
		private void macroUIIndex(TextWriter writer, Hashtable paramTable)
		{
			UIParams uip;
			
			try
			{
				uip = new UIParams( ml3Body, paramTable );
			}
			catch( LTMacroException e )
			{
				writer.WriteLine( "<h2>エラーの報告</h2>" );
				writer.WriteLine( "<p>下記のエラーが発生しました。</p>" );
				HTMLAssist.WritePreText( writer, e.Message );
				return;
			}

			ArrayList names = uip.schema.GetGroupNames();

			foreach( string name in names )
			{
				writer.Write( "<h2>" );
				writer.Write( name );
				writer.WriteLine( "</h2>" );
				writer.WriteLine( "<ul>" );
				ArrayList ents = uip.schema.GetEntryList(name);
				foreach( UISchema.PropertyEntry ent in ents )
				{
					writer.Write( "<li>" );
					HTMLAssist.WriteAByUIParams( writer, "uiedt.html", ent.Head, ent.Name, uip );
					writer.Write( "<br />" );
					dumpDBValue( writer, ent, uip );
					writer.WriteLine( "</li>" );
				}
				writer.WriteLine( "</ul>" );
			}
		}

		/// <summary>
		/// Unlike macroUIIndex, this method lets UIParams errors propagate, and a blank FIELD
		/// throws LTMacroException. The form action is built from the prefix, uidone.html and then
		/// MLID (if present), MODE, P, FIELD and ADDRESS (if present), for example
		/// ...uidone.html?MLID=abc&amp;amp;MODE=member&amp;amp;P=b&amp;amp;FIELD=X. The separators
		/// are written as &amp;amp; because the URL sits inside an attribute.
		/// </summary>
		private void macroUIEdit(TextWriter writer, Hashtable paramTable)
		{
			UIParams uip = new UIParams( ml3Body, paramTable );

			string fieldname = Util.SafetyGet( paramTable, "FIELD" );

			if( fieldname.Trim().Length == 0 )
				throw new LTMacroException( "FIELDエラー: [" + fieldname + "]は無効な指定です。" );

			UISchema.PropertyEntry ent = uip.schema[fieldname];

			writer.Write( "<form method='post' action='" );
			writer.Write( uip.prefix );
			writer.Write( "uidone.html?" );
			if( uip.HasMLDB() )
			{
				writer.Write( "MLID=" );
				writer.Write( uip.mldb.BasicInfoDB.IDName );
				writer.Write( "&amp;" );
			}
			writer.Write( "MODE=" );
			writer.Write( uip.mode );
			writer.Write( "&amp;P=" );
			writer.Write( uip.prefixID );
			writer.Write( "&amp;FIELD=" );
			writer.Write( ent.Name );
			if( uip.HasAddress() )
			{
				writer.Write( "&amp;ADDRESS=" );
				// The address is URL-encoded for the query string first and then
				// attribute-encoded, because it sits inside the single-quoted action attribute.
				writer.Write( encodeAttributeValue( HttpUtility.UrlEncode( uip.address ) ) );
			}
			writer.WriteLine( "'>" );
			writer.WriteLine( "<h2>" );
			writer.Write( ent.Head );
			writer.WriteLine( "</h2>" );
			writer.WriteLine( "<p>" );
			writer.WriteLine( getInnerXMLWithOutNamespace(ent.Desc) );
			writer.WriteLine( "</p>" );

			if( uip.db.IsDefaultValue(fieldname) )
			{
				writer.WriteLine( "<p>　<strong>現在、デフォルト値が指定されています。変更する場合は<em>デフォルト値を使用する</em>のチェックを外してから行ってください。</strong></p>" );
			}
			
			// Text, mail-address and password entries share one NEW_VALUE input. For a password
			// the value attribute is left empty, so the current password is never sent to the
			// page, and a second NEW_VALUE2 field is added that macroUIResult compares against.
			if( ent.Type == UISchema.EUIDataType.Text || ent.Type == UISchema.EUIDataType.MailAddress || ent.Type == UISchema.EUIDataType.Password )
			{
				writer.WriteLine( "<p>" );
				writer.Write( "<input type='" );
				if( ent.Type == UISchema.EUIDataType.Password )
					writer.Write( "password" );
				else
					writer.Write( "text" );
				writer.Write( "' name='NEW_VALUE' value='" );
				if( ent.Type != UISchema.EUIDataType.Password )
					writer.Write( encodeAttributeValue( uip.db[fieldname].GetValueByString() ) );
				writer.WriteLine( "' />" );
				writer.WriteLine( "</p>" );
				if( ent.Type == UISchema.EUIDataType.Password )
				{
					writer.WriteLine( "<p>　確認のため、同じ値を2回入力してください。</p>" );
					writer.WriteLine( "<p>" );
					writer.Write( "<input type='password' name='NEW_VALUE2' value='" );
					writer.WriteLine( "' />" );
					writer.WriteLine( "</p>" );
					writer.WriteLine( "<p>　パスワードは上書きのみができます。現在の値を編集することはできません。</p>" );
				}
			}
			else if( ent.Type == UISchema.EUIDataType.CheckBox )
			{
				writer.WriteLine( "<p>" );
				// The checkbox sends DUMMY only when it is checked. When it is unchecked,
				// NEW_VALUE is missing from the post. The cast below assumes that a CheckBox entry
				// is stored as a UIDBFieldCheckBox.
				writer.Write( "<input type='checkbox' name='NEW_VALUE' value='DUMMY' " );

				if( ((UISchema.UIDBFieldCheckBox)uip.db[fieldname]).Value )
					writer.Write( "checked='checked'" );
				
				writer.Write( " />" );
				writer.Write( " 機能を指定する場合はチェックを入れてください。" );
				writer.WriteLine( "</p>" );
			}
			else if( ent.Type == UISchema.EUIDataType.TextArea )
			{
				writer.Write( "<textarea name='NEW_VALUE' rows='20' cols='60'>" );
				// The text area content is escaped with PlaneToHtmlForPre so the stored text comes
				// back exactly as typed on resubmit.
				writer.Write( Html.PlaneToHtmlForPre( uip.db[fieldname].GetValueByString() ) );
				writer.WriteLine( "</textarea>" );
			}
			if( ent.Detail != null )
			{
				writer.WriteLine( "<p>" );
				writer.WriteLine( getInnerXMLWithOutNamespace(ent.Detail) );
				writer.WriteLine( "</p>" );
			}

			writer.WriteLine( "<h3>デフォルト値</h3>" );
			writer.WriteLine( "<p>" );
			// In macroUIResult, any non-blank USE_DEFAULT wins over NEW_VALUE. The box starts
			// checked when the field currently uses the default.
			writer.Write( "<input type='checkbox' name='USE_DEFAULT' value='DUMMY'" );
			if( uip.db.IsDefaultValue(fieldname) )
			{
				writer.Write( " checked='checked'" );
			}
			writer.WriteLine( " /> デフォルト値を使用する。(指定値は無視されます)" );
			writer.WriteLine( "</p>" );
			writer.WriteLine( "<p>現在のデフォルト値:</p>" );
			writer.Write( "<ul><li>" );

			// Shows the default value the same way dumpDBValue shows the current one: preformatted
			// for a text area, hidden for a password, and escaped text otherwise, with an explicit
			// note when it is empty.
			if( ent.Type == UISchema.EUIDataType.TextArea )
			{
				HTMLAssist.WritePreText( writer, uip.db.GetDefaultValue(fieldname).GetValueByString() );
			}
			else if( ent.Type == UISchema.EUIDataType.Password )
			{
				writer.Write( "(非表示)" );
			}
			else
			{
				string val = Html.PlaneToHtml(uip.db.GetDefaultValue(fieldname).GetValueByString());
				if( val.Length > 0 )
				{
					writer.Write( val );
				}
				else
				{
					writer.Write( "(空文字列: 何も指定されていません)" );
				}
			}
			writer.Write( "</li></ul>" );

			writer.WriteLine( "<hr />" );
			writer.WriteLine( "<p>" );
			writer.Write( "<input type='submit' value='情報変更' />" );
			writer.Write( "<input type='reset' value='Reset' />" );
			writer.WriteLine( "</p>" );
			writer.WriteLine( "</form>" );

		}

		/// <summary>
		/// Processes the post from the edit form. The entry is looked up before the try block, so a
		/// blank FIELD or a failed lookup throws without writing the back link. Every other path,
		/// refusals included, ends in the finally block.
		/// </summary>
		private void macroUIResult(TextWriter writer, Hashtable paramTable)
		{
			UIParams uip = new UIParams( ml3Body, paramTable );

			string fieldname = Util.SafetyGet( paramTable, "FIELD" );

			if( fieldname.Trim().Length == 0 )
				throw new LTMacroException( "FIELDエラー: [" + fieldname + "]は無効な指定です。" );

			UISchema.PropertyEntry ent = uip.schema[fieldname];

			writer.WriteLine( "<h2>" );
			writer.Write( ent.Head );
			writer.Write( "の変更結果" );
			writer.WriteLine( "</h2>" );

			string useDefault = Util.SafetyGet(paramTable, "USE_DEFAULT").Trim();
			// doUseDefault is true for any USE_DEFAULT value that is not blank after trimming. The
			// checkbox sends DUMMY.
			bool doUseDefault = useDefault.Length > 0 ? true : false;

			try
			{
				if( doUseDefault )
				{
					// A password can never be reset to an empty default. This check comes before
					// the already-default check, so an empty password default reports the blank
					// refusal even when the field is already default.
					if( ent.Type == UISchema.EUIDataType.Password )
					{
						if( uip.db.GetDefaultValue(fieldname).GetValueByString().Length == 0 )
						{
							writer.WriteLine( "<p>　デフォルト値はブランク(空文字列)です。パスワードをブランクに変更することはできません。設定は変更されませんでした。</p>" );
							return;
						}
					}

					if( uip.db.IsDefaultValue(fieldname) )
					{
						writer.WriteLine( "<p>　既にデフォルト値が指定されています。設定は変更されませんでした。</p>" );
						return;
					}

					try
					{
						// Removing the stored record is what makes the field fall back to its
						// default. Update then persists the change.
						uip.db.RemoveRecord(fieldname);
						uip.db.Update();
					}
					catch( Exception e )
					{
						writer.WriteLine( "<p>　データの変更中にエラーが発生しました。</p>" );
						HTMLAssist.WritePreText( writer, e.ToString() );
						return;
					}

				}
				else
				{
					string newvalue = Util.SafetyGet(paramTable, "NEW_VALUE");
					string newvalue2 = Util.SafetyGet(paramTable, "NEW_VALUE2");

					// Values are trimmed for every type except a text area, which keeps its
					// whitespace and line breaks. For example, " x " becomes "x" before
					// validation.
					if( ent.Type != UISchema.EUIDataType.TextArea )
					{
						newvalue = newvalue.Trim();
						newvalue2 = newvalue2.Trim();
					}
				
					if( ent.Type == UISchema.EUIDataType.Password )
					{
						// The mismatch check runs first. Two empty entries pass it and are then
						// refused by the blank check below.
						if( newvalue != newvalue2 )
						{
							writer.WriteLine( "<p>　2回入力された文字列が一致しません。データは変更されませんでした。</p>" );
							return;
						}
						if( newvalue.Length == 0 )
						{
							writer.WriteLine( "<p>　パスワードをブランク(空文字列)に変更することはできません。設定は変更されませんでした。</p>" );
							return;
						}
					}

					if( ent.Type == UISchema.EUIDataType.MailAddress )
					{
						// The rejected value is escaped with PlaneToHtmlForText before it is
						// echoed.
						if( !RFC2822.ValidateMailAddress(newvalue) )
						{
							writer.WriteLine( "<p>　[" + Html.PlaneToHtmlForText(newvalue) + "]は、電子メールアドレスとして不適切な文字列です。内容をよくご確認ください。データは変更されませんでした。</p>" );
							return;
						}						
					}

					try
					{
						// CreateUIDBField converts the string using the schema for this field.
						// Failures from it or from Update are caught, and the full exception text
						// is written to the page.
						uip.db[fieldname] = UISchema.UIDBField.CreateUIDBField( uip.schema, fieldname, newvalue );
						uip.db.Update();
					}
					catch( Exception e )
					{
						writer.WriteLine( "<p>　データの変更中にエラーが発生しました。</p>" );
						HTMLAssist.WritePreText( writer, e.ToString() );
						return;
					}
				}

				// Reached only when neither branch returned, meaning the value was saved or reset
				// to the default.
				writer.WriteLine( "<p>　データは変更されました。</p>" );
				writer.Write( "<p>　現在の設定値: " );
				this.dumpDBValue( writer, ent, uip );
				writer.Write( "</p>" );
			}
			finally
			{
				// This runs after every return inside the try block, so the back link to
				// uiidx.html follows both refusals and errors. It is left out when
				// IsIDChangeRequest reports true for this field.
				if( !uip.IsIDChangeRequest(fieldname) )
				{
					writer.Write( "<p>　" );
					HTMLAssist.WriteAByUIParams( writer, "uiidx.html", "項目一覧ページへ戻る", null, uip );
					writer.WriteLine( "</p>" );
				}
			}
		}
		#endregion
	}
}
