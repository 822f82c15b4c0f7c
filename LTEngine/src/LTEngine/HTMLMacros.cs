/*
 * Renders the HTML fragments that page templates embed as named macros for a mailing-list server.
 * replaceHtmlMacro finds the matching "macro..." method by reflection, and each macro writes
 * markup for one page area, such as log pages, the subject list, log-file menus or admin
 * functions. The only state shared across calls is the MLBody and LTManual passed to the
 * constructor. List-specific macros first resolve the list from the request parameters through
 * myGetOneML. Admin actions run in two requests: a "...Conf" step renders a confirmation link that
 * repeats the parameters with the final FUNC, and that link's request performs the deletion or
 * change.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Web;
using System.Management;
using System.Reflection;
using System.Runtime.ExceptionServices;
using LTEngineAuthenticator;
using ListTeiAPI;
using ListTeiPublicExceptions;

using DataHandlerV4;

using UISchema;

using LTUtil;
using LTSysDef;

using NestedHtmlWriter;

namespace LTEngine {
	public partial class HTMLMacros {
		/// <summary>
		/// Shown by macroOneLogSub in place of a message body that is empty once trimCRLF has
		/// removed its line breaks.
		/// </summary>
		const string emptyMessageMarker = "(本文に何も入力されていません)";
		/// <summary>
		/// Source of the per-list lookup (GetOneML), the server-wide file layout and the Contents
		/// object.
		/// </summary>
		private MLBody ml3Body;
		private LTManual ltManual;

		/// <summary>
		/// Read through ml3Body on every access, so the current ml3Body.ContentsObj is used each
		/// time rather than a value captured in the constructor.
		/// </summary>
		private Contents contentsObj {
			get {
				return this.ml3Body.ContentsObj;
			}
		}

		public HTMLMacros( MLBody ml3Body, LTManual ltManual ) {
			this.ml3Body = ml3Body;
			this.ltManual = ltManual;
		}

		/// <summary>
		/// Reads USER with the same Util.SafetyGet lookup that the validators below use inline.
		/// </summary>
		private string getUser( Hashtable paramTable ) {
			return Util.SafetyGet( paramTable, "USER" );
		}

		private string getPassword( Hashtable paramTable ) {
			return Util.SafetyGet( paramTable, "PASS" );
		}

		/// <summary>
		/// Exception.ToString includes the type, message and stack trace; the whole text is escaped
		/// so it can sit inside a paragraph of the page.
		/// </summary>
		private string createExceptionString( Exception e ) {
			return "[FATAL ERROR: " + LTUtil.Html.PlaneToHtmlForText( e.ToString() ) + "]";
		}

		/// <summary>
		/// Callers never receive null: an unknown or missing list id turns into LTMacroException
		/// here, before any member of the list object is touched.
		/// </summary>
		private ML4OneML myGetOneML( Hashtable paramTable ) {
			ML4OneML mldb = this.ml3Body.GetOneML( paramTable );
			if ( mldb == null ) {
				throw new LTMacroException( "MLIDエラー" );
			}
			return mldb;
		}

		/// <summary>
		/// The USER parameter is compared with the list's "mladmin" property case-insensitively, by
		/// upper-casing both sides, and PASS with "mladminpassword" exactly. On success the list
		/// object is returned; on failure LTMacroException is thrown. An unknown list fails
		/// earlier, inside myGetOneML.
		/// </summary>
		private ML4OneML validateAdmin( Hashtable hash ) {
			ML4OneML mldb = this.myGetOneML( hash );
			string user = Util.SafetyGet( hash, "USER" );
			string password = Util.SafetyGet( hash, "PASS" );
			if ( mldb.BasicInfoDB.GetProperty( "mladmin" ).ToUpper().Equals( user.ToUpper() ) && ( mldb.BasicInfoDB.GetProperty( "mladminpassword" ).Equals( password ) ) ) {
				return mldb;
			}
			throw new LTMacroException( "管理者を認証できません" );
		}

		/// <summary>
		/// Same test as validateMember, but it answers false instead of throwing, including when no
		/// list matches the parameters.
		/// </summary>
		private bool isValidMember( Hashtable hash ) {
			ML4OneML mldb = ml3Body.GetOneML( hash );
			if ( mldb == null ) {
				return false;
			}

			string user = Util.SafetyGet( hash, "USER" );
			string password = Util.SafetyGet( hash, "PASS" );
			if ( mldb.MemberDB.ValidateMember( user, password ) ) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Throwing counterpart of isValidMember; replaceHtmlMacro passes the list it returns to
		/// the ProfSub macros.
		/// </summary>
		private ML4OneML validateMember( Hashtable hash ) {
			ML4OneML mldb = this.myGetOneML( hash );
			string user = Util.SafetyGet( hash, "USER" );
			string password = Util.SafetyGet( hash, "PASS" );
			if ( mldb.MemberDB.ValidateMember( user, password ) ) {
				return mldb;
			}
			throw new LTMacroException( "メンバー認証できません" );
		}

		/// <summary>
		/// The server-wide credentials come from OnePortDB; the ID is matched ignoring case and the
		/// password exactly. A match returns normally and anything else throws LTMacroException.
		/// </summary>
		private void validateSuperAdmin( Hashtable paramTable ) {
			IDPass idpass = contentsObj.OnePortDB.GetSuperAdminIDAndPassword();
			if ( Util.SafetyGet( paramTable, "USER" ).ToUpper() == idpass.ID.ToUpper() && Util.SafetyGet( paramTable, "PASS" ) == idpass.Password ) {
				return;
			}
			throw new LTMacroException( "サーバ管理者を認証できません。" );
		}

		//　targetpath には、.ml2 などの拡張子が実際にはないファイルを指定しても良い。
		private void writeLogMenuSub( TextWriter writer, string targetpath, string humanReadableName, string navigateDownloadBase, string navigateDeleteTo, string mlid ) {
			// Finds every sibling file with the target's base name and any extension: a targetpath
			// ending in inbox.ml2 gives the pattern "inbox.*". Directory.GetFiles throws if the
			// directory itself is missing, and that exception leaves this method.
			string[] filesInLogDir = Directory.GetFiles( Path.GetDirectoryName( targetpath ), Path.GetFileNameWithoutExtension( targetpath ) + ".*" );
			foreach ( string fullpathTailer in filesInLogDir ) {
				string fileType;
				// Only .ml4 files (in any letter case) and extensions that LogBackupManager
				// accepts as backups are listed; other files with the same base name are skipped.
				if ( Path.GetExtension( fullpathTailer ).ToLower() == ".ml4" ) {
					fileType = "正ログ ファイル";
				} else if ( LogBackupManager.IsBackupFile( Path.GetExtension( fullpathTailer ) ) ) {
					fileType = "バックアップ ログ ファイル";
				} else {
					continue;
				}
				writer.Write( "<li>" );
				StringBuilder targetDescription = new StringBuilder();
				targetDescription.Append( humanReadableName );
				targetDescription.Append( "・" );
				targetDescription.Append( fileType );
				targetDescription.Append( " (" );
				targetDescription.Append( Path.GetFileName( fullpathTailer ) );
				targetDescription.Append( " / " );
				// The file can vanish or be locked between listing and sizing.
				// FileNotFoundException derives from IOException, so in that case the size is
				// shown as unknown and the rest of the menu is still written.
				try {
					targetDescription.Append( new FileInfo( fullpathTailer ).Length );
				}
				catch ( IOException ) {
					targetDescription.Append( "不明" );
				}
				targetDescription.Append( "bytes)" );
				// The description is escaped for the visible text, while WriteA receives the
				// unescaped string as its fourth argument.
				writer.Write( LTUtil.Html.PlaneToHtmlForText( targetDescription.ToString() ) );
				writer.Write( " [" );
				// The download URL is the base prefix followed by the bare file name, for example
				// adminlog/<list id>/inbox.ml4 from the admin menu.
				HTMLAssist.WriteA( writer, navigateDownloadBase + Path.GetFileName( fullpathTailer ), "ダウンロード", null, targetDescription.ToString(), new ParamPair[] {} );
				writer.Write( "][" );
				// mlid is null for the server-wide logs of macroSuperLogMenu, so those delete
				// links carry no MLID; list logs include it so the admin page can find the list
				// again.
				if ( mlid != null ) {
					HTMLAssist.WriteA( writer, navigateDeleteTo, "削除", null, targetDescription.ToString(), new ParamPair[] { new ParamPair( "FUNC", "DeleteLogConf" ), new ParamPair( "TARGET", Path.GetFileName( fullpathTailer ) ), new ParamPair( "MLID", mlid ) } );
				} else {
					HTMLAssist.WriteA( writer, navigateDeleteTo, "削除", null, targetDescription.ToString(), new ParamPair[] { new ParamPair( "FUNC", "DeleteLogConf" ), new ParamPair( "TARGET", Path.GetFileName( fullpathTailer ) ) } );
				}
				writer.WriteLine( "]</li>" );
			}
		}

		private void writeOutboxMenuSub( TextWriter writer, string navigateDownloadBase, string navigateDeleteTo, ML4OneML mldb ) {
			// Each outbox file covers 100 message numbers starting at the base number taken from
			// its path; a base of 101 is labelled 101～200.
			string[] outboxFiles = mldb.Log.GetOutboxPaths();
			foreach ( string outboxFilePath in outboxFiles ) {
				int baseNumber = LogManager.GetOutboxBaseNumber( outboxFilePath );
				writer.Write( "<li>" );
				string targetDescription = "過去メッセージ " + baseNumber.ToString() + "～" + ( baseNumber + 99 ).ToString();
				StringBuilder targetDescriptionBuilder = new StringBuilder();
				targetDescriptionBuilder.Append( targetDescription );
				targetDescriptionBuilder.Append( " outboxファイル" );
				targetDescriptionBuilder.Append( ": (" );
				targetDescriptionBuilder.Append( Path.GetFileName( outboxFilePath ) );
				targetDescriptionBuilder.Append( " / " );
				try {
					targetDescriptionBuilder.Append( new FileInfo( outboxFilePath ).Length.ToString() );
				}
				catch ( IOException ) {
					targetDescriptionBuilder.Append( "不明" );
				}
				targetDescriptionBuilder.Append( "bytes)" );
				writer.Write( LTUtil.Html.PlaneToHtmlForText( targetDescriptionBuilder.ToString() ) );
				writer.Write( " [" );
				HTMLAssist.WriteA( writer, navigateDownloadBase + Path.GetFileName( outboxFilePath ), "ダウンロード", null, targetDescriptionBuilder.ToString(), new ParamPair[] {} );
				writer.Write( "]" );
				// The delmsg companion gets only a download link and only when it exists; deleting
				// it goes through the single DeleteOutboxConf link for the whole range.
				string delmsgPath = LogManager.GetDelMsgFullPath( outboxFilePath );
				if ( File.Exists( delmsgPath ) ) {
					StringBuilder delmsgDescriptionBuilder = new StringBuilder();
					delmsgDescriptionBuilder.Append( targetDescription );
					delmsgDescriptionBuilder.Append( " delmsgファイル:" );
					delmsgDescriptionBuilder.Append( " (" );
					delmsgDescriptionBuilder.Append( Path.GetFileName( delmsgPath ) );
					delmsgDescriptionBuilder.Append( " / " );
					try {
						delmsgDescriptionBuilder.Append( new FileInfo( delmsgPath ).Length.ToString() );
					}
					catch ( IOException ) {
						delmsgDescriptionBuilder.Append( "不明" );
					}
					delmsgDescriptionBuilder.Append( "bytes)" );
					writer.Write( LTUtil.Html.PlaneToHtmlForText( delmsgDescriptionBuilder.ToString() ) );
					writer.Write( " [" );
					HTMLAssist.WriteA( writer, navigateDownloadBase + Path.GetFileName( delmsgPath ), "ダウンロード", null, delmsgDescriptionBuilder.ToString(), new ParamPair[] {} );
					writer.Write( "]" );
				}
				writer.Write( " 全メッセージファイル:" );
				writer.Write( "[" );
				// One delete link per outbox block, labelled with the range alone; TARGET is the
				// outbox file name, from which the later steps derive the range again.
				HTMLAssist.WriteA( writer, navigateDeleteTo, "削除", null, targetDescription, new ParamPair[] { new ParamPair( "FUNC", "DeleteOutboxConf" ), new ParamPair( "TARGET", Path.GetFileName( outboxFilePath ) ), new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) } );
				writer.WriteLine( "]</li>" );
			}
		}

		/// <summary>
		/// Lists this list's outbox blocks first, then its four log families. All files download
		/// under adminlog/&lt;list id&gt;/ and are deleted through 1ml_adminfunc.html.
		/// </summary>
		private void macroAdminLogMenu( TextWriter writer, Hashtable paramTable ) {
			ML4OneML mldb = this.myGetOneML( paramTable );
			writer.WriteLine( "<ul>" );
			writeOutboxMenuSub( writer, "adminlog/" + mldb.BasicInfoDB.IDName + "/", "1ml_adminfunc.html", mldb );
			writeLogMenuSub( writer, mldb.FileLayout.GetInboxFileName(), "通常用POPアカウントへの受信メールの記録", "adminlog/" + mldb.BasicInfoDB.IDName + "/", "1ml_adminfunc.html", mldb.BasicInfoDB.IDName );
			writeLogMenuSub( writer, mldb.FileLayout.GetCmdInboxFileName(), "コマンドメール用POPアカウントへの受信メールの記録", "adminlog/" + mldb.BasicInfoDB.IDName + "/", "1ml_adminfunc.html", mldb.BasicInfoDB.IDName );
			writeLogMenuSub( writer, mldb.FileLayout.GetEtcOutboxFileName(), "通常配送以外の送信メールの記録", "adminlog/" + mldb.BasicInfoDB.IDName + "/", "1ml_adminfunc.html", mldb.BasicInfoDB.IDName );
			writeLogMenuSub( writer, mldb.FileLayout.GetAccessLogFileName(), "このリスト板の簡易httpd機能のアクセスログ", "adminlog/" + mldb.BasicInfoDB.IDName + "/", "1ml_adminfunc.html", mldb.BasicInfoDB.IDName );
			writer.WriteLine( "</ul>" );
		}

		/// <summary>
		/// Server logs that belong to no list; the null mlid keeps MLID out of the links, which
		/// point at superfunc.html.
		/// </summary>
		private void macroSuperLogMenu( TextWriter writer, Hashtable paramTable ) {
			writer.WriteLine( "<ul>" );
			writeLogMenuSub( writer, ml3Body.FileLayout.GetOtherEtcOutboxFileName(), "どのリスト板にも属さない送信メールの記録", "serverlog/", "superfunc.html", null );
			writeLogMenuSub( writer, ml3Body.FileLayout.GetOtherAccessLogFileName(), "全てのリスト板を含む簡易httpd機能のアクセスログ", "serverlog/", "superfunc.html", null );
			writer.WriteLine( "</ul>" );
		}

		/// <summary>
		/// Deletes nothing itself. It renders a link that repeats TARGET, plus MLID when one is
		/// given, with FUNC=DeleteLog, so only a second request removes the file.
		/// </summary>
		private void writeDeleteLogConf( TextWriter writer, string navigateDeleteTo, string target, string mlid ) {
			writer.WriteLine( "<h1>ログファイル削除の確認</h1>" );
			writer.Write( "<p>　以下のファイルを削除しようとしています。" );
			writer.Write( "削除したファイルは戻りません。バックアップ ファイルも作成されません。" );
			writer.Write( "削除しない場合は、以下の<strong>このファイルを本当に削除する</strong>を選択せず、他のページに移動してください。" );
			writer.WriteLine( "本当に削除するかどうか、よく確認してください。</p>" );
			writer.Write( "<p>削除しようとしているファイル: <strong>" );
			writer.Write( LTUtil.Html.PlaneToHtmlForText( target ) );
			writer.WriteLine( "</strong></p>" );
			writer.Write( "<p>　" );
			if ( mlid != null ) {
				HTMLAssist.WriteA( writer, navigateDeleteTo, "このファイルを本当に削除する", new ParamPair[] { new ParamPair( "FUNC", "DeleteLog" ), new ParamPair( "TARGET", target ), new ParamPair( "MLID", mlid ) } );
			} else {
				HTMLAssist.WriteA( writer, navigateDeleteTo, "このファイルを本当に削除する", new ParamPair[] { new ParamPair( "FUNC", "DeleteLog" ), new ParamPair( "TARGET", target ) } );
			}
			writer.Write( "</p>" );
		}

		/// <summary>
		/// The range shown is derived from the target name in the same way as in the outbox menu.
		/// MLID is always included because outbox files belong to a list.
		/// </summary>
		private void writeDeleteOutboxConf( TextWriter writer, string navigateDeleteTo, string target, string mlid ) {
			writer.WriteLine( "<h1>過去メッセージ ファイル削除の確認</h1>" );
			writer.Write( "<p>　100メッセージ単位で記録されている過去メッセージ ファイルを削除しようとしています。" );
			writer.Write( "outboxファイル、delmsgファイル、logsディレクトリ以下の各ファイルが対象となります。" );
			writer.Write( "削除したファイルは戻りません。バックアップ ファイルも作成されません。" );
			writer.Write( "削除しない場合は、以下の<strong>メッセージ ファイルを本当に削除する</strong>を選択せず、他のページに移動してください。" );
			writer.WriteLine( "本当に削除するかどうか、よく確認してください。</p>" );
			writer.Write( "<p>　削除しようとしている対象範囲: <strong>" );
			int baseNumber = LogManager.GetOutboxBaseNumber( target );
			writer.Write( baseNumber );
			writer.Write( "～" );
			writer.Write( baseNumber + 99 );
			writer.WriteLine( "</strong></p>" );
			writer.Write( "<p>　" );
			HTMLAssist.WriteA( writer, navigateDeleteTo, "メッセージ ファイルを本当に削除する", new ParamPair[] { new ParamPair( "FUNC", "DeleteOutbox" ), new ParamPair( "TARGET", target ), new ParamPair( "MLID", mlid ) } );
			writer.Write( "</p>" );
		}

		/// <summary>
		/// invalidFileName is decided by the caller; when it is set, no file is touched. Only
		/// IOException is caught here, so other exceptions from File.Delete, such as
		/// UnauthorizedAccessException, propagate to the caller.
		/// </summary>
		private void writeAndDoDeleteLog( TextWriter writer, string fullpath, bool invalidFileName ) {
			writer.WriteLine( "<h1>ログファイルの削除、実行結果</h1>" );
			writer.Write( "<p>対象ファイル: <strong>" );
			writer.Write( LTUtil.Html.PlaneToHtmlForText( Path.GetFileName( fullpath ) ) );
			writer.WriteLine( "</strong></p>" );
			if ( invalidFileName ) {
				writer.WriteLine( "<p>削除が許可されないファイル名が指定されました。ファイルは削除されません。</p>" );
				return;
			}
			// A missing file only produces a message, so following the same confirmation link
			// twice just reports the file as already gone.
			if ( ! File.Exists( fullpath ) ) {
				writer.WriteLine( "<p>指定されたファイルは存在しません。既に削除されている可能性があります。</p>" );
				return;
			}
			try {
				File.Delete( fullpath );
			}
			catch ( IOException ) {
				writer.WriteLine( "<p>ログファイルは削除できませんでした。</p>" );
				return;
			}
			writer.WriteLine( "<p>ログファイルは正常に削除されました。</p>" );
		}

		/// <summary>
		/// Only the base number parsed from the path is used, and RemoveOutboxPermanent removes by
		/// that number. The success text is written whenever the call returns, and exceptions
		/// propagate.
		/// </summary>
		private void writeAndDoDeleteOutbox( TextWriter writer, string fullpath, ML4OneML mldb ) {
			writer.WriteLine( "<h1>メッセージ ファイルの削除、実行結果</h1>" );
			writer.Write( "<p>　対象範囲: <strong>" );
			int baseNumber = LogManager.GetOutboxBaseNumber( fullpath );
			writer.Write( baseNumber );
			writer.Write( "～" );
			writer.Write( baseNumber + 99 );
			writer.WriteLine( "</strong></p>" );
			mldb.Log.RemoveOutboxPermanent( baseNumber );
			writer.WriteLine( "<p>ログファイルは正常に削除されました。</p>" );
		}

		/// <summary>
		/// A negative number stands for "no message"; writeEditMessageRefer passes -1 when the
		/// reference is to be cleared.
		/// </summary>
		private void writeMessageShortInfo( TextWriter writer, int messageNumber, ML4OneML mldb ) {
			if ( messageNumber < 0 ) {
				writer.WriteLine( "<p>・メッセージはありません。</p>" );
				return;
			}
			MailHeaders header = mldb.Log.GetContentHeader( messageNumber );
			writer.Write( "<p>・メッセージ番号 " );
			writer.Write( messageNumber );
			writer.WriteLine( "</p>" );
			writer.Write( "<p>・サブジェクト " );
			// HTMLとして出力する際にはデコードし、HTMLとして無害な文字列にする
			writer.Write( LTUtil.Html.PlaneToHtmlForText( LTUtil.MIME.DecodeMimeHeader( header[ "Subject" ] ) ) );
			writer.WriteLine( "</p>" );
			writer.Write( "<p>・投稿者 " );
			// HTMLとして出力する際にはデコードし、HTMLとして無害な文字列にする
			writer.Write( LTUtil.Html.PlaneToHtmlForText( LTUtil.MIME.DecodeMimeHeader( header[ "From" ] ) ) );
			writer.WriteLine( "</p>" );
		}

		/// <summary>
		/// Both the preview (EditMessageReferConf) and the final step (EditMessageRefer) run the
		/// same checks in this order: source parses, source exists, then the destination. For the
		/// destination, blank means clear the reference; otherwise it must parse, exist, differ
		/// from the source and not be newer. The final request re-validates rather than trusting
		/// the preview.
		/// </summary>
		private void writeEditMessageRefer( TextWriter writer, ML4OneML mldb, string func, Hashtable paramTable, string srcMessageNumberString, string dstMessageNumberString ) {
			writer.Write( "<h1>" );
			macroAdminFuncTitle( writer, paramTable );
			writer.Write( "</h1>" );

			int srcMessageNumber = 0;
			try {
				srcMessageNumber = Int32.Parse( srcMessageNumberString );
			}
			catch ( FormatException ) {
				writer.WriteLine( "<p>参照を変更するメッセージ番号を解釈できません。半角数字で入力してください。</p>" );
				return;
			}

			if ( ! mldb.Log.HasMessage( srcMessageNumber ) ) {
				writer.Write( "<p>メッセージ番号 " );
				writer.Write( srcMessageNumber );
				writer.WriteLine( " は見つかりません。</p>" );
				return;
			}

			int dstMessageNumber = 0;
			// Trim lets a destination of only spaces count as blank, so it also becomes -1.
			if ( dstMessageNumberString.Trim().Length == 0 ) {
				// 空文字列だったら削除して親参照無し状態にする
				dstMessageNumber = -1;
			}
			else {
				try {
					dstMessageNumber = Int32.Parse( dstMessageNumberString );
				}
				catch ( FormatException ) {
					writer.WriteLine( "<p>新しい参照先メッセージ番号を解釈できません。半角数字で入力してください。</p>" );
					return;
				}
				if ( ! mldb.Log.HasMessage( dstMessageNumber ) ) {
					writer.Write( "<p>メッセージ番号 " );
					writer.Write( dstMessageNumber );
					writer.WriteLine( " は見つかりません。</p>" );
					return;
				}
				if ( dstMessageNumber == srcMessageNumber ) {
					writer.WriteLine( "<p>参照を変更するメッセージ番号と新しい参照先メッセージ番号が同じです。自分自身を参照することはできません。</p>" );
					return;
				}
				// A message may point only at an older number: with source 10, a destination of 12
				// is rejected and 5 passes.
				if ( dstMessageNumber > srcMessageNumber ) {
					writer.WriteLine( "<p>メッセージ自身の番号よりも古い番号を参照させることはできません。</p>" );
					return;
				}
			}

			// Any other FUNC renders the preview; macroAdminFunc routes only these two values
			// here.
			if ( func == "EditMessageRefer" ) {
				mldb.Log.ReplaceMessageRefer( srcMessageNumber, dstMessageNumber, mldb.BasicInfoDB.IDName );
				writer.WriteLine( "<p>　処理は正常に終了しました。</p>" );
			}
			else {
				MailHeaders srcHead = mldb.Log.GetContentHeader( srcMessageNumber );
				// The current parent is read from the source headers for this list's id; if it is
				// negative, the preview shows "no message" under that heading.
				int before = MessageReferences.GetReferenceMessageNumber( srcHead, mldb.BasicInfoDB.IDName );

				writer.WriteLine( "<p>メッセージの参照を変更しようしています。</p>" );
				writer.Write( "<h2>メッセージ番号 " );
				writer.Write( srcMessageNumber );
				writer.WriteLine( " のメッセージ</h2>" );
				writeMessageShortInfo( writer, srcMessageNumber, mldb );

				writer.Write( "<h2>メッセージ番号 " );
				writer.Write( srcMessageNumber );
				writer.WriteLine( " のメッセージが現在参照しているメッセージ</h2>" );
				writeMessageShortInfo( writer, before, mldb );

				writer.Write( "<h2>メッセージ番号 " );
				writer.Write( srcMessageNumber );
				writer.WriteLine( " のメッセージが変更後に参照しようとしているメッセージ</h2>" );
				writeMessageShortInfo( writer, dstMessageNumber, mldb );

				writer.WriteLine( "<h2>変更の実行</h2>" );
				writer.WriteLine( "<p>以上の変更を行う場合は、以下のリンクをクリックしてください。</p>" );
				writer.Write( "<p>　[" );
				// The link carries the strings exactly as entered, not the parsed numbers, so the
				// final step parses and checks them again.
				HTMLAssist.WriteA( writer, "1ml_adminfunc.html", "メッセージの参照を変更する", new ParamPair[] { new ParamPair( "MLID", mldb.BasicInfoDB.IDName ), new ParamPair( "FUNC", "EditMessageRefer" ), new ParamPair( "SRCMESSAGENUMBER", srcMessageNumberString ), new ParamPair( "DSTMESSAGENUMBER", dstMessageNumberString ) } );
				writer.WriteLine( "]</p>" );
			}
		}

		/// <summary>
		/// The new value must be a positive integer greater than the highest stored message number,
		/// and the stored count is one less than it. With a maximum of 500, entering 500 is
		/// refused, while 501 stores 500 and the next delivered message is numbered 501.
		/// </summary>
		private void setMessageCounter( ML4OneML mldb, TextWriter writer, Hashtable paramTable ) {
			writer.Write( "<h1>" );
			macroAdminFuncTitle( writer, paramTable );
			writer.Write( "</h1>" );
			string newCounterNumberString = Util.SafetyGet( paramTable, "NEWCOUNTERNUMBER" );
			// A blank value is refused before parsing so the admin gets a specific message instead
			// of a format error.
			if ( newCounterNumberString.Trim().Length == 0 ) {
				writer.WriteLine( "<p>新しいメッセージカウント番号の値が入力されていないため受け付けられませんでした。</p>" );
				return;
			}
			int newCounterNumber = 0;
			try {
				newCounterNumber = Int32.Parse( newCounterNumberString );
			}
			catch ( FormatException ) {
				writer.WriteLine( "<p>" + LTUtil.Html.PlaneToHtmlForText( newCounterNumberString ) + "は、書式が正しくないため受け付けられませんでした。</p>" );
				writer.WriteLine( "<p>処理は行われませんでした。</p>" );
				return;
			}
			// Zero and negative values are refused.
			if ( newCounterNumber < 1 ) {
				writer.WriteLine( "<p>新しいメッセージカウント番号は1より大きな整数でなければなりません。[" + newCounterNumberString.ToString() + "]</p>" );
				writer.WriteLine( "<p>処理は行われませんでした。</p>" );
				return;
			}
			// Equality is refused as well, so the next number cannot coincide with a message
			// already in the log.
			if ( newCounterNumber <= mldb.Log.GetMaxMessageCount() ) {
				writer.WriteLine( "<p>" +
					"新しいメッセージカウント番号は既存の最大メッセージ番号[" +
					mldb.Log.GetMaxMessageCount() +
					"]より大きな整数でなければなりません。[" +
					newCounterNumber +
					"]</p>" );
				writer.WriteLine( "<p>処理は行われませんでした。</p>" );
				return;
			}
			mldb.MessageCountDB.SetMessageCount( newCounterNumber - 1 );
			writer.WriteLine( "<p>" +
				"メッセージカウント番号を[" +
				newCounterNumber +
				"]に変更しました。次に配送されるメッセージの番号は[" +
				newCounterNumber +
				"]となります。" +
				"</p>" );
			writer.WriteLine( "<p>処理は完了しました。</p>" );
			// 敢えてメーリングリストの復旧はさせないこととする。
		}

		/// <summary>
		/// Titles for this list's admin functions. Any other FUNC, including a missing one (a null
		/// string falls to default), goes to macroSuperFuncTitle.
		/// </summary>
		private void macroAdminFuncTitle( TextWriter writer, Hashtable paramTable ) {
			string func = (string)paramTable[ "FUNC" ];
			switch ( func ) {
				case "EditMessageReferConf":
					writer.Write( "メッセージ参照変更の確認" );
					return;
				case "EditMessageRefer":
					writer.Write( "メッセージ参照変更の結果" );
					return;
				case "DeleteMsgConf":
					writer.Write( "メッセージ削除の確認" );
					return;
				case "DeleteMsg":
					writer.Write( "メッセージ削除の結果" );
					return;
				case "DeleteOutboxConf":
					writer.Write( "過去メッセージのファイル削除の確認" );
					return;
				case "DeleteOutbox":
					writer.Write( "過去メッセージのファイル削除の結果" );
					return;
				case "ResetPasswordConfirm":
					writer.Write( "パスワード リセットの確認" );
					return;
				case "ResetPassword":
					writer.Write( "パスワード リセットの結果" );
					return;
				case "SetMessageCounter":
					writer.Write( "メッセージカウント番号の変更の結果" );
					return;
				default:
					macroSuperFuncTitle( writer, paramTable );
					return;
			}
		}

		/// <summary>
		/// FUNC selects the action; a missing FUNC is null, falls to default, and only the
		/// "undefined function" notice is written.
		/// </summary>
		private void macroAdminFunc( TextWriter writer, Hashtable paramTable ) {
			ML4OneML mldb = this.myGetOneML( paramTable );
			string func = (string)paramTable[ "FUNC" ];
			switch ( func ) {
				case "EditMessageReferConf":
				case "EditMessageRefer":
					writeEditMessageRefer( writer, mldb, Util.SafetyGet( paramTable, "FUNC" ), paramTable, Util.SafetyGet( paramTable, "SRCMESSAGENUMBER" ), Util.SafetyGet( paramTable, "DSTMESSAGENUMBER" ) );
					break;

				case "DeleteLogConf":
					writeDeleteLogConf( writer, "1ml_adminfunc.html", (string)paramTable[ "TARGET" ], mldb.BasicInfoDB.IDName );
					break;
				case "DeleteLog":
					// The path is the base directory joined with TARGET. The refusal flag is the
					// negation of AdminLogResponseDocument.IsAcceptName for this list id, so names
					// it does not accept are never passed to File.Delete.
					writeAndDoDeleteLog( writer, Path.Combine( ml3Body.FileLayout.BaseDirectory, (string)paramTable[ "TARGET" ] ), ! AdminLogResponseDocument.IsAcceptName( mldb.BasicInfoDB.IDName, (string)paramTable[ "TARGET" ] ) );
					break;

				case "DeleteOutboxConf":
					writeDeleteOutboxConf( writer, "1ml_adminfunc.html", (string)paramTable[ "TARGET" ], mldb.BasicInfoDB.IDName );
					break;
				case "DeleteOutbox":
					// The joined path is used only to derive the base number of the block to
					// remove.
					writeAndDoDeleteOutbox( writer, Path.Combine( ml3Body.FileLayout.BaseDirectory, (string)paramTable[ "TARGET" ] ), mldb );
					break;

				case "DeleteMsgConf":
					writer.Write( "<h1>メッセージ削除の確認</h1>" );
					// One helper serves both steps: doDelete false renders the confirmation and
					// true deletes. confirmUser is false, so the admin path does not compare the
					// sender with USER.
					deleteMsgSub( mldb, writer, paramTable, "1ml_adminfunc.html", false, false );
					break;
				case "DeleteMsg":
					writer.Write( "<h1>メッセージ削除の結果</h1>" );
					deleteMsgSub( mldb, writer, paramTable, "1ml_adminfunc.html", true, false );
					break;
				case "ResetPasswordConfirm":
					writer.Write( "<h1>パスワード リセットの確認</h1>" );
					resetPassword( mldb, writer, paramTable, "1ml_adminfunc.html", false );
					break;
				case "ResetPassword":
					writer.Write( "<h1>パスワード リセットの結果</h1>" );
					// The final step passes an empty navigation target, whereas the confirmation
					// step passes 1ml_adminfunc.html.
					resetPassword( mldb, writer, paramTable, string.Empty, true );
					break;

				case "SetMessageCounter":
					setMessageCounter( mldb, writer, paramTable );
					break;
				default:
					writer.WriteLine( "<p>未定義の機能です。処理は行われません。</p>" );
					break;
			}
		}

		/// <summary>
		/// Only the two member-side deletion functions have titles; every other FUNC is labelled as
		/// undefined.
		/// </summary>
		private void macroMLFuncTitle( TextWriter writer, Hashtable paramTable ) {
			string func = (string)paramTable[ "FUNC" ];
			switch ( func ) {
				case "DeleteMsgConf":
					writer.Write( "メッセージ削除の確認" );
					break;
				case "DeleteMsg":
					writer.Write( "メッセージ削除の結果" );
					break;
				default:
					writer.Write( "未定義の機能" );
					break;
			}
		}

		/// <summary>
		/// A blank REASON becomes a placeholder, which is carried into the confirmation link and so
		/// reaches DeleteMessage on the final step. A FileNotFoundException from GetContentHeader
		/// is reported as a missing message, and MailAddressOnly reduces the From header to the
		/// bare address.
		/// </summary>
		private void deleteMsgSub( ML4OneML mldb, TextWriter writer, Hashtable paramTable, string navigationTo, bool doDelete, bool confirmUser ) {
			string messageNumberString = Util.SafetyGet( paramTable, "MESSAGENUMBER" );
			string reason = Util.SafetyGet( paramTable, "REASON" );
			if ( reason.Length == 0 ) {
				reason = "(削除理由は指定されていません)";
			}
			int messageNumber;
			try {
				messageNumber = Int32.Parse( messageNumberString );
			}
			catch ( FormatException ) {
				writer.WriteLine( "<p>　指定されたメッセージ番号を解釈できません。半角数字を用いて指定してください。</p>" );
				writer.WriteLine( "<p>　解釈できなかった番号指定: " + LTUtil.Html.PlaneToHtmlForText( messageNumberString ) + "</p>" );
				return;
			}
			string sourceAddress;
			try {
				MailHeaders targetHeader = mldb.Log.GetContentHeader( messageNumber );
				sourceAddress = RFC2822.MailAddressOnly( targetHeader[ "From" ] );
			}
			catch ( FileNotFoundException ) {
				writer.WriteLine( "<p>　指定された番号のメッセージを発見できませんでした。</p>" );
				writer.WriteLine( "<p>　発見できなかった指定番号: " + LTUtil.Html.PlaneToHtmlForText( messageNumber.ToString() ) + "</p>" );
				return;
			}
			// For member self-deletion, the reduced sender address must equal the authenticated
			// USER ignoring case, or nothing is shown beyond the refusal.
			if ( confirmUser ) {
				if ( sourceAddress.ToLower() != Util.SafetyGet( paramTable, "USER" ).ToLower() ) {
					writer.WriteLine( "<p>　認証された電子メールアドレス(" + LTUtil.Html.PlaneToHtmlForText( Util.SafetyGet( paramTable, "USER" ) ) + ")と、指定されたメッセージの送信元電子メールアドレス(" + LTUtil.Html.PlaneToHtmlForText( sourceAddress ) + ")が一致しません。</p>" );
					writer.WriteLine( "<p>　削除は実行できません。</p>" );
					return;
				}
			}
			writer.WriteLine( "<p>　削除対象のメッセージ番号: " + messageNumber + "</p>" );
			writer.WriteLine( "<p>　削除理由: " + LTUtil.Html.PlaneToHtmlForText( reason ) + "</p>" );
			if ( doDelete ) {
				mldb.Log.DeleteMessage( messageNumber, reason );
				writer.WriteLine( "<p class='warntext'>　削除は完了しました。</p>" );
				return;
			}
			writer.WriteLine( "<p class='warntext'>　これより指定されたメッセージの削除を行います。</p>" );
			writer.WriteLine( "<p class='warntext'>　削除処理はやり直すことができません。良く内容をご確認下さい。</p>" );
			writer.WriteLine( "<p class='warntext'>　本当に削除する場合は、下記の「このメッセージ本当に削除する」をクリックしてください。</p>" );
			writer.Write( "<p>　" );
			// The link carries the parsed number, not the raw text, together with the effective
			// reason, so the final request repeats the same checks on normalised input.
			HTMLAssist.WriteA( writer, navigationTo, "このメッセージを本当に削除する", new ParamPair[] { new ParamPair( "FUNC", "DeleteMsg" ), new ParamPair( "MESSAGENUMBER", messageNumber.ToString() ), new ParamPair( "REASON", reason ), new ParamPair( "MLID", mldb.BasicInfoDB.IDName ) } );
			writer.Write( "</p>" );
		}

		/// <summary>
		/// The mail body is the caller's text after response-macro replacement for the recipient,
		/// then an optional reason block, then the new password. It is sent from the list address
		/// with an ISO-2022-JP MIME-encoded subject wrapped at 72. The method returns false after
		/// writing the error when the sender returns a message or throws IOException or
		/// CommunicateException, and true otherwise.
		/// </summary>
		private bool notifyNewPassword( ML4OneML mldb, TextWriter writer, string mailAddress, string newPassword, string mainText, string reason ) {
			try {
				StringBuilder mailBody = new StringBuilder();
				mailBody.Append( Util.replaceResponceMacro( ml3Body.ContentsObj.OnePortDB, mldb, mainText, mailAddress ) );
				mailBody.Append( "\r\n" );
				if ( reason != null ) {
					mailBody.Append( "パスワードをリセットした理由:\r\n" );
					mailBody.Append( reason );
					mailBody.Append( "\r\n" );
					mailBody.Append( "\r\n" );
				}
				mailBody.Append( "新しいパスワード:\r\n" );
				mailBody.Append( newPassword );
				mailBody.Append( "\r\n" );
				string sendErrorMessage = MLBody.sendAMessageInStatic( ml3Body.ContentsObj.OnePortDB, mldb, mailAddress,
					mldb.BasicInfoDB.GetProperty( "mladdress" ),
					LTUtil.MIME.EncodeMimeHeader( mldb.BasicInfoDB.GetProperty( "mlname" ) + "よりのパスワード自動通知", 72, LTUtil.CodeConvert.EncodingISO2022JP ),
					mailBody.ToString(), false, true, true );
				if ( sendErrorMessage != null ) {
					writer.WriteLine( "<p>[FATAL ERROR: " + LTUtil.Html.PlaneToHtmlForText( sendErrorMessage ) + "]</p>" );
					return false;
				}
			}
			catch ( IOException ioe ) {
				writer.WriteLine( "<p>" + createExceptionString( ioe ) + "</p>" );
				return false;
			}
			catch ( CommunicateException ce ) {
				writer.WriteLine( "<p>" + createExceptionString( ce ) + "</p>" );
				return false;
			}
			return true;
		}
			/// <summary>
		/// Writes what the template macro of this name gives: the method "macro" plus the name, in
		/// any case, that writes to the page or returns its text.
		/// </summary>
		public void replaceHtmlMacro( TextWriter writer, string macroName, Hashtable paramTable ) {
			// IgnoreCase lets a template name "log" find macroLog, and NonPublic makes the private
			// macros reachable.
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
			// Lookup order: a method taking (TextWriter, Hashtable), then one taking only
			// Hashtable and returning string. If neither exists, the name prefixes ProfSub and
			// ProM are tried, then the exact name MLFooter, and anything else throws.
			MethodInfo writing = typeof( HTMLMacros ).GetMethod( "macro" + macroName, flags, null, new Type[] { typeof( TextWriter ), typeof( Hashtable ) }, null );
			MethodInfo returning = typeof( HTMLMacros ).GetMethod( "macro" + macroName, flags, null, new Type[] { typeof( Hashtable ) }, null );
			try {
				if ( writing != null ) {
					writing.Invoke( this, new object[] { writer, paramTable } );
				}
				else if ( returning != null && returning.ReturnType == typeof( string ) ) {
					writer.Write( (string)returning.Invoke( this, new object[] { paramTable } ) );
				}
				else if ( macroName.StartsWith( "ProfSub", StringComparison.OrdinalIgnoreCase ) ) {
					// <lt:check checked="ProfSubPUBLIC"/>: the member's own flag, unescaped.
					writer.Write( macroProfSub( validateMember( paramTable ), macroName.Substring( "ProfSub".Length ), paramTable ) );
				}
				else if ( macroName.StartsWith( "ProM", StringComparison.OrdinalIgnoreCase ) ) {
					// The whole macro name is passed with a leading slash: "ProMabc" becomes
					// "/ProMabc".
					writer.Write( macroProM( "/" + macroName, paramTable ) );
				}
				else if ( macroName.Equals( "MLFooter", StringComparison.OrdinalIgnoreCase ) ) {
					// <lt:MLFooter list="true"/> adds the links to the log.
					macroMLFooter( writer, paramTable, UIDBField.StringToBool( Util.SafetyGet( paramTable, "list" ) ) );
				}
				else {
					throw new LTMacroException( "Unknown macro: " + macroName );
				}
			}
			catch ( TargetInvocationException e ) {
				// Invoke wraps whatever the macro throws in TargetInvocationException. Rethrowing
				// the inner exception through ExceptionDispatchInfo lets callers catch
				// LTMacroException and others directly, with the original stack trace kept.
				ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
			}
		}

		/// <summary>
		/// rss.xml: the list's latest messages as RSS 1.0.
		/// </summary>
		private void macroRss( TextWriter writer, Hashtable paramTable ) {
			RSS.WriteRss( ml3Body, writer, paramTable );
		}

		/// <summary>
		/// log.html: one message by N, with links to its attachments; the messages of thread TID
		/// from F, L of them, newest first when R is 1; else the recent threads.
		/// </summary>
		private void macroLog( TextWriter writer, Hashtable paramTable ) {
			// N takes precedence over TID, and with neither the recent-threads page is written.
			// int.Parse throws on non-numeric N, TID, F or L, and that exception propagates.
			ML4OneML mldb = myGetOneML( paramTable );
			string n = Util.SafetyGet( paramTable, "N" );
			string tid = Util.SafetyGet( paramTable, "TID" );
			ArrayList list = new ArrayList();
			if ( n.Length > 0 ) {
				int count = int.Parse( n );
				// list is filled before rendering because macroOneLogSub hands it on to
				// generateReferenceSub.
				list.Add( count );
				macroOneLogSub( mldb, writer, count, "FULL", list );
				// macroOneLogSub already writes nothing for a missing message; this return also
				// skips the attachment loop.
				if ( !mldb.Log.HasMessage( count ) ) {
					return;
				}
				// Parts are numbered from zero, and the part that IsFirstTextOrder reports is
				// skipped because it is already shown as the body. Part 2 of message 42 links to
				// /attach/<list id>/42/2/<url-encoded name>.
				for ( int order = 0; order < mldb.Log.GetNumberOfAttaches( count ); order++ ) {
					if ( mldb.Log.IsFirstTextOrder( count, order ) ) {
						continue;
					}
					string name = mldb.Log.GetAttachFileName( count, order );
					writer.Write( "<p class='msgAttach'><a href='/attach/" + mldb.BasicInfoDB.IDName + "/" + count + "/" + order + "/" + HttpUtility.UrlEncode( name ) + "'>" );
					writer.WriteLine( Html.PlaneToHtml( name ) + "</a></p>" );
				}
				return;
			}
			if ( tid.Length == 0 ) {
				writeMainPageNewThreads( writer, mldb );
				return;
			}
			int thread = int.Parse( tid );
			int total = mldb.Log.GetThreadMessageCount( thread );
			// F defaults to 0 and L to the thread size, so with neither parameter the whole thread
			// is shown; the loop also stops at total.
			int from = int.Parse( Util.SafetyGet( paramTable, "F" ).Length > 0 ? Util.SafetyGet( paramTable, "F" ) : "0" );
			int length = int.Parse( Util.SafetyGet( paramTable, "L" ).Length > 0 ? Util.SafetyGet( paramTable, "L" ) : total.ToString() );
			bool newestFirst = Util.SafetyGet( paramTable, "R" ) == "1";
			for ( int i = from; i < total && i < from + length; i++ ) {
				// With total 10, F=2, L=3 and R=1, i runs over 2, 3 and 4 and picks thread
				// positions 7, 6 and 5; without R the positions are 2, 3 and 4.
				list.Add( mldb.Log.GetThreadMessageNumber( thread, newestFirst ? total - 1 - i : i ) );
			}
			// The whole list is built before any message is rendered, so each message receives the
			// full set of numbers on the page.
			foreach ( int count in list ) {
				macroOneLogSub( mldb, writer, count, "FULL", list );
			}
		}

		/// <summary>
		/// 1ml_logmain.html: the subjects of the list's log, newest first.
		/// </summary>
		private void macroSubjectList( TextWriter writer, Hashtable paramTable ) {
			ML4OneML mldb = myGetOneML( paramTable );
			ArrayList list = new ArrayList();
			// Counts down from the highest number to the lowest, never below zero: with minimum 1
			// and maximum 3 it gives 3, 2, 1, and if the maximum is below the minimum the list is
			// empty.
			for ( int i = mldb.Log.GetMaxMessageCount(); i >= mldb.Log.GetMinMessageCount() && i >= 0; i-- ) {
				list.Add( i );
			}
			macroSubjectListSub( mldb, writer, "", list, paramTable );
		}

		/// <summary>
		/// Checks the request against the security class that the page names.
		/// </summary>
		public AuthenticateResult CreateAuthenticator( string authorizationCode, Hashtable paramTable ) {
			// Only the Result of the authenticator built for this code is returned to the caller.
			return AuthenticatorFactory.CreateAuthenticator( authorizationCode, ml3Body, paramTable ).Result;
		}

		/// <summary>
		/// Writes one message of the log under the anchor M and its number: subject, sender, date
		/// and body. Unless mode is MIN, the messages that refer to it follow, linked within list
		/// when shown on the same page.
		/// </summary>
		private void macroOneLogSub( ML4OneML mldb, TextWriter writer, int messageNumber, string mode, ArrayList list ) {
			// A missing message produces no output at all, not even an empty div.
			if ( !mldb.Log.HasMessage( messageNumber ) ) {
				return;
			}
			MailHeaders header = mldb.Log.GetContentHeader( messageNumber );
			// The id "M" plus the number, for example M42, is the in-page anchor for this message.
			writer.WriteLine( "<div class='msg' id='M" + messageNumber + "'>" );
			writer.Write( "<h3 class='msgSubject'>[" + messageNumber + "] " );
			writer.Write( Html.PlaneToHtml( MIME.DecodeMimeHeader( header["Subject"] ) ) );
			writer.WriteLine( "</h3>" );
			writer.Write( "<p class='msgFrom'>" + Html.PlaneToHtml( MIME.DecodeMimeHeader( header["From"] ) ) );
			// The Date header is converted by mailDateToMyDate, reformatted by myReformatDate, and
			// then escaped.
			writer.WriteLine( " " + Html.PlaneToHtml( myReformatDate( mailDateToMyDate( header["Date"] ) ) ) + "</p>" );
			string body = trimCRLF( mldb.Log.GetFirstTextBody( messageNumber ) );
			HTMLAssist.WritePreText( writer, body.Length == 0 ? emptyMessageMarker : body );
			if ( mode != "MIN" ) {
				generateReferenceSub( writer, mldb, list, mldb.Log.GetReferencedNumbers( messageNumber ), messageNumber, 0, 8 );
			}
			writer.WriteLine( "</div>" );
		}
	}
}
