/*
 * Renders the HTML fragments behind the mailing-list pages: lists of lists for the current host,
 * member add, update, join and password-change handlers, member CSV export and import, the member
 * table, and the checkbox and confirm lists used to remove members or lists. Every macro reads
 * form values from paramTable under upper-case keys such as USER, PASS, MLID, MAILADDRESS and
 * URL-HOST-NAME. Macros that need rights call validateMember, validateAdmin or validateSuperAdmin
 * first and work on the list those return. Removal is two steps: the list macros emit checkboxes
 * named A_n or M_id, and the confirm macros pick the posted keys with those prefixes and carry
 * them on as hidden inputs.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using LTUtil;
using ListTeiPublicDatatypes;
using ListTeiPublicExceptions;
using UISchema;
using NestedHtmlWriter;
using DataHandlerV4;

namespace LTEngine {
	public partial class HTMLMacros {
		/// <summary>
		/// Builds a table with a header row, then one row per list whose "publicml" property is yes
		/// and that IsValidHost accepts for the request host name. Each row has a last-update cell,
		/// a cell with the newest message number and member count, and a link to the list's main
		/// page.
		/// </summary>
		private void macroPublicMLEntryList(TextWriter writer, Hashtable paramTable) {
			using (NhTable table = new NhTable(writer, null)) {
				table.WriteClassAttr("pubML");
				table.WriteAttribute("summary", "公開されているリスト板一覧表");
				using (NhTr tr1 = table.CreateTr()) {
					using (NhThInline th1 = tr1.CreateThInline()) {
						th1.WriteClassAttr("mtldate");
						th1.WriteText("最終更新");
					}
					using (NhThInline th1 = tr1.CreateThInline()) {
						th1.WriteText("名称"); // THE NAME
					}
				}
				string addr = Util.SafetyGet(paramTable, "URL-HOST-NAME");
				
				foreach (ML4OneML oneML in this.contentsObj) {
					// The second if is the whole body of the first, so a row is written only when
					// both conditions hold.
					if (oneML.BasicInfoDB.YesNoProperty("publicml")) // Is Public
					if (this.contentsObj.IsValidHost(oneML, addr)) {
						string name = oneML.BasicInfoDB.GetProperty("mlname");
						string id = oneML.BasicInfoDB.IDName;

						using (NhTr tr = table.CreateTr()) {
							// A negative value means the log has no messages: the date cell then
							// shows the "none" marker, and the newest-number cell below prints 0
							// through Math.Max.
							int lastMaxMsgID = oneML.Log.GetMaxMessageCount();
							using (NhTdInline td = tr.CreateTdInline()) {
								td.WriteClassAttr("mtldate");
								if (lastMaxMsgID >= 0) {
									// Any failure reading the newest message's header or parsing
									// its Date field is caught, and the cell shows the "unknown"
									// marker, so one bad log does not abort the whole table.
									try {
										MailHeaders header = oneML.Log.GetContentHeader(lastMaxMsgID);
										DateTime date = RFC2822.getDateFromMailDate(header["Date"]);
										// The pattern gives a four-digit year, month and day with
										// slashes, then a 24-hour time.
										td.WriteText(date.ToString("yyyy/MM/dd HH:mm"));
									}
									catch (Exception) {
										td.WriteText("(不明)");
									}
								}
								else {
									td.WriteText("(なし)");
								}
							}
							using (NhTdBlock td = tr.CreateTdBlock()) {
								td.WriteClassAttr("pubML");
								using (NhP p1 = td.CreateP()) {
									p1.WriteClassAttr("supplyInfo");
									using (NhSpan span = p1.CreateSpan()) {
										span.WriteClassAttr("supplyDesc");
										span.WriteText("NEWEST: ");
									}
									using (NhSpan span = p1.CreateSpan()) {
										span.WriteClassAttr("supplyValue");
										span.WriteText(Math.Max(0, lastMaxMsgID).ToString()); // MAX MSGID
									}
									using (NhSpan span = p1.CreateSpan()) {
										span.WriteClassAttr("supplyDesc");
										span.WriteText(" MEMBERS: ");
									}
									using (NhSpan span = p1.CreateSpan()) {
										span.WriteClassAttr("supplyValue");
										span.WriteText(oneML.MemberDB.GetNumberOfMembers().ToString()); // NUM OF MEMBERS
									}
								}
								using (NhP p1 = td.CreateP()) {
									p1.WriteClassAttr("pubMLName");
									// WriteA writes straight to the underlying writer rather than
									// through p1, so it has to run while p1 is open for the link
									// to land inside this paragraph.
									p1.WriteText("");
									// The link points to 1ml_main.html with MLID set to the list's
									// IDName.
									HTMLAssist.WriteA(writer, "1ml_main.html", name, new ParamPair("MLID", id));
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Lists every list for this host on which USER and PASS validate as a member, whether or
		/// not the list is public, as a plain bullet list of links.
		/// </summary>
		private void macroHiddenMLEntryList(TextWriter writer, Hashtable paramTable) {
			writer.WriteLine("<ul>");
			string addr = Util.SafetyGet(paramTable, "URL-HOST-NAME");
			foreach (ML4OneML oneML in this.contentsObj) {
				// The nested if has no braces, so the member check runs only for lists that pass
				// the host check.
				if (this.contentsObj.IsValidHost(oneML, addr))
				if (oneML.MemberDB.ValidateMember(Util.SafetyGet(paramTable, "USER"), Util.SafetyGet(paramTable, "PASS"))) {
					string name = oneML.BasicInfoDB.GetProperty("mlname");
					string id = oneML.BasicInfoDB.IDName;

					writer.Write("<li>");
					HTMLAssist.WriteA(writer, "1ml_main.html", name, new ParamPair("MLID", id));
					writer.WriteLine("</li>");
				}
			}
			writer.WriteLine("</ul>");
		}
		// 管理可能なリストの一覧
		private void macroAdministratableMlList(TextWriter writer, Hashtable paramTable) {
			// Shows only the lists this user administers, linked to 1ml_admin.html.
			string user = Util.SafetyGet(paramTable, "USER");
			string password = Util.SafetyGet(paramTable, "PASS");
			string addr = Util.SafetyGet(paramTable, "URL-HOST-NAME");
			int ct = 0;
			writer.WriteLine("<ul>");
			foreach (ML4OneML oneML in this.contentsObj) {
				// The admin name matches case-insensitively through ToUpper, but the password must
				// match exactly, and the host must also be valid.
				if (oneML.BasicInfoDB.GetProperty("mladmin").ToUpper().Equals(user.ToUpper()) &&
					(oneML.BasicInfoDB.GetProperty("mladminpassword").Equals(password)) &&
					this.contentsObj.IsValidHost(oneML, addr)
				) {
					string name = oneML.BasicInfoDB.GetProperty("mlname");
					string id = oneML.BasicInfoDB.IDName;

					writer.Write("<li>");
					HTMLAssist.WriteA(writer, "1ml_admin.html", name, new ParamPair("MLID", id));
					writer.WriteLine("</li>");
					ct++;
				}
			}
			// When no list matched, a single "none" item is written so the list is never empty.
			if (ct == 0) {
				writer.WriteLine("<li>ありません</li>");
			}
			writer.WriteLine("</ul>");
		}

		/// <summary>
		/// Only "false" in any letter case gives "0". Every other value, including an empty one,
		/// gives "1".
		/// </summary>
		private string safetyGet01(Hashtable hash, string key) {
			string value = Util.SafetyGet(hash, key);
			if (value.ToUpper().Equals("FALSE")) return "0";
			return "1";
		}
		/// <summary>
		/// Same mapping as the Hashtable overload, for a NoCaseHashtable.
		/// </summary>
		private string safetyGet01(NoCaseHashtable hash, string key) {
			string value = Util.SafetyGet(hash, key);
			if (value.ToUpper().Equals("FALSE")) return "0";
			return "1";
		}
		/// <summary>
		/// Fills a MemberInfo from the form and adds it through the admin API on this port, using
		/// the caller's USER and PASS as the admin credentials. It returns true after writing a
		/// success line. A ListTeiException is shown HTML-escaped and gives false; other exception
		/// types propagate to the caller.
		/// </summary>
		private bool addUserSub(TextWriter writer, Hashtable paramTable) {
			try {
				MemberInfo memInfo = new MemberInfo();
				memInfo.MAILADDRESS = Util.SafetyGetWithTrim(paramTable, "MAILADDRESS");
				memInfo.PASSWORD = Util.SafetyGet(paramTable, "USERPASSWORD");
				memInfo.NAME = Util.SafetyGet(paramTable, "USERNAME");
				memInfo.URL = Util.SafetyGet(paramTable, "USERURL");
				memInfo.COMMENT = Util.SafetyGet(paramTable, "COMMENT");
				// PUBLICPROFILE and POSTABLE go through StringToBool, unlike macroJoinUser, which
				// treats any non-empty value as true.
				memInfo.PUBLICPROFILE = UIDBField.StringToBool(Util.SafetyGet(paramTable, "PUBLICPROFILE"));
				// Distribution is off only for INACTIVE after trimming and upper-casing: "
				// inactive " gives false, while "" or "NORMAL" gives true.
				memInfo.MAILDISTRIBUTE = Util.SafetyGet(paramTable, "DISTRIBUTION").Trim().ToUpper() != "INACTIVE";
				memInfo.POSTABLE = UIDBField.StringToBool(Util.SafetyGet(paramTable, "POSTABLE"));

				ListTeiAPI.APIUtility.MLAdmin.AddMember(ml3Body.ContentsObj.OnePortDB.Port, Util.SafetyGet(paramTable, "MLID"), memInfo, Util.SafetyGet(paramTable, "USER"), Util.SafetyGet(paramTable, "PASS"));

				writer.WriteLine("<p>　メンバーの追加を完了しました。</p>");
				return true;
			} catch (ListTeiException e) {
				writer.WriteLine("<p>　メンバーの追加に失敗しました。</p>");
				writer.WriteLine("<h2>例外情報</h2>");
				writer.WriteLine("<p>{0}</p>", Html.PlaneToHtmlForText(e.Message));
				return false;
			}
		}
		/// <summary>
		/// Stops with a message, adding nothing, when the two passwords differ. An empty password
		/// is replaced by a generated one and followed by an optional notification. Otherwise the
		/// member is added as entered.
		/// </summary>
		private void macroAddUser(TextWriter writer, Hashtable paramTable) {
			string password = Util.SafetyGet(paramTable, "USERPASSWORD");
			if (password != Util.SafetyGet(paramTable, "USERPASSWORD2")) {
				writer.WriteLine("<p>　2回入力したパスワードが一致していません。内容をご確認下さい。メンバー登録は行われませんでした。</p>");
				return;
			}
			if (password.Length == 0) {
				password = PasswordGenerator.CreateRandomPassword();
				// addUserSub reads USERPASSWORD from paramTable, so the generated password must be
				// stored there before the call.
				paramTable["USERPASSWORD"] = password;
				paramTable["USERPASSWORD2"] = password;
				writer.WriteLine("<p>　パスワードが指定されていないので、自動的にランダム文字列のパスワードを生成しました。このパスワードはリスト板管理者には公開されません。</p>");
				bool ret = addUserSub(writer, paramTable);
				// If the add failed, the method returns before any notification mail is attempted.
				if (!ret) return;

				ML4OneML oneML = myGetOneML(paramTable);

				// The password is mailed only when the list's "enablerandompasswordnotify"
				// property is yes, using the "randompasswordnotify" property as the template, and
				// the send result r picks the success or warning text.
				if (oneML.BasicInfoDB.YesNoProperty("enablerandompasswordnotify")) {
					bool r = notifyNewPassword(oneML, writer, Util.SafetyGetWithTrim(paramTable, "MAILADDRESS"), password, oneML.BasicInfoDB.GetProperty("randompasswordnotify"), null);
					if (r) {
						writer.WriteLine("<p>　「システムが生成したランダムパスワードの自動通知許可」が指定されているので、新しいパスワードをメンバーに通知しました。</p>");
					} else {
						writer.WriteLine("<p class='warntext'>　指定メンバーに対する新しいパスワードを通知する電子メールの送信においてエラーが発生しました。メールは送信されていない可能性があります。</p>");
					}
				} else {
					writer.WriteLine("<p class='warntext'>　「システムが生成したランダムパスワードの自動通知許可」が指定されていないので、新しいパスワードはメンバーに通知されません。</p>");
					writer.Write("<p class='warntext'>　このパスワードは、認証無しでリスト板の管理ページをWebブラウザで閲覧できる場合、パスワード通知機能を使ってメンバー本人の電子メールアドレスに通知させることができます。");
					writer.WriteLine("これが有効ではない場合には、パスワードを知る手段がありません。リスト板管理者権限でパスワードの書き換えを行うか、パスワードのリセットを行う必要があります。</p>");
				}

				return;
			}
			addUserSub(writer, paramTable);
		}

		/// <summary>
		/// Returns "OK!" on success or the HTML-escaped exception message. Mismatched passwords
		/// raise LTMacroException before any member is built. ORIGINALADDRESS names the member to
		/// change, and MAILADDRESS carries the address it should have afterwards.
		/// </summary>
		private string macroUpdateUser(Hashtable paramTable) {
			try {
				if (Util.SafetyGet(paramTable, "USERPASSWORD") != Util.SafetyGet(paramTable, "USERPASSWORD2")) {
					throw new LTMacroException("２回入力したパスワードが一致していません。内容をご確認下さい。");
				}
				MemberInfo memInfo = new MemberInfo();
				memInfo.MAILADDRESS = Util.SafetyGetWithTrim(paramTable, "MAILADDRESS");
				memInfo.PASSWORD = Util.SafetyGet(paramTable, "USERPASSWORD");
				memInfo.NAME = Util.SafetyGet(paramTable, "USERNAME");
				memInfo.URL = Util.SafetyGet(paramTable, "USERURL");
				memInfo.COMMENT = Util.SafetyGet(paramTable, "COMMENT");
				memInfo.PUBLICPROFILE = UIDBField.StringToBool(Util.SafetyGet(paramTable, "PUBLICPROFILE"));
				memInfo.MAILDISTRIBUTE = Util.SafetyGet(paramTable, "DISTRIBUTION").Trim().ToUpper() != "INACTIVE";
				memInfo.POSTABLE = UIDBField.StringToBool(Util.SafetyGet(paramTable, "POSTABLE"));

				ListTeiAPI.APIUtility.MLAdmin.UpdateMember(ml3Body.ContentsObj.OnePortDB.Port, Util.SafetyGet(paramTable, "MLID"), Util.SafetyGet(paramTable, "ORIGINALADDRESS"), memInfo, Util.SafetyGet(paramTable, "USER"), Util.SafetyGet(paramTable, "PASS"));

				return "OK!";
			} catch (ListTeiException e) {
				return Html.PlaneToHtmlForText(e.Message);
			}
		}
		/// <summary>
		/// Lets an authenticated member edit their own entry. It works on a clone of paramTable, so
		/// the caller's table is untouched.
		/// </summary>
		private string macroUpdateUserSelf(Hashtable paramTable) {
			ML4OneML oneML = validateMember(paramTable);
			
			Hashtable hash = (Hashtable)paramTable.Clone();
			MemberInfo m = oneML.MemberDB.GetMemberInfo(Util.SafetyGet(paramTable, "ORIGINALADDRESS"));

			// POSTABLE and both password fields are copied from the stored record, so this path
			// leaves them as they were whatever the form sent.
			if (m.POSTABLE) {
				hash["POSTABLE"] = "TRUE";
			}
			else {
				hash["POSTABLE"] = "";
			}
			hash["USERPASSWORD"] = m.PASSWORD;
			hash["USERPASSWORD2"] = m.PASSWORD;

			// The list's own admin name and password are put in as USER and PASS, so the
			// admin-level UpdateMember call is made with the list's admin credentials.
			hash["USER"] = oneML.BasicInfoDB.GetProperty("mladmin");
			hash["PASS"] = oneML.BasicInfoDB.GetProperty("mladminpassword");
			
			return macroUpdateUser(hash);
		}
		/// <summary>
		/// Runs its checks in order and returns the first failing message: passwords match, a
		/// password was given, its characters pass ValidatePassword, the address passes
		/// ValidateMailAddress and is non-empty, and the address is not yet a member. Only then is
		/// registration started, and the success text says a confirmation mail was sent.
		/// </summary>
		private string macroJoinUser(Hashtable paramTable) {
			ML4OneML oneML = myGetOneML(paramTable);

			if (!Util.SafetyGet(paramTable, "USERPASSWORD").Equals(Util.SafetyGet(paramTable, "USERPASSWORD2"))) {
				return "Passwords not Match! ２回入力したパスワードが食い違っています。確認のための電子メールは送信されませんでした。";
			}

			if (Util.SafetyGet(paramTable, "USERPASSWORD").Length == 0) {
				return "パスワードが入力されていません。パスワードを指定せずに登録を行うことはできません。確認のための電子メールは送信されませんでした。";
			}

			if (!Util.ValidatePassword(Util.SafetyGet(paramTable, "USERPASSWORD"))) {
				return "Included Invalid Password Character. パスワードに使用できない文字が含まれています。半角英数文字のみ使って下さい。確認のための電子メールは送信されませんでした。";
			}

			if (!RFC2822.ValidateMailAddress(Util.SafetyGet(paramTable, "MAILADDRESS"))) {
				return "Included Invalid Character for Mail Address. 電子メールアドレスに使用できない文字が含まれています。アドレスを確認して下さい。(" + System.Web.HttpUtility.HtmlEncode(Util.SafetyGet(paramTable, "MAILADDRESS")) + ")。確認のための電子メールは送信されませんでした。";
			}

			string memberAddr = Util.SafetyGet(paramTable, "MAILADDRESS");
			// This is reached only when ValidateMailAddress accepted the value.
			if (memberAddr.Equals("")) {
				return "[ERROR: Please give me a Mail Address!]";
			}

			if (oneML.MemberDB.IsMember(memberAddr)) {
				return "Already Member. 既に登録済みの電子メールアドレスです。2回登録する必要はありません。(" + Util.SafetyGet(paramTable, "MAILADDRESS") + ")";
			}

			string name = Util.SafetyGet(paramTable, "USERNAME");
			string comment = Util.SafetyGet(paramTable, "COMMENT");

			string vDist = Util.SafetyGet(paramTable, "DISTRIBUTION");
			// NORMAL and INACTIVE pass through unchanged. MATOME_TIME with TIME "12" becomes
			// "MATOME-12", and MATOME_EVERY with INTERVAL "3" becomes "MATOME/3". Any other value
			// is passed on as it is.
			if (!vDist.Equals("NORMAL") && !vDist.Equals("INACTIVE")) {
				if (vDist.Equals("MATOME_TIME")) {
					vDist = "MATOME-" + Util.SafetyGet(paramTable, "TIME");
				}
				else if (vDist.Equals("MATOME_EVERY")) {
					vDist = "MATOME/" + Util.SafetyGet(paramTable, "INTERVAL");
				}
			}

			string memberUrl = Util.SafetyGet(paramTable, "USERURL");
			if (memberUrl.ToUpper().Equals("HTTP://")) {
				memberUrl = "";
			}

			try {
				string result = MLBody.addMemberRegister(
					this.contentsObj.OnePortDB,
					oneML, memberAddr,
					Util.SafetyGet(paramTable, "USERPASSWORD"),
					name, memberUrl,
					!Util.SafetyGet(paramTable, "PUBLICPROFILE").Equals(""),
					vDist,
					!Util.SafetyGet(paramTable, "POSTABLE").Equals(""),
					comment);

				// A non-null result is an error description, and null means the registration went
				// through. IOException and CommunicateException become message strings; other
				// exceptions propagate.
				if (result != null) {
					return "FATAL ERROR: " + result;
				}
			} catch (IOException e) {
				return createExceptionString(e);
			} catch (CommunicateException e) {
				return createExceptionString(e);
			}
			return "Success 確認のための電子メールを送信しました。到着までしばらくお待ち下さい。";			
		}

		/// <summary>
		/// After validateMember, it checks VALIDATEUSER against OLDPASS again, then requires both
		/// new passwords to match and to pass ValidatePassword. Only then does it store NEWPASS1,
		/// turning the listed exceptions into message strings.
		/// </summary>
		private string macroUpdateUserPass(Hashtable paramTable) {
			ML4OneML oneML = validateMember(paramTable);
			string user = Util.SafetyGet(paramTable, "VALIDATEUSER");
			string oldPass = Util.SafetyGet(paramTable, "OLDPASS");

			if (!oneML.MemberDB.ValidateMember(user, oldPass)) {
				return "Mail Address or Password was not match!";
			}

			if (!Util.SafetyGet(paramTable, "NEWPASS1").Equals(Util.SafetyGet(paramTable, "NEWPASS2"))) {
				return "Two New Passwords are not Match!";
			}

			if (!Util.ValidatePassword(Util.SafetyGet(paramTable, "NEWPASS1"))) {
				return "Invalid Character Included パスワードは半角英数文字だけで記述してください";
			}

			try {
				oneML.MemberDB.SetMemberPassword(user, Util.SafetyGet(paramTable, "NEWPASS1"));
			} catch (FileNotFoundException e) {
				return createExceptionString(e);
			} catch (IOException e) {
				return createExceptionString(e);
			} catch (MyFatalException e) {
				return createExceptionString(e);
			}

			return "OK!";
		}
		
		private string macroDebugMemberList(Hashtable paramTable) {
			return "";
		}

		/// <summary>
		/// Writes one CSV line per member, escaped for a pre block. A member whose record raises
		/// FileNotFoundException is skipped without output.
		/// </summary>
		private void macroAdminMemberCSVOutput(TextWriter writer, Hashtable paramTable) {
			ML4OneML oneML = validateAdmin(paramTable);

			foreach (string mladdr in oneML.MemberDB.GetMemberList()) {
				try {
					MemberInfo memInfo = oneML.MemberDB.GetMemberInfo(mladdr);

					writer.WriteLine(Html.PlaneToHtmlForPre(CSVMemberInfoConvert.MemberInfoToCSV(memInfo)));
				} catch (System.IO.FileNotFoundException) {

				}
			}
		}


		/// <summary>
		/// Imports members line by line from CSVTEXT and reports each line's outcome as a
		/// paragraph. Blank lines are skipped. Unparsable lines, lines without an address and
		/// already-registered addresses are reported and skipped.
		/// </summary>
		private void macroAdminMemberCSVInput(TextWriter writer, Hashtable paramTable) {
			ML4OneML oneML = validateAdmin(paramTable);

			string csv = Util.SafetyGet(paramTable, "CSVTEXT");
			bool enableRandomPasswordNotifyInactive = false;

			// The lock is held across the optional clear and every add, so other code that locks
			// the same MemberDB object waits until the whole import finishes.
			lock (oneML.MemberDB) {
				// Replace All が指定されていたら、既存のメンバーを全員削除する
				if (Util.SafetyGet(paramTable, "REPLACEALL") != "") {
					oneML.MemberDB.ClearAllMembers();
				}

				StringReader sreader = new StringReader(csv);
				while (true) {
					string oneLine = sreader.ReadLine();
					if (oneLine == null) break; // 本当に読み取れなかった
					if (oneLine.Length == 0) continue; // 空行だったら処理しない

					MemberInfo memInfo;
					try {
						memInfo = CSVMemberInfoConvert.CSVToMemberInfo(oneLine);
					} catch (System.FormatException) {
						writer.Write("<p>【");
						writer.Write(Html.PlaneToHtml(oneLine));
						writer.Write("】は解析できませんでした。この行は登録されません。");
						writer.WriteLine("</p>");
						continue;
					}

					if (memInfo.MAILADDRESS.Trim().Length == 0) {
						writer.Write("<p>【");
						writer.Write(Html.PlaneToHtml(oneLine));
						writer.Write("】には電子メールアドレスがありません。");
						writer.Write("少なくとも電子メールアドレスの情報が必要です。この行は登録されません。");
						writer.WriteLine("</p>");
						continue;
					}
					// This is saved before the password is generated, because PASSWORD is no
					// longer empty afterwards, and the flag is still needed after the add to
					// decide on notification.
					bool passEmpty = memInfo.PASSWORD.Length == 0;
					if (passEmpty) {
						memInfo.PASSWORD = PasswordGenerator.CreateRandomPassword();
					}

					try {
						// AddMember returns false when the address is already registered, so that
						// line is reported and skipped.
						bool r = oneML.MemberDB.AddMember(memInfo, false);
						if (!r) {
							writer.Write("<p>");
							writer.Write(Html.PlaneToHtml(memInfo.MAILADDRESS));
							writer.Write("は既に登録されています。");
							writer.WriteLine("</p>");
							continue;
						} else {
							writer.Write("<p>");
							writer.Write(Html.PlaneToHtml(memInfo.MAILADDRESS));
							writer.Write("を登録しました。");
							writer.WriteLine("</p>");
						}
					} catch (IOException ex) {
						writer.Write("<p>");
						writer.Write(Html.PlaneToHtml(memInfo.MAILADDRESS));
						writer.Write("を登録する際にエラーが発生しました。");
						writer.WriteLine("</p>");
						HTMLAssist.WritePreText(writer, ex.ToString());
						continue;
					}
					// ここに到達したら、登録は終わっている。

					if (passEmpty) {
						writer.WriteLine("<p>{0}に対するパスワードが指定されていないので、自動的にランダム文字列のパスワードを生成しました (このパスワードはリスト板管理者には公開されません)。</p>", Html.PlaneToHtml(memInfo.MAILADDRESS));

						if (oneML.BasicInfoDB.YesNoProperty("enablerandompasswordnotify")) {
							bool r = notifyNewPassword(oneML, writer, memInfo.MAILADDRESS, memInfo.PASSWORD, oneML.BasicInfoDB.GetProperty("randompasswordnotify"), null);
							if (r) {
								writer.WriteLine("<p>　「システムが生成したランダムパスワードの自動通知許可」が指定されているので、新しいパスワードを{0}に通知しました。</p>", Html.PlaneToHtml(memInfo.MAILADDRESS));
							}
							else {
								writer.WriteLine("<p class='warntext'>　{0}に対する新しいパスワードを通知する電子メールの送信においてエラーが発生しました。メールは送信されていない可能性があります。</p>", Html.PlaneToHtml(memInfo.MAILADDRESS));
							}
						}
						else {
							writer.WriteLine("<p class='warntext'>　「システムが生成したランダムパスワードの自動通知許可」が指定されていないので、新しいパスワードは{0}に通知されません。</p>", Html.PlaneToHtml(memInfo.MAILADDRESS));
							// The flag makes the closing section explain, once after the loop, how
							// unnotified generated passwords can still be recovered.
							enableRandomPasswordNotifyInactive = true;
						}
					}
				}
			}

			if (enableRandomPasswordNotifyInactive) {
				writer.WriteLine("<h2>システムが生成したランダムパスワードについての御注意</h2>");
				writer.WriteLine("<p class='warntext'>　システムがパスワードを生成したにも関わらずそれが通知されていないケースがあります。</p>");
				writer.Write("<p>　これに該当するパスワードは、認証無しでリスト板の管理ページをWebブラウザで閲覧できる場合、パスワード通知機能を使ってメンバー本人の電子メールアドレスに通知させることができます。");
				writer.WriteLine("これが有効ではない場合には、パスワードを知る手段がありません。リスト板管理者権限でパスワードの書き換えを行うか、パスワードのリセットを行う必要があります。</p>");
			}
		}

		/// <summary>
		/// Refuses output unless the "getmemberlist" property is yes. When "getmemberonlylist" is
		/// yes, the caller must also pass validateMember. It writes only table rows, one per member
		/// for whom IsPublicMember is true.
		/// </summary>
		private void macroMemberList(TextWriter writer, Hashtable paramTable) {
			ML4OneML oneML = myGetOneML(paramTable);
			if (!oneML.BasicInfoDB.YesNoProperty("getmemberlist")) {
				writer.Write("ERROR: NOT PERMITTED!");
				return;
			}
			if (oneML.BasicInfoDB.YesNoProperty("getmemberonlylist")) {
				oneML = validateMember(paramTable);
			}

			foreach (string mladdr in oneML.MemberDB.GetMemberList()) {
				if (oneML.IsPublicMember(mladdr)) {
					MemberInfo memInfo = oneML.MemberDB.GetMemberInfo(mladdr);
					try {
						writer.Write("<tr>");
						writer.Write("<td>");
						writer.Write(Html.PlaneToHtml(mladdr));
						writer.Write("</td>");
						writer.Write("<td>");
						writer.Write(Html.PlaneToHtml(memInfo.NAME));
						writer.Write("</td>");
						writer.Write("<td>");
						string url = memInfo.URL;
						if (url.Length > 0) {
							// The URL is used both as the link target and as the link text.
							HTMLAssist.WriteRawA(writer, url, url);
						}
						writer.Write("</td>");
						writer.Write("<td>");
						// MAILDISTRIBUTE is a bool, so this writes its default text form.
						writer.Write(memInfo.MAILDISTRIBUTE);
						writer.Write("</td>");
						writer.Write("<td>");
						// Postability comes from IsPostableMember rather than the stored POSTABLE
						// field.
						if (oneML.IsPostableMember(mladdr)) {
							writer.Write("YES");
						} else {
							writer.Write("NO");
						}
						writer.Write("</td>");
						writer.Write("<td>");
						writer.Write(Html.PlaneToHtml(memInfo.COMMENT));
						writer.Write("</td>");
						writer.Write("</tr>");
						writer.Write("\r\n");
					} catch (IOException) {

					}
				}
			}
		}

		/// <summary>
		/// Emits one checkbox per member, named A_0, A_1, … in member-list order, with the address
		/// as the value. With three members the names run A_0 to A_2. macroAdminRemoveConfirm later
		/// picks these keys up by their A_ prefix.
		/// </summary>
		private string macroAdminRemoveList(Hashtable paramTable) {
			StringBuilder result = new StringBuilder("");
			ML4OneML oneML = validateAdmin(paramTable);
			int ct = 0;
			foreach (string mladdr in oneML.MemberDB.GetMemberList()) {
				MemberInfo memInfo = oneML.MemberDB.GetMemberInfo(mladdr);
				try {
					result.Append("<input type='checkbox' name='A_");
					result.Append(ct);
					result.Append("' value=");
					result.Append('"');
					result.Append(Html.PlaneToHtmlForText(mladdr));
					result.Append('"');
					result.Append(" />   ");
					result.Append(Html.PlaneToHtmlForText(mladdr));
					result.Append("   (");
					result.Append(Html.PlaneToHtmlForText(memInfo.NAME));
					result.Append(")<br />");
					result.Append("\r\n");
					ct++;
				} catch (IOException) {

				}
			}
			return result.ToString();
		}
		/// <summary>
		/// Emits one checkbox per list, named M_ plus the list's IDName, with the list name as the
		/// value.
		/// </summary>
		private string macroSuperRemoveList(Hashtable paramTable) {
			StringBuilder result = new StringBuilder("");
			foreach (ML4OneML oneML in this.contentsObj) {
				result.Append("<p><input type='checkbox' name='M_");
				result.Append(Html.PlaneToHtmlForText(oneML.BasicInfoDB.IDName));
				result.Append("' value=");
				result.Append('"');
				result.Append(Html.PlaneToHtmlForText(oneML.BasicInfoDB.GetProperty("mlname")));
				result.Append('"');
				result.Append(" />   ");
				result.Append(Html.PlaneToHtmlForText(oneML.BasicInfoDB.GetProperty("mlname")));
				result.Append(" (");
				result.Append(Html.PlaneToHtmlForText(oneML.BasicInfoDB.IDName));
				result.Append(")");
				result.Append("</p>");
				result.Append("\r\n");
			}
			return result.ToString();
		}
		/// <summary>
		/// Collects every posted key starting with A_ as a selected address. It shows each one with
		/// the member's name and re-emits it as a hidden input under the same name, so the next
		/// submit carries the selection on. Items follow Hashtable enumeration order, which need
		/// not match the form order. If nothing was selected, it returns a warning instead of an
		/// empty list.
		/// </summary>
		private string macroAdminRemoveConfirm(Hashtable paramTable) {
			StringBuilder result = new StringBuilder("");
			ML4OneML oneML = validateAdmin(paramTable);
			int ct = 0;
			result.Append("<ul>");
			IEnumerator ie = paramTable.Keys.GetEnumerator();
			while (ie.MoveNext()) {
				string key = (string)ie.Current;
				if (key.StartsWith("A_")) {
					string mladdr = (string)paramTable[key];
					result.Append("<li>");
					result.Append(Html.PlaneToHtmlForText(mladdr));
					result.Append("   (");
					try {
						// When the member's record cannot be read, the exception text is shown in
						// place of the name, and the address is still carried on.
						result.Append(Html.PlaneToHtmlForText(oneML.MemberDB.GetMemberInfo(mladdr).NAME));
					} catch (FileNotFoundException e) {
						result.Append(createExceptionString(e));
					} catch (IOException e) {
						result.Append(createExceptionString(e));
					}
					result.Append(")");
					result.Append("<input type='hidden' name=");
					result.Append('"');
					result.Append(Html.PlaneToHtmlForText(key));
					result.Append('"');
					result.Append(" value=");
					result.Append('"');
					result.Append(Html.PlaneToHtmlForText(mladdr));
					result.Append('"');
					result.Append(" />");
					result.Append("</li>");
					result.Append("\r\n");
					ct++;
				}
			}
			result.Append("</ul>");
			result.Append("\r\n");
			if (ct == 0) {
				return "[WARNING: NOT CHECKED!]";
			}
			return result.ToString();
		}

		/// <summary>
		/// Runs validateSuperAdmin first, then echoes each posted M_ key as a list item and a
		/// hidden input. The name keeps the list ID and the value the list name. With no M_ keys it
		/// returns the warning text.
		/// </summary>
		private string macroRemoveMLConfirm(Hashtable paramTable) {
			StringBuilder result = new StringBuilder("");
			validateSuperAdmin(paramTable);
			int ct = 0;
			result.Append("<ul>");
			IEnumerator ie = paramTable.Keys.GetEnumerator();
			while (ie.MoveNext()) {
				string key = (string)ie.Current;
				if (key.StartsWith("M_")) {
					string value = (string)paramTable[key];
					result.Append("<li>");
					result.Append(Html.PlaneToHtmlForText(value));
					result.Append("<input type='hidden' name=");
					result.Append('"');
					result.Append(Html.PlaneToHtmlForText(key));
					result.Append('"');
					result.Append(" VALUE=");
					result.Append('"');
					result.Append(Html.PlaneToHtmlForText(value));
					result.Append('"');
					result.Append(" />");
					result.Append("</li>");
					result.Append("\r\n");
					ct++;
				}
			}
			result.Append("</ul>");
			result.Append("\r\n");
			if (ct == 0) {
				return "[WARNING: NOT CHECKED!]";
			}
			return result.ToString();
		}
	}
}
