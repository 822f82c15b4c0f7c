/*
 * Implements text macros that turn a request's parameter table into HTML fragments, or write HTML
 * straight to a TextWriter, for mailing-list administration and log pages. Most handlers first
 * resolve the target list through validateAdmin, validateMember, validateSuperAdmin or myGetOneML.
 * They then read that list's BasicInfoDB, MemberDB or Log, or remove members and lists. The
 * bulk-removal macros scan table keys by prefix and catch file, IO and fatal errors per item, so
 * one failure is reported inside its list item and the loop goes on. The date helpers feed each
 * other: mailDateToMyDate reduces a mail Date header to a digit string, which myReformatDate then
 * lays out for the subject list.
 */
namespace LTEngine {
	using System;
	using System.Text;
	using System.Collections;
	using System.IO;
	using System.Web;
	using ListTeiPublicExceptions;
	using ListTeiPublicDatatypes;
	using DataHandlerV4;
	using ListTeiAPI;
	using LTUtil;
	
	public partial class HTMLMacros {
		/// <summary>
		/// Every key starting with "A_" carries a member address as its value. For each one, the
		/// address and stored name are written and the member is removed. The name lookup runs
		/// before RemoveMember, so if the lookup throws a caught exception the member stays and
		/// only the error text appears.
		/// </summary>
		private string macroAdminRemoveMembers(Hashtable paramTable) {
			StringBuilder buffer = new StringBuilder("");
			ML4OneML mldb = validateAdmin(paramTable);
			int count = 0;
			buffer.Append("<ul>");
			IEnumerator e = paramTable.Keys.GetEnumerator();
			while (e.MoveNext()) {
				String key = (String)e.Current;
				if (key.StartsWith("A_")) {
					String member = (String)paramTable[key];
					try {
						// The li is opened before the try, so a caught exception's text still
						// lands inside this item and the closing tag below always follows.
						buffer.Append("<li>");
						buffer.Append(Html.PlaneToHtml(member));
						buffer.Append("   (");
						buffer.Append(Html.PlaneToHtml(mldb.MemberDB.GetMemberInfo(member).NAME));
						buffer.Append(") => ");
						mldb.MemberDB.RemoveMember(member);
						buffer.Append("OK!");
					} catch (FileNotFoundException exception) {
						buffer.Append(createExceptionString(exception));
					} catch (IOException exception) {
						buffer.Append(createExceptionString(exception));
					} catch (MyFatalException exception) {
						buffer.Append(createExceptionString(exception));
					}
					buffer.Append("</li>");
					buffer.Append("\r\n");
					count++;
				}
			}
			buffer.Append("</ul>");
			buffer.Append("\r\n");
			// count is the number of keys attempted, not removals that succeeded; it stays zero
			// only when no key had the prefix.
			if (count == 0) {
				return "[WARNING: NOT CHECKED!]";
			} else {
				return buffer.ToString ();
			}
		}
		
		/// <summary>
		/// Removes the member named by the USER parameter from the list that validateMember
		/// returned, and yields "OK!" or the caught exception's text.
		/// </summary>
		private string macroLeaveUser(Hashtable paramTable) {
			StringBuilder buffer = new StringBuilder("");
			ML4OneML mldb = validateMember(paramTable);
			try {
				mldb.MemberDB.RemoveMember(Util.SafetyGet(paramTable, "USER"));
				buffer.Append("OK!");
			} catch (FileNotFoundException exception) {
				buffer.Append(createExceptionString(exception));
			} catch (IOException exception) {
				buffer.Append(createExceptionString(exception));
			} catch (MyFatalException exception) {
				buffer.Append(createExceptionString(exception));
			}
			return buffer.ToString ();
		}

		/// <summary>
		/// Only the key's suffix after "M_" selects the list; for example, key "M_abc" looks up
		/// "abc". The value is used only as the displayed label.
		/// </summary>
		private string macroRemoveML(Hashtable paramTable) {
			StringBuilder buffer = new StringBuilder("");
			validateSuperAdmin(paramTable);
			int count = 0;
			buffer.Append("<ul>");
			IEnumerator e = paramTable.Keys.GetEnumerator();
			while (e.MoveNext()) {
				String key = (String)e.Current;
				if (key.StartsWith("M_")) {
					String mlIDName = (String)paramTable[key];
					buffer.Append("<li>");
					buffer.Append(Html.PlaneToHtml(mlIDName));
					buffer.Append(" => ");
					try {
						ML4OneML mlDataBase = ml3Body.GetOneML(key.Substring(2));
						// A missing list is turned into a MyFatalException so it is reported
						// through the same catch as other failures, inside this item.
						if (mlDataBase == null) {
							throw new MyFatalException("Internal Error:" + key.Substring(2) + " Not Found");
						}
						contentsObj.RemoveML(mlDataBase);
						buffer.Append("OK!");
					} catch (FileNotFoundException exception) {
						buffer.Append(createExceptionString(exception));
					} catch (IOException exception) {
						buffer.Append(createExceptionString(exception));
					} catch (MyFatalException exception) {
						buffer.Append(createExceptionString(exception));
					}
					buffer.Append("</li>");
					buffer.Append("\r\n");
					count++;
				}
			}
			buffer.Append("</ul>");
			buffer.Append("\r\n");
			if (count == 0) {
				return "[WARNING: NOT CHECKED!]";
			} else {
				return buffer.ToString ();
			}
		}
		
		/// <summary>
		/// Keys and values are HTML-encoded and appended in Hashtable enumeration order, which is
		/// not defined. For example, USER = a&lt;b gives "[USER:a&amp;lt;b]". Each value is cast to
		/// String, so a non-string entry throws.
		/// </summary>
		private string macroParameterDump(Hashtable paramTable) {
			String result = "";
			IEnumerator e = paramTable.Keys.GetEnumerator();
			while (e.MoveNext()) {
				String key = (String)e.Current;
				String val = (String)paramTable[key];
				result = result + "[" + HttpUtility.HtmlEncode(key) + ":" + HttpUtility.HtmlEncode(val) + "]";
			}
			return "parameter dump:" + result;
		}
		
		/// <summary>
		/// Yields null when MLID is absent, since a Hashtable indexer returns null for a missing
		/// key.
		/// </summary>
		private string mlID(Hashtable paramTable) {
			return (String)paramTable["MLID"];
		}
		
		/// <summary>
		/// Scans contentsObj linearly for a list whose IDName equals MLID. It returns an error
		/// string instead of throwing, both when MLID is absent and when no list matches.
		/// </summary>
		private string macroMLName(Hashtable paramTable) {
			Object mlIDNameObj = paramTable["MLID"];
			if (mlIDNameObj == null) {
				return "Fatal Error [MLID not found]";
			}
			String mlIDName = (String)mlIDNameObj;
			foreach (ML4OneML mldb in contentsObj) {
				if (mldb.BasicInfoDB.IDName.Equals(mlIDName)) {
					return mldb.BasicInfoDB.GetProperty("mlname");
				}
			}
			return "Fatal Error [MLID not match]";
		}
		
		/// <summary>
		/// The value is HtmlEncoded because it is placed inside an attribute's quotes; the hidden
		/// field carries MLID to the next form post.
		/// </summary>
		private string macroMLIDFullForm(Hashtable paramTable) {
			StringBuilder buffer = new StringBuilder("");
			buffer.Append("<input type=\"hidden\" name=\"MLID\" value=\"");
			buffer.Append(HttpUtility.HtmlEncode(Util.SafetyGet (paramTable, "MLID")));
			buffer.Append("\" />");
			buffer.Append("\r\n");
			return buffer.ToString ();
		}

		/// <summary>
		/// Returns the raw parameter value, with no HTML encoding applied here.
		/// </summary>
		private string macroUser(Hashtable paramTable) {
			return Util.SafetyGet (paramTable, "USER");
		}
		
		private string macroPass(Hashtable paramTable) {
			return Util.SafetyGet (paramTable, "PASS");
		}

		/// <summary>
		/// validateSuperAdmin runs first and its return value is discarded; the address comes from
		/// the port database's super-admin record.
		/// </summary>
		private string macroSuperAddress(Hashtable paramTable) {
			validateSuperAdmin (paramTable);
			return contentsObj.OnePortDB.GetSuperAdminIDAndPassword().ID;
		}

		private string macroSuperPassword(Hashtable paramTable) {
			validateSuperAdmin (paramTable);
			return contentsObj.OnePortDB.GetSuperAdminIDAndPassword().Password;
		}
		
		/// <summary>
		/// The list's guideresponcemail property serves as the format for replaceResponceMacro, and
		/// the expanded text is written as preformatted output.
		/// </summary>
		private void macroGuide(TextWriter writer, Hashtable paramTable) {
			ML4OneML mldb = myGetOneML(paramTable);
			string format = mldb.BasicInfoDB.GetProperty("guideresponcemail");
			string s = Util.replaceResponceMacro(contentsObj.OnePortDB, mldb, format, "");
			HTMLAssist.WritePreText(writer, s);
		}
		
		/// <summary>
		/// The member is located by ADDRESS, falling back to USER, and an LTMacroException is
		/// thrown when both are empty. s then selects one field. PASSWORD is always refused with an
		/// exception, and checkbox fields return a checked attribute or "".
		/// </summary>
		private string macroProfSub(ML4OneML mldb, string s, Hashtable paramTable) {
			String memberAddress = Util.SafetyGet (paramTable, "ADDRESS");
			if (memberAddress.Equals ("")) {
				memberAddress = Util.SafetyGet (paramTable, "USER");
				if (memberAddress.Equals ("")) {
					throw new LTMacroException ("メールアドレス情報を得ることができません");
				}
			}
			MemberInfo memberInfo = mldb.MemberDB.GetMemberInfo(memberAddress);
			if (s.Equals("ADDRESS")) {
				string result = memberInfo.MAILADDRESS;
				// When the stored address is null, the address used for the lookup is returned
				// instead.
				return (result != null) ? result : memberAddress;
			} else if (s.Equals("PASSWORD")) {
				throw new LTMacroException ("パスワード情報は送信できません");
			} else if (s.Equals("REALNAME")) {
				return memberInfo.NAME;
			} else if (s.Equals("URL")) {
				return memberInfo.URL;
			} else if (s.Equals("POSTABLE")) {
				return (memberInfo.POSTABLE ? "checked=\"checked\"" : "");
			} else if (s.Equals("PUBLIC")) {
				return (memberInfo.PUBLICPROFILE ? "checked=\"checked\"" : "");
			} else if (s.Equals("NORMAL_CHECKED")) {
				return (memberInfo.MAILDISTRIBUTE ? "checked=\"checked\"" : "");
			} else if (s.Equals("INACTIVE_CHECKED")) {
				// This is the complement of NORMAL_CHECKED, so exactly one of the two radio-style
				// inputs is marked.
				return (memberInfo.MAILDISTRIBUTE ? "" : "checked=\"checked\"");
			} else if (s.Equals("COMMENT")) {
				return memberInfo.COMMENT;
			} else {
				return "unknown macro [" + s + "]";
			}
		}
		
		/// <summary>
		/// s still carries the "/ProM" prefix, so "/ProMREALNAME" becomes "REALNAME". The result,
		/// including any unknown-macro text, is encoded with PlaneToHtmlForText.
		/// </summary>
		private string macroProM(String s, Hashtable paramTable) {
			ML4OneML mldb = validateMember(paramTable);
			return LTUtil.Html.PlaneToHtmlForText(macroProfSub(mldb, s.Substring("/ProM".Length), paramTable));
		}
		
		/// <summary>
		/// All list settings are passed as strings from the table, except three flags converted by
		/// StringToBool; absent keys come through SafetyGet. Only ListTeiException is caught, and
		/// its encoded message becomes the macro's output.
		/// </summary>
		private string macroAddML(Hashtable paramTable) {
			try {
				APIUtility.SuperAdmin.AddML(
					ml3Body.ContentsObj.OnePortDB.Port, 
					Util.SafetyGet (paramTable, "NEW_IDNAME"),
					Util.SafetyGet (paramTable, "MLNAME"),
					Util.SafetyGet (paramTable, "POPSERVERNAME"),
					Util.SafetyGet (paramTable, "POPACCOUNTNAME"),
					Util.SafetyGet (paramTable, "POPACCOUNTPASSWORD"),
					Util.SafetyGet (paramTable, "SMTPSERVERS"),
					Util.SafetyGet (paramTable, "MLADDRESS"),
					Util.SafetyGet (paramTable, "MLADMIN"),
					Util.SafetyGet (paramTable, "MLADMINPASSWORD"),
					UISchema.UIDBField.StringToBool(Util.SafetyGet (paramTable, "PUBLICML")),
					UISchema.UIDBField.StringToBool(Util.SafetyGet (paramTable, "ENABLEAUTOJOIN")),
					UISchema.UIDBField.StringToBool(Util.SafetyGet (paramTable, "DONTCREATELOGDIRECTORY")),
					Util.SafetyGet (paramTable, "SUBJECTTOKEN"),
					Util.SafetyGet (paramTable, "USER"),
					Util.SafetyGet (paramTable, "PASS"));
				return "OK!";
			} catch (ListTeiException exception) {
				return LTUtil.Html.PlaneToHtmlForText(exception.Message);
			}
		}
		
		private string macroMailToSuperAdmin(Hashtable paramTable) {
			IDPass body = contentsObj.OnePortDB.GetSuperAdminIDAndPassword();
			StringBuilder buffer = new StringBuilder("");
			buffer.Append(Html.PlaneToHtml(body.ID));
			// An empty encoded ID is replaced by a fixed placeholder text so the page never shows
			// a blank.
			if (buffer.Length == 0) {
				buffer.Append("(指定されていません)");
			}
			return buffer.ToString ();
		}

		private string macroMailToAdmin(Hashtable paramTable) {
			ML4OneML mldb = myGetOneML(paramTable);
			StringBuilder buffer = new StringBuilder("");
			buffer.Append(Html.PlaneToHtml(mldb.BasicInfoDB.GetProperty("mladmin")));
			if (buffer.Length == 0) {
				buffer.Append("(指定されていません)");
			}
			return buffer.ToString ();
		}
		
		private string macroMailToAddress(Hashtable paramTable) {
			ML4OneML mldb = myGetOneML(paramTable);
			StringBuilder buffer = new StringBuilder("");
			buffer.Append(Html.PlaneToHtml(mldb.BasicInfoDB.GetProperty("mladdress")));
			if (buffer.Length == 0) {
				buffer.Append("(指定されていません)");
			}
			return buffer.ToString ();
		}

		/// <summary>
		/// Uses cmdaddress instead of mladdress only when the list's separatecommandaddresss yes/no
		/// property is set; an empty result gets the same placeholder as the sibling macros.
		/// </summary>
		private string macroCommandMailAddress(Hashtable paramTable) {
			ML4OneML mldb = myGetOneML(paramTable);
			string address = mldb.BasicInfoDB.GetProperty("mladdress");
			if (mldb.BasicInfoDB.YesNoProperty("separatecommandaddresss")) {
				address = mldb.BasicInfoDB.GetProperty("cmdaddress");
			}
			StringBuilder buffer = new StringBuilder("");
			buffer.Append(address);
			if (buffer.Length == 0) {
				buffer.Append("(指定されていません)");
			}
			return buffer.ToString ();
		}

		/// <summary>
		/// Tokens are split on space, tab and colon. An optional leading token ending in "," (the
		/// weekday) is skipped. Each following field is added only if present, so truncated input
		/// returns a shorter prefix, and empty input returns "". A non-numeric field where a number
		/// is expected makes int.Parse throw.
		/// </summary>
		private string mailDateToMyDate(string date) {
			string r = "";
			SupportClass.Tokenizer st = new SupportClass.Tokenizer (date, " \t:");
			if (!(st.HasMoreTokens ())) {
				return r;
			}
			string t = st.NextToken ();
			if (t.EndsWith (",")) {
				if (!st.HasMoreTokens ()) {
					return r;
				}
				t = st.NextToken ();
			}
			// The day is formatted first. Month and year are then prepended, so the final order is
			// year, month, day; for example, day token 5 becomes "05".
			r = ML4OneML.fmt(int.Parse(t), 2);
			if (!st.HasMoreTokens ()) {
				return r;
			}
			t = st.NextToken ();
			int month = 0;
			if (t.Equals ("Jan")) {
				month = 1;
			} else if (t.Equals ("Feb")) {
				month = 2;
			} else if (t.Equals ("Mar")) {
				month = 3;
			} else if (t.Equals ("Apr")) {
				month = 4;
			} else if (t.Equals ("May")) {
				month = 5;
			} else if (t.Equals ("Jun")) {
				month = 6;
			} else if (t.Equals ("Jul")) {
				month = 7;
			} else if (t.Equals ("Aug")) {
				month = 8;
			} else if (t.Equals ("Sep")) {
				month = 9;
			} else if (t.Equals ("Oct")) {
				month = 10;
			} else if (t.Equals ("Nov")) {
				month = 11;
			} else if (t.Equals ("Dec")) {
				month = 12;
			}
			r = ML4OneML.fmt(month, 2) + r;
			if (!st.HasMoreTokens ()) {
				return r;
			}
			t = st.NextToken ();
			int year = int.Parse (t);
			// Two-digit years are read as 1900-based, so "99" becomes 1999.
			if (year < 100) {
				year += 1900;
			}
			r = ML4OneML.fmt(year, 4) + r;
			if (!st.HasMoreTokens ()) {
				return r;
			}
			t = st.NextToken ();
			r += ML4OneML.fmt(int.Parse(t), 2);
			if (!st.HasMoreTokens ()) {
				return r;
			}
			t = st.NextToken ();
			r += ML4OneML.fmt(int.Parse(t), 2);
			if (!st.HasMoreTokens ()) {
				return r;
			}
			t = st.NextToken ();
			// A token starting with + or - is the zone offset, meaning seconds were absent and the
			// result stops at 12 digits. Otherwise the seconds make 14 digits, and the following
			// token is consumed but not used.
			if (!t.StartsWith ("+") && !t.StartsWith ("-")) {
				r += ML4OneML.fmt(int.Parse(t), 2);
				if (!st.HasMoreTokens ()) {
					return r;
				}
				t = st.NextToken ();
			}
			return r;
		}
		
		/// <summary>
		/// Lays out a yyyyMMddHHmmss string as yyyy/MM/dd HH:mm, dropping seconds. It demands 14
		/// characters even though it reads only 12, so a header without seconds gives "???".
		/// </summary>
		private string myReformatDate(string date) {
			if (date.Length < 14) {
				return "???";
			}
			return
			date.Substring(0, 4) + 
			"/" + 
			date.Substring(4, 2) +
			"/" +
			date.Substring(6, 2) +
			" " +
			date.Substring(8, 2) +
			":" +
			date.Substring(10, 2) +
			"";
		}
		
		/// <summary>
		/// When the list's logmemberonly flag is set, mldb is replaced by the list validateMember
		/// returns. Log numbers whose header file is missing are skipped. Rows are written in
		/// tables of at most 17 rows, each new table starting with its own header row.
		/// </summary>
		private void macroSubjectListSub(ML4OneML mldb, TextWriter writer, string format, ArrayList list, Hashtable paramTable) {
			if (mldb.BasicInfoDB.YesNoProperty("logmemberonly")) {
				mldb = validateMember(paramTable);
			}
			bool opened = false;
			int count = 0;
			foreach (int n in list) {
				MailHeaders header;
				try {
					header = mldb.Log.GetContentHeader(n);
				} catch (FileNotFoundException) {
					continue;
				}
				string fromHeader = MIME.DecodeMimeHeader(header["From"]);
				string subjectHeader = MIME.DecodeMimeHeader(header["Subject"]);
				if (!opened) {
					writer.Write("<table summary='Subject List'>");
					writer.Write("<tr>");
					writer.Write("<td><strong>Date</strong></td>");
					writer.Write("<td><strong>Subject</strong></td>");
					writer.Write("<td><strong>From</strong></td>");
					writer.Write("</tr>");
					opened = true;
					// count restarts with each new table. After the 17th row it reaches 17, which
					// exceeds 16 and closes the table, so the next row opens a fresh one.
					count = 0;
				}
				writer.Write("<tr><td>");
				writer.Write(myReformatDate(mailDateToMyDate(header["Date"])));
				writer.Write("</td><td>");
				HTMLAssist.WriteA(writer, 
					"log.html", 
					subjectHeader, 
					new ParamPair("MLID", Util.SafetyGet (paramTable, "MLID")),
					new ParamPair("N", n.ToString()));
				writer.Write("</td><td>");
				// Pads with 40 minus the subject length in spaces, at least one; for example, a
				// 35-character subject gets 5 spaces before the sender.
				int spaceCount = 40 - subjectHeader.Length;
				if (spaceCount < 1) {
					spaceCount = 1;
				}
				for (int j = 0; j < spaceCount; j++) {
					writer.Write(" ");
				}
				writer.Write(LTUtil.Html.PlaneToHtmlForPre(fromHeader));
				writer.Write("</td></tr>");
				writer.Write("\r\n");
				count++;
				// opened is always true at this point, so only the row count decides the split.
				if (opened && count > 16) {
					writer.Write("</table>");
					opened = false;
				}
			}
			
			// Closes a table left open when the list ends before a chunk fills; if every number
			// was skipped, nothing at all is written.
			if (opened) {
				writer.Write("</table>");
			}
		}
		
		/// <summary>
		/// Strips only CR and LF characters from both ends. For example, "\r\nabc\n" gives begin 2
		/// and end 4, so the result is "abc". An empty or all-CR/LF string makes begin exceed end
		/// and returns "".
		/// </summary>
		private String trimCRLF(String s) { 
			int begin;
			for (begin = 0; begin < s.Length; begin++) {
				char c = s[begin];
				if (c != '\r' && c != '\n')
					break;
			}
			int end;
			for (end = s.Length - 1; end >= 0; end--) {
				char c = s[end];
				if (c != '\r' && c != '\n')
					break;
			}
			if (begin > end) {
				return "";
			}
			return s.Substring(begin, (end + 1) - begin);
		}
		
		/// <summary>
		/// Recursively renders the replies to a message as nested lists, stopping on an empty array
		/// or when depth reaches maxDepth. Each recursive call runs inside the current item's li
		/// scope, so a reply's own replies nest under it. Replies whose header file is missing get
		/// no item.
		/// </summary>
		private void generateReferenceSub(TextWriter writer, ML4OneML mldb, ArrayList list, int[] replyNumbers, int count, int depth, int maxDepth) {
			if (replyNumbers.Length == 0) return;
			if (depth >= maxDepth) return;
			using (NestedHtmlWriter.NhUl ul = new NestedHtmlWriter.NhUl (writer, null)) {
			ul.WriteClassAttr ("msgRefered");
			foreach (int n in replyNumbers) {
				MailHeaders header = null;
				try {
					header = mldb.Log.GetContentHeader(n);
				} catch (FileNotFoundException) {
				}
				if (header != null) {
					string fromHeader = MIME.DecodeMimeHeader(header["From"]);
					string subjectHeader = MIME.DecodeMimeHeader(header["Subject"]);
					using (NestedHtmlWriter.NhLi li = ul.CreateLi ()) {
					li.WriteClassAttr ("msgRefered");
					using (NestedHtmlWriter.NhSpan span = li.CreateSpan ()) {
					span.WriteClassAttr ("msgRefered");
					span.WriteText ("被参照: ");
					StringBuilder linkTitle = new StringBuilder ();
					linkTitle.Append (subjectHeader);
					linkTitle.Append (" (");
					linkTitle.Append (fromHeader);
					linkTitle.Append (")");
					string linkHref;
					// Messages already present in list link to their in-page anchor "#M<n>"; all
					// others link to their own log.html page.
					if (list.Contains (n)) {
						linkHref = "#M" + n.ToString ();
					} else {
						linkHref = "log.html?MLID=" + mldb.BasicInfoDB.IDName + "&N=" + n.ToString();
					}
					span.WriteAText (linkHref, linkTitle.ToString ());
					}
					int[] nextReplyNumbers = mldb.Log.GetReferencedNumbers(n);
					li.WriteText ("");
					generateReferenceSub(writer, mldb, list, nextReplyNumbers, n, depth + 1, maxDepth);
					}
				}
			}
			// When a level has several replies, one extra item links to all of them at once.
			// Numbers are joined with "+" in the query and "," in the title; for example, replies
			// 3 and 7 give N=3+7.
			if (replyNumbers.Length > 1) {
				using (NestedHtmlWriter.NhLi li = ul.CreateLi ()) {
				li.WriteClassAttr ("msgRefered");
				using (NestedHtmlWriter.NhSpan span = li.CreateSpan ()) {
				span.WriteClassAttr ("msgRefered");
				StringBuilder linkHref = new StringBuilder ();
				linkHref.Append ("log.html?MLID=");
				linkHref.Append (mldb.BasicInfoDB.IDName);
				linkHref.Append ("&N=");
				for (int i = 0; i < replyNumbers.Length; i++) {
					if (i != 0) {
						linkHref.Append ("+");
					}
					linkHref.Append (replyNumbers [i].ToString ());
				}
				StringBuilder linkTitle = new StringBuilder ();
				linkTitle.Append ("同じレベルの被参照メッセージ (");
				for (int i = 0; i < replyNumbers.Length; i++) {
					if (i != 0) {
						linkTitle.Append (",");
					}
					linkTitle.Append (replyNumbers [i].ToString ());
				}
				linkTitle.Append (") をまとめて表示");
				span.WriteAText (linkHref.ToString (), linkTitle.ToString ());
				}
				}
			}
			}
		}
	}
}
