/*
 * Builds the HTML fragments behind the list-board and server-admin pages, plus their navigation
 * footers. Most methods write into a TextWriter from a Hashtable of request parameters, and
 * per-list methods find their list board through myGetOneML. Changes go through two requests: the
 * first writes a confirmation page whose link or form carries the same parameters with a different
 * FUNC, and the second does the work. Pre-check messages sit in a ".pendQ" queue per list. They
 * are listed, then shown, approved by moving them to ".waitQ", or deleted. Server-wide functions
 * loop over every list board in contentsObj.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Reflection;
using LTUtil;
using DataHandlerV4;
using ListTeiAPI;
using ListTeiPublicDatatypes;
using NestedHtmlWriter;
using MemberInfo = ListTeiPublicDatatypes.MemberInfo;

namespace LTEngine
{
	public partial class HTMLMacros
	{
		#region リスト板機能強化--------------
	
		/// <summary>
		/// Checks ADDRESS and REASON in order: empty address, then non-member, then empty reason.
		/// Each failure writes a message and returns before any change. With doReset false it
		/// writes a warning and a link back to navigationTo that carries FUNC=ResetPassword and the
		/// checked values. With doReset true it replaces the password and mails the new one.
		/// </summary>
		private void resetPassword (ML4OneML mldb, TextWriter writer, Hashtable paramTable, string navigationTo, bool doReset)
		{
			// The address is trimmed, so an address of only spaces counts as empty. REASON below
			// is not trimmed, so a reason of spaces passes its check.
			string address = Util.SafetyGet (paramTable, "ADDRESS").Trim ();
			if (address.Length == 0) {
				writer.WriteLine ("<p>　電子メールアドレスが指定されていません。処理は行われません。</p>");
				return;
			}
		
			if (!mldb.MemberDB.IsMember (address)) {
				writer.WriteLine ("<p>　{0}はメンバーとして登録されていません。処理は行われません。</p>", LTUtil.Html.PlaneToHtml (address));
				return;
			}
		
			string reason = Util.SafetyGet (paramTable, "REASON");
			if (reason.Length == 0) {
				writer.WriteLine ("<p>　リセット理由が指定されていません。処理は行われません。</p>");
				return;
			}
		
			// Both values came from the request and are escaped with PlaneToHtml before they are
			// echoed.
			writer.WriteLine ("<p>　リセット対象のメンバー: " + LTUtil.Html.PlaneToHtml (address) + "</p>");
			writer.WriteLine ("<p>　リセット理由: " + LTUtil.Html.PlaneToHtml (reason) + "</p>");
		
		
			if (doReset) {
				// The password is stored before the notification is sent. If the mail fails, the
				// new password stays in place, which is why the error text only says the mail may
				// not have been sent.
				string pass = PasswordGenerator.CreateRandomPassword ();
				mldb.MemberDB.SetMemberPassword (address, pass);
				writer.WriteLine ("<p class='warntext'>　パスワード リセットは完了しました。</p>");
				// The mail template comes from this list's "resetpasswordnotify" property, and the
				// reason is handed to notifyNewPassword as well.
				bool ok = this.notifyNewPassword (mldb, writer, address, pass, mldb.BasicInfoDB.GetProperty ("resetpasswordnotify"), reason);
				if (ok) {
					writer.WriteLine ("<p class='warntext'>　指定メンバーに対して新しいパスワードを通知する電子メールの送信を完了しました。</p>");
				} else {
					writer.WriteLine ("<p class='warntext'>　指定メンバーに対する新しいパスワードを通知する電子メールの送信においてエラーが発生しました。メールは送信されていない可能性があります。</p>");
				}
			} else {
				writer.WriteLine ("<p class='warntext'>　これより指定されたメンバーのパスワードをリセットします。</p>");
				writer.WriteLine ("<p class='warntext'>　リセットにより、指定メンバーのパスワードは、システムが生成したランダムな文字列に置き換えられます。</p>");
				writer.WriteLine ("<p class='warntext'>　新しく生成されたパスワードは電子メールにて自動的にメンバーに通知されます。リスト板管理者が知ることはできません。</p>");
				writer.WriteLine ("<p class='warntext'>　リセットはやり直すことができません。良く内容をご確認下さい。</p>");
				writer.WriteLine ("<p class='warntext'>　本当にリセットする場合は、下記の「このパスワードを本当にリセットする」をクリックしてください。</p>");
				writer.Write ("<p>　");
				// The link repeats ADDRESS, REASON and MLID, so the confirming request runs every
				// check above again before resetting.
				HTMLAssist.WriteA (writer, navigationTo, "このパスワージを本当にリセットする", 
					new ParamPair ("FUNC", "ResetPassword"), 
					new ParamPair ("ADDRESS", address),
					new ParamPair ("REASON", reason),
					new ParamPair ("MLID", mldb.BasicInfoDB.IDName));
				writer.Write ("</p>");
			}
		}
	
		/// <summary>
		/// リスト板別機能。
		/// パラメータ FUNC を見て下請けに振る。
		/// </summary>
		/// <remarks>
		/// <para>使用可能な FUNC は以下の通り。
		/// 　DeleteMsgConf		: メッセージの削除 確認。
		/// 　DeleteMsg			: メッセージの削除 本番。
		/// </para>
		/// </remarks>
		/// <param name="writer">結果を返す TextWriter。</param>
		/// <param name="paramTable">属性lの値。</param>
		private void macroMLFunc (TextWriter writer, Hashtable paramTable)
		{
			// A FUNC that is missing casts to null and, like any unknown name, falls to the
			// default message. Both handled cases go through deleteMsgSub with "1ml_func.html" as
			// the navigation target, and they differ only in the heading and the fifth argument
			// (false for the confirmation, true for the deletion).
			ML4OneML mldb = myGetOneML (paramTable);
			switch ((string)paramTable ["FUNC"]) {
			case "DeleteMsgConf":
				writer.Write ("<h1>メッセージ削除の確認</h1>");
				deleteMsgSub (mldb, writer, paramTable, "1ml_func.html", false, true);
				break;
			case "DeleteMsg":
				writer.Write ("<h1>メッセージ削除の結果</h1>");
				deleteMsgSub (mldb, writer, paramTable, "1ml_func.html", true, true);
				break;
			default:
				writer.WriteLine ("<p>未定義の機能です。処理は行われません。</p>");
				break;
			}
		}
	
	
		/// <summary>
		/// スーパー管理ユーザー機能。
		/// 「サーバ上の全リスト板の過去メッセージ再作成」の準備整い→メンテモード入り。
		/// </summary>
		private void writeSuperReCreateLogs (TextWriter writer)
		{
			// This only records the request, and the page returns at once. The maintenance-mode
			// work described in the text happens later, outside this request.
			ml3Body.RequestReCreateLogs (); // 作成のリクエストだけして返る。
			writer.WriteLine ("<h1>サーバ上の全リスト板の過去メッセージ再作成のリクエスト</h1>");
			writer.WriteLine ("<p>　サーバ上の全リスト板の過去メッセージ再作成の作業がリクエストされました。</p>");
			writer.WriteLine ("<p>　準備が出来次第メンテナンスモードに入り作業を行います。</p>");
			writer.WriteLine ("<p>　作業中は、電子メールによる配送は停止し、簡易httpd機能による各種サービスも停止します。</p>");
			writer.WriteLine ("<p>　何か問題が発生した場合は、サーバ管理者向けの電子メールまたはイベントログに結果を記録します。</p>");
		}
	
		/// <summary>
		/// スーパー管理ユーザー機能。
		/// 全 LT の パスワード設定値を確認する。
		/// </summary>
		private void writeSuperBlankCheck (TextWriter writer)
		{
			// Each NestedHtmlWriter element is made from its parent and used in a using block, so
			// the nesting of the blocks follows the nesting of heading, table, caption, rows and
			// cells.
			using (NhHx hx = new NhHx (1, writer, null)) {
				hx.WriteText ("ブランク パスワード レポート");
			}
		
			using (NhTable table = new NhTable (writer, null)) {
				using (NhCaption caption = table.CreateCaption ()) {
					caption.WriteText ("ブランク パスワード レポート");
				}
				using (NhTr tr = table.CreateTr ()) {
					using (NhThInline th = tr.CreateThInline ()) {
						th.WriteText ("内部識別名");
					}
					using (NhThInline th = tr.CreateThInline ()) {
						th.WriteText ("リスト板名");
					}
					using (NhThInline th = tr.CreateThInline ()) {
						th.WriteText ("ブランク パスワード メンバー数");
					}
					using (NhThInline th = tr.CreateThInline ()) {
						th.WriteText ("全メンバー数");
					}
				}
			
				// One row per list board. The blank count loads each member's info and counts
				// empty PASSWORD values, and the total comes from GetNumberOfMembers. For example,
				// members with passwords "", "abc" and "" give 2 and 3.
				foreach (ML4OneML mldb in contentsObj) {
					using (NhTr tr = table.CreateTr ()) {
						using (NhTdInline td = tr.CreateTdInline ()) {
							td.WriteText (mldb.BasicInfoDB.IDName);
						}
						using (NhTdInline td = tr.CreateTdInline ()) {
							td.WriteText (mldb.BasicInfoDB.GetProperty ("mlname"));
						}
						using (NhTdInline td = tr.CreateTdInline ()) {
							int blank = 0;
							foreach (string a in mldb.MemberDB.GetMemberList ()) {
								MemberInfo mem = mldb.MemberDB.GetMemberInfo (a);
								if (mem.PASSWORD.Length == 0) {
									blank++;
								}
							}
							td.WriteText (blank.ToString ());
						}
						using (NhTdInline td = tr.CreateTdInline ()) {
							td.WriteText (mldb.MemberDB.GetNumberOfMembers ().ToString ());
						}
					}
				}
			}
		}
	
		/// <summary>
		/// スーパー管理ユーザー機能。
		/// 全 LT の ブランク パスワード を上書きするかどうか確認。
		/// </summary>
		private void writeBlankConf (TextWriter writer, Hashtable paramTable)
		{
			writer.WriteLine ("<h1>ブランク パスワード上書きの確認</h1>");
			writer.WriteLine ("<p>　ブランク パスワードを上書きするリスト板を選択してから、「上書き実行」ボタンをクリックしてください。</p>");
			writer.WriteLine ("<p>　各リスト板の管理者は、「システムが生成したランダムパスワードの自動通知許可」の設定を行っている可能性があります。以下のリストで[許可]と出力されているリスト板が、許可の設定になっているものです。チェックボックスをチェックするとことで、許可されていないリスト板に対しても通知メールを送信することができます。</p>");
			// The form posts to BlankSet, which is handled by writeBlankSet.
			writer.WriteLine ("<form method='post' action='superfunc.html?FUNC=BlankSet' >");
		
			foreach (ML4OneML mldb in contentsObj) {
				string target = "T_" + mldb.BasicInfoDB.IDName;
				string notify = "N_" + mldb.BasicInfoDB.IDName;
				// For each list, {0} and {1} are the field names T_<IDName> and N_<IDName>, {2} is
				// the list name (also sent as the value), and {3} is the IDName. The target box
				// starts checked for every list. The notify box starts checked, and {5} shows
				// "許可", only when enablerandompasswordnotify is yes.
				writer.WriteLine ("<p><input type='checkbox' name='{0}' value='{2}' checked='checked' />   {2} ({3})(<input type='checkbox' name='{1}' value='{2}' {4} />電子メール通知の許可 [{5}])</p>",
					target, notify,
					mldb.BasicInfoDB.GetProperty ("mlname"),
					mldb.BasicInfoDB.IDName,
					mldb.BasicInfoDB.YesNoProperty ("enablerandompasswordnotify") ? "checked='checked'" : "",
					mldb.BasicInfoDB.YesNoProperty ("enablerandompasswordnotify") ? "許可" : "禁止"
				);
			}
		
			writer.WriteLine ("<p ><input type='submit' value='上書き実行'  /><input type='reset' value='Reset'  /></p>");
			writer.WriteLine ("</form>");
		}
	
		/// <summary>
		/// スーパー管理ユーザー機能。
		/// ブランク パスワード を上書き。
		/// </summary>
		private void writeBlankSet (TextWriter writer, Hashtable paramTable)
		{
			writer.WriteLine ("<h1>ブランク パスワード上書きの結果</h1>");
			foreach (ML4OneML mldb in contentsObj) {
				string target = "T_" + mldb.BasicInfoDB.IDName;
				string notify = "N_" + mldb.BasicInfoDB.IDName;
				// A list is processed only when its T_ field has a value. Browsers send nothing
				// for an unchecked checkbox, so lists left unchecked are skipped.
				if (Util.SafetyGet (paramTable, target).Length == 0) {
					continue;
				}
				// Notification follows the N_ checkbox as submitted, so the super user's choice
				// overrides the list's own enablerandompasswordnotify setting.
				bool sendNotify = !(Util.SafetyGet (paramTable, notify).Length == 0);
				foreach (string a in mldb.MemberDB.GetMemberList ()) {
					MemberInfo mem = mldb.MemberDB.GetMemberInfo (a);
					// Only members with an empty password get a new one, and existing passwords
					// are left alone. Running this again after a full run finds nothing to change.
					if (mem.PASSWORD.Length > 0) {
						continue;
					}
					string pass = PasswordGenerator.CreateRandomPassword ();
					mldb.MemberDB.SetMemberPassword (a, pass);
					writer.WriteLine ("<p>　{0}({1})の{2}に対して新しいパスワードを割り当てました。</p>", mldb.BasicInfoDB.GetProperty ("mlname"), mldb.BasicInfoDB.IDName, a);
					if (sendNotify) {
						// Unlike resetPassword, the template comes from the server-wide OnePortDB
						// property "randompasswordnotify", and no reason is passed.
						bool ok = notifyNewPassword (mldb, writer, a, pass, contentsObj.OnePortDB.GetProperty ("randompasswordnotify"), null);
						if (ok) {
							writer.WriteLine ("<p>　新しいパスワードを電子メールにてメンバーに通知しました。</p>");
						} else {
							writer.WriteLine ("<p class='warntext'>　新しいパスワードを通知する電子メールの送信においてエラーが発生しました。メールは送信されていない可能性があります。</p>");
						}
					} else {
						writer.WriteLine ("<p>　新しいパスワードはメンバーに対して通知されていません。</p>");
					}
				}
			}
		
			writer.WriteLine ("<p>　処理はすべて完了しました。</p>");
		}
	
		/// <summary>
		/// superfuncのタイトル部分。
		/// paramTableを見て、以下を解釈。
		/// 　FUNC
		/// </summary>
		private void macroSuperFuncTitle (TextWriter writer, Hashtable paramTable)
		{
			// These case names mirror those in macroSuperFunc, so a new function needs a title
			// here as well. A missing or unknown FUNC gives the generic title.
			switch ((string)paramTable ["FUNC"]) {
			case "ReCreateLogs":
				writer.Write ("サーバ上の全リスト板の過去メッセージ再作成");
				break;
			case "DeleteLogConf":
				writer.Write ("ログファイルの削除確認");
				break;
			case "DeleteLog":
				writer.Write ("ログファイルの削除結果");
				break;
			case "BlankCheck":
				writer.Write ("ブランク パスワード チェック");
				break;
			case "BlankConf":
				writer.Write ("ブランク パスワード上書きの確認");
				break;
			case "BlankSet":
				writer.Write ("ブランク パスワード上書きの結果");
				break;
			default:
				writer.Write ("未定義の機能");
				break;
			}
		}
	
		/// <summary>
		/// superfuncのメイン部分。
		/// paramTableを見て、以下を解釈。
		/// 　FUNC  ほか。
		/// </summary>
		private void macroSuperFunc (TextWriter writer, Hashtable paramTable)
		{
			switch ((string)paramTable ["FUNC"]) {
			case "ReCreateLogs":
				writeSuperReCreateLogs (writer);
				break;
			case "DeleteLogConf":
				// The confirmation gets TARGET unchanged and "superfunc.html" as the page its link
				// returns to.
				this.writeDeleteLogConf (writer, "superfunc.html", (string)paramTable ["TARGET"], null);
				break;
			case "DeleteLog":
				// The file path is TARGET joined under the base directory. The third argument is
				// the negation of ServerLogResponseDocument.IsAcceptName for the same TARGET.
				this.writeAndDoDeleteLog (writer, Path.Combine (ml3Body.FileLayout.BaseDirectory, (string)paramTable ["TARGET"]), !ServerLogResponseDocument.IsAcceptName ((string)paramTable ["TARGET"]));
				break;
			case "BlankCheck":
				writeSuperBlankCheck (writer);
				break;
			case "BlankConf":
				writeBlankConf (writer, paramTable);
				break;
			case "BlankSet":
				writeBlankSet (writer, paramTable);
				break;
			default:
				writer.WriteLine ("<p>未定義の機能です。処理は行われません。</p>");
				break;
			}
		}
	
		/// <summary>
		/// ibodyの機能。
		/// エラーで投函中止になっているメンバーの一覧。
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="paramTable"></param>
		private void macroStoppedList (TextWriter writer, Hashtable paramTable)
		{
			ML4OneML mldb = myGetOneML (paramTable);
		
			// An empty result still writes a list with a single "ありません" item, so the page always
			// shows a list.
			ArrayList list = mldb.MemberDB.GetStoppedMemberList ();
		
			writer.WriteLine ("<ul>");
			if (list.Count == 0) {
				writer.Write ("<li>ありません。</li>");
			} else {
				foreach (string mailAddress in list) {
					writer.Write ("<li>");
					writer.Write (LTUtil.Html.PlaneToHtml (mailAddress));
					writer.WriteLine ("</li>");
				}
			}
			writer.WriteLine ("</ul>");
		}
	
		/// <summary>
		/// iadminstop。
		/// エラー停止の設定。
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="paramTable"></param>
		private void macroAdminStop (TextWriter writer, Hashtable paramTable)
		{
			ML4OneML mldb = myGetOneML (paramTable);
		
			// MAILADDRESSLIST is read one address per line, trimmed, with blank lines skipped. For
			// example, "a@x\n\n b@y " yields "a@x" and "b@y".
			string list = Util.SafetyGet (paramTable, "MAILADDRESSLIST");
			StringReader reader = new StringReader (list);
			while (true) {
				string a = reader.ReadLine ();
				if (a == null) {
					break;
				}
			
				string mailAddress = a.Trim ();
				if (mailAddress.Length == 0) {
					continue;
				}
			
				// Each address ends in one of three outcomes: not a member, already stopped (left
				// unchanged), or newly stopped. Only the last one calls StopMailDistribute.
				if (!mldb.MemberDB.IsMember (mailAddress)) {
					writer.Write ("<p>");
					writer.Write (LTUtil.Html.PlaneToHtml (mailAddress));
					writer.WriteLine ("はメンバーではありません。</p>");
				} else if (mldb.MemberDB.IsStoppedMember (mailAddress)) {
					writer.Write ("<p>");
					writer.Write (LTUtil.Html.PlaneToHtml (mailAddress));
					writer.WriteLine ("は既にエラー停止状態です。状態は変更されません。</p>");
				} else {
					bool isError = false;
					// An exception is caught per address and printed with its details, so the
					// remaining lines are still processed. isError suppresses the success line for
					// that address only.
					try {
						mldb.MemberDB.StopMailDistribute (mailAddress);
					} catch (Exception ex) {
						isError = true;
						writer.Write ("<p>");
						writer.Write (LTUtil.Html.PlaneToHtml (mailAddress));
						writer.WriteLine ("の設定変更中に例外が発生しました。</p>");
						HTMLAssist.WritePreText (writer, ex.ToString ());
					}
					if (!isError) {
						writer.Write ("<p>");
						writer.Write (LTUtil.Html.PlaneToHtml (mailAddress));
						writer.WriteLine ("をエラー停止状態に変更しました。</p>");
					}
				}
			}
		
			writer.WriteLine ("<p>処理は終わりました。</p>");
		}
	
		private void macroBeforeCheckList (TextWriter writer, Hashtable paramTable)
		{
			ML4OneML mldb = myGetOneML (paramTable);
		
			// The queue is built from the base directory, the list's IDName and the ".pendQ"
			// suffix. macroBeforeCheckListDone builds the same queue, so the links written here
			// refer to the same IDs.
			MyInputQueue pendQ = new MyInputQueue (contentsObj.FileLayout.BaseDirectory, mldb.BasicInfoDB.IDName, ".pendQ");
		
			//　入ってるキューの数がいくつかを数える。
			int num = 0;
			// IDs between min and max can have gaps, so only IDs confirmed by CheckID are counted.
			// For example, with min 3, max 6 and items only at 3 and 6, num is 2.
			for (int i = pendQ.GetMinID (); i <= pendQ.GetMaxID (); i++) {
				if (pendQ.CheckID (i)) {
					num++;
				}
			}
		
			if (num == 0) {
				writer.WriteLine ("<p>　現在、事前チェックを必要とするメッセージはありません。</p>");
			} else {
				writer.WriteLine ("<ul>");
				// This walks the whole ID range again and skips IDs where getItem returns null. In
				// the example above it runs four times and writes two items.
				for (int i = pendQ.GetMinID (); i <= pendQ.GetMaxID (); i++) {
					byte[] raw = pendQ.getItem (i);
				
					if (raw != null) {
						// From and Subject are MIME-decoded before escaping. Date is only escaped.
						TransferSafeInetMail mail = MLBody.GetTransferSafeInetMailFromByteArray (raw);
						writer.Write ("<li>");
						writer.Write ("From: ");
						writer.Write (LTUtil.Html.PlaneToHtml (MIME.DecodeMimeHeader (mail.Headers ["From"])));
						writer.Write ("<br /> Subject: ");
						writer.Write (LTUtil.Html.PlaneToHtml (MIME.DecodeMimeHeader (mail.Headers ["Subject"])));
						writer.Write ("<br /> Date: ");
						writer.Write (LTUtil.Html.PlaneToHtml (mail.Headers ["Date"]));
						writer.Write (" [");
						// The three links all go to 1ml_adminbdone.html with MLID and pendQID. The
						// FUNC values SHOW, OKCONF and DELCONF pick the branch in
						// macroBeforeCheckListDone.
						HTMLAssist.WriteA (writer, "1ml_adminbdone.html", "表示",
							new ParamPair("MLID", mldb.BasicInfoDB.IDName),
							new ParamPair("FUNC", "SHOW"),
							new ParamPair("pendQID", i.ToString ()));
						writer.Write ("][");
						HTMLAssist.WriteA (writer, "1ml_adminbdone.html", "承認",
							new ParamPair("MLID", mldb.BasicInfoDB.IDName),
							new ParamPair("FUNC", "OKCONF"),
							new ParamPair("pendQID", i.ToString ()));
						writer.Write ("][");
						HTMLAssist.WriteA (writer, "1ml_adminbdone.html", "削除",
							new ParamPair("MLID", mldb.BasicInfoDB.IDName),
							new ParamPair("FUNC", "DELCONF"),
							new ParamPair("pendQID", i.ToString ()));
						writer.Write ("]");
						writer.WriteLine ("</li>");
					}
				}
				writer.WriteLine ("</ul>");
			}
		}
		
		/// <summary>
		/// Walks a multipart body depth first. A nested multipart is entered recursively, and every
		/// other part gets its own rule and pre block with its headers. The body follows only for
		/// text parts, and other parts get a notice that they cannot be shown.
		/// </summary>
		private void macroBeforeCheckShowSubRecursion (TextWriter writer, MultiPartBody multiPartBody)
		{
			foreach (InetMailPart part in multiPartBody.Parts) {
				if (part is InetMailPartMultiPart) {
					macroBeforeCheckShowSubRecursion (writer, ((InetMailPartMultiPart)part).Multi);
				} else {
					writer.WriteLine ("<hr />");
					writer.Write ("<pre>");
					StringBuilder sba = new StringBuilder ();
					// The headers are dumped into a StringWriter first so they can pass through
					// PlaneToHtmlForPre before being written.
					StringWriter sw = new StringWriter (sba);
					part.Headers.Dump (sw);
					sw.Close ();
					writer.Write (LTUtil.Html.PlaneToHtmlForPre (sba.ToString ()));
					writer.WriteLine ();
					if (part is InetMailPartText) {
						if (((InetMailPartText)part).Body != null) {
							writer.WriteLine (LTUtil.Html.PlaneToHtmlForPre (((InetMailPartText)part).Body));
						}
					} else {
						writer.WriteLine ("テキストデータではないので表示できません。");
					}
					writer.WriteLine ("</pre>");
				}
			}
		}
	
		private void macroBeforeCheckShowSub (TextWriter writer, MyInputQueue pendQ, int pendQID)
		{
			writer.WriteLine ("<h2>事前チェック対象ファイルの内容表示</h2>");
			byte[] raw = pendQ.getItem (pendQID);
			// The caller has already confirmed pendQID with CheckID. The top-level headers and
			// body are shown first, then the parts of inetMail.Multi.
			TransferSafeInetMail mail = MLBody.GetTransferSafeInetMailFromByteArray (raw);
			InetMail inetMail = mail.ToInetMail ();
		
			writer.WriteLine ("<hr />");
			writer.Write ("<pre>");
			StringBuilder sb = new StringBuilder ();
			StringWriter sw = new StringWriter (sb);
			inetMail.Headers.Dump (sw);
			sw.Close ();
			writer.Write (LTUtil.Html.PlaneToHtmlForPre (sb.ToString ()));
			writer.WriteLine ();
			if (inetMail.Body != null) {
				writer.WriteLine (LTUtil.Html.PlaneToHtmlForPre (inetMail.Body));
			}
			writer.WriteLine ("</pre>");
			macroBeforeCheckShowSubRecursion (writer, inetMail.Multi);
		}
	
		private void macroBeforeCheckListDone (TextWriter writer, Hashtable paramTable)
		{
			ML4OneML mldb = myGetOneML (paramTable);
			string FUNC = Util.SafetyGet (paramTable, "FUNC");
			// pendQID is parsed as an integer after trimming. A value that is not numeric makes
			// int.Parse throw before anything is written.
			int pendQID = int.Parse (Util.SafetyGet (paramTable, "pendQID").Trim ());
			MyInputQueue pendQ = new MyInputQueue (contentsObj.FileLayout.BaseDirectory, mldb.BasicInfoDB.IDName, ".pendQ");
		
			// The check runs before every FUNC. A link whose message was already approved or
			// deleted, including a second click on a confirming link, gets this message and no
			// back link.
			if (!pendQ.CheckID (pendQID)) {
				writer.WriteLine ("<p>　指定されたメッセージが見つかりません。既に処理されている可能性があります。</p>");
				return;
			}
		
			// OKCONF and DELCONF write a confirming link with FUNC set to OK or DEL, then the
			// message itself. OK and DEL do the work.
			switch (FUNC) {
			case "OKCONF":
				writer.WriteLine ("<h2>事前チェック対象ファイルの配送確認</h2>");
				writer.WriteLine ("<p>　このメッセージを本当に配送する場合は、以下のリンクをクリックしてください。</p>");
				writer.Write ("<p>　[");
				HTMLAssist.WriteA (writer, "1ml_adminbdone.html", "本当に配送する",
					new ParamPair("MLID", mldb.BasicInfoDB.IDName),
					new ParamPair("FUNC", "OK"),
					new ParamPair("pendQID", pendQID.ToString ()));
				writer.Write ("]</p>");
				macroBeforeCheckShowSub (writer, pendQ, pendQID);
				break;
			case "OK":
				writer.WriteLine ("<h2>事前チェック対象ファイルの配送</h2>");
				// The waitQ is built the same way for the same list with the ".waitQ" suffix.
				// MoveFrom takes the item out of pendQ, so it no longer appears in the pre-check
				// list.
				MyInputQueue waitQ = new MyInputQueue (contentsObj.FileLayout.BaseDirectory, mldb.BasicInfoDB.IDName, ".waitQ");
				waitQ.MoveFrom (pendQ, pendQID);
				writer.WriteLine ("<p>　指定されたメッセージを、配送キューに移動させました。配送されるまでしばらくお待ちください。</p>");
				break;
			case "DELCONF":
				writer.WriteLine ("<h2>事前チェック対象ファイルの削除確認</h2>");
				writer.WriteLine ("<p>　このメッセージを本当に削除する場合は、以下のリンクをクリックしてください。</p>");
				writer.Write ("<p>　[");
				HTMLAssist.WriteA (writer, "1ml_adminbdone.html", "削除を本当に実行する",
					new ParamPair("MLID", mldb.BasicInfoDB.IDName),
					new ParamPair("FUNC", "DEL"),
					new ParamPair("pendQID", pendQID.ToString ()));
				writer.Write ("]</p>");
				macroBeforeCheckShowSub (writer, pendQ, pendQID);
				break;
			case "DEL":
				writer.WriteLine ("<h2>事前チェック対象ファイルの削除</h2>");
				pendQ.RemoveItem (pendQID);
				writer.WriteLine ("<p>　削除しました。</p>");
				break;
			case "SHOW":
				macroBeforeCheckShowSub (writer, pendQ, pendQID);
				break;
			default:
				writer.WriteLine ("<p>　機能(FUNC)が解釈できません。</p>");
				break;
			}
		
			// The link back to the pending list follows every branch, including an unknown FUNC.
			writer.WriteLine ("<hr />");
			writer.Write ("<p>　[");
			HTMLAssist.WriteA (writer, "1ml_adminblist.html", "事前チェック待ちメッセージリスト",
				new ParamPair("MLID", mldb.BasicInfoDB.IDName));
			writer.Write ("]</p>");
		}
	
		/// <summary>
		/// リスト板管理ページ後半。
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="paramTable"></param>
		private void macroAdminFooter (TextWriter writer, Hashtable paramTable)
		{
			// The links use the IDName of the list that was found, not the raw MLID parameter.
			ML4OneML mldb = myGetOneML (paramTable);
			writer.WriteLine ("<hr />");
			writer.Write ("<p>[");
			new ParamPair ("MLID", Util.SafetyGet (paramTable, "MLID"));
			HTMLAssist.WriteA (writer, "1ml_admin.html", mldb.BasicInfoDB.GetProperty ("mlname") + " 管理のトップ",
				new ParamPair("MLID", mldb.BasicInfoDB.IDName));
			writer.Write ("][");
			HTMLAssist.WriteA (writer, "1ml_main.html", mldb.BasicInfoDB.GetProperty ("mlname") + " メニューページ",
				new ParamPair("MLID", mldb.BasicInfoDB.IDName));
			writer.Write ("][");
			HTMLAssist.WriteA (writer, "index.html", "サイトのトップ");
			writer.WriteLine ("]</p>");
		}
	
		/// <summary>
		/// リスト板後半。
		/// 問い合わせ先の表示など。
		/// listmode をtrueにすると、ログを見る機能へのリンクも増える。
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="paramTable"></param>
		/// <param name="listMode"></param>
		private void macroMLFooter (TextWriter writer, Hashtable paramTable, bool listMode)
		{
			// listMode adds the thread list (FORMAT=MTL) and message viewing links between the
			// menu link and the site top link.
			ML4OneML mldb = myGetOneML (paramTable);
			writer.WriteLine ("<h2>問い合わせ先</h2>");
			writer.Write ("<p>　何か分からないことや問題が発生した場合は、本リスト板管理者の電子メールアドレス ");
			writer.Write (mldb.BasicInfoDB.GetProperty ("mladmin"));
			writer.WriteLine (" までお問い合わせください。</p>");
			writer.Write ("<p>[");
			HTMLAssist.WriteA (writer, "1ml_main.html", mldb.BasicInfoDB.GetProperty ("mlname") + " メニューページ",
				new ParamPair("MLID", mldb.BasicInfoDB.IDName));
			writer.Write ("][");
			if (listMode) {
				HTMLAssist.WriteA (writer, "log.html", "スレッド一覧",
					new ParamPair("MLID", mldb.BasicInfoDB.IDName),
					new ParamPair("FORMAT", "MTL"));
				writer.Write ("][");
				HTMLAssist.WriteA (writer, "1ml_logmain.html", "メッセージ閲覧",
					new ParamPair("MLID", mldb.BasicInfoDB.IDName));
				writer.Write ("][");
			}
			HTMLAssist.WriteA (writer, "index.html", "サイトのトップ");
			writer.WriteLine ("]</p>");
		}
	
		private void macroSuperFooter (TextWriter writer, Hashtable paramTable)
		{
			writer.WriteLine ("<hr />");
			writer.Write ("<p>[");
			HTMLAssist.WriteA (writer, "super.html", "サーバ管理メニュー");
			writer.Write ("][");
			HTMLAssist.WriteA (writer, "index.html", "サイトのトップ");
			writer.WriteLine ("]</p>");
		}
	
		private void macroDocFooter (TextWriter writer, Hashtable paramTable)
		{
			writer.WriteLine ("<hr />");
			writer.Write ("<p>[");
		
			// "other" adds no manual link. "super", "admin" and "user" each add their manual index
			// link and a separator.
			switch (Util.SafetyGet (paramTable, "class")) {
			case "other":
				break;
			case "super":
				HTMLAssist.WriteA (writer, "docsuperadmin.html", "サーバ管理者用マニュアル目次");
				writer.Write ("][");
				break;
			case "admin":
				HTMLAssist.WriteA (writer, "docmladmin.html", "リスト板管理者用マニュアル目次");
				writer.Write ("][");
				break;
			case "user":
				HTMLAssist.WriteA (writer, "docuser.html", "一般ユーザー用マニュアル目次");
				writer.Write ("][");
				break;
			default:
				// Any other value throws LTMacroException after "[" has already been written, so
				// the macro fails instead of finishing the footer.
				throw new LTMacroException ("class属性の値 " + Util.SafetyGet (paramTable, "class") + " は定義されていません。");
			}
			HTMLAssist.WriteA (writer, "doc.html", "マニュアル総目次");
			writer.Write ("][");
			HTMLAssist.WriteA (writer, "index.html", "サイトのトップ");
			writer.WriteLine ("]</p>");
		}
	
		private void macroDocIndex (TextWriter writer, Hashtable paramTable)
		{
			string queryClass = Util.SafetyGet (paramTable, "class");
			// The manual items are filtered by the class parameter. Only li elements are written
			// here, with no enclosing list element.
			ArrayList list = ltManual.GetDocumentItemList (queryClass);
			foreach (DocumentItem di in list) {
				writer.Write ("<li>");
				HTMLAssist.WriteA (writer, di.FileTitle, di.Title);
				writer.WriteLine ("</li>");
			}
		}
	
		private void writeMainPageNew10Message (TextWriter writer, ML4OneML mldb)
		{
			//　表示範囲を決める。
			int max = mldb.Log.GetMaxMessageCount ();
			// The range covers the last ten message numbers, clamped to the oldest number still in
			// the log. With max 25 and log minimum 1 it shows 16 to 25. With log minimum 20 it
			// shows 20 to 25.
			int min = max - 10 + 1;
			if (min < mldb.Log.GetMinMessageCount ()) {
				min = mldb.Log.GetMinMessageCount ();
			}
			// A negative max or min ends the method with no output at all, not even the heading.
			if (min < 0 || max < 0) {
				return;
			}
		
			//　逆順にくみたて。
			ArrayList list = new ArrayList ();
			// The condition i > min - 1 is the same as i >= min, so the list runs from newest to
			// oldest, min included.
			for (int i = max; i > min - 1; i--) {
				list.Add (i);
			}
		
			//　出力。
			writer.WriteLine ("<h2>新着メッセージ</h2>");
			writer.WriteLine ("<div class='mainPageNewMsg'>");
			foreach (int i in list) {
				// Each message number is rendered in "MIN" form, and the whole number list is
				// passed along with it.
				this.macroOneLogSub (mldb, writer, i, "MIN", list);
			}
			writer.WriteLine ("</div>");
		}
	
		#endregion
	}
}
