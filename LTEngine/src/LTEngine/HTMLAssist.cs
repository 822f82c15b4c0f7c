/*
 * Builds a per-request UI context (UIParams) from a parameter table and writes HTML anchors and
 * preformatted text to a TextWriter. The UIParams constructor resolves the mailing-list record,
 * schema and data record for the requested mode, and a filename prefix from the P parameter. The
 * three WriteA overloads and WriteAByUIParams all go through writeAByParamArray, which writes the
 * tag and hands the href value to writePublicPath. WriteAByUIParams rebuilds the query string from
 * a UIParams, so links carry MODE, P and, when present, MLID, ADDRESS and FIELD forward to the
 * next page.
 */
using System;
using System.IO;
using UISchema;
using DataHandlerV4;
using System.Collections;
using System.Web;

namespace LTEngine
{
	/// <summary>
	/// Request context whose fields are all readonly and set only in the constructor. Construction
	/// throws LTMacroException on an invalid MODE, an unknown P, an unresolved mailing list, or a
	/// missing or unknown member address.
	/// </summary>
	public struct UIParams {
		public readonly ML4OneML mldb;
		public readonly string mode; // ModeName (e.g. SYSTEMDEF, MLDEF, MEMBER)
		public readonly string address; // Address of MBR
		public readonly UISchemaHolder schema;
		public readonly UISchema.UIDB db;
		public readonly string prefixID; // a, b, c
		public readonly string prefix; // (prefixIDによる) filename prefix

		/// <summary>
		/// Whitespace-only counts as no address; for example, an address of "  " trims to length 0
		/// and gives false.
		/// </summary>
		public bool HasAddress() {
			return address.Trim().Length > 0;
		}

		public bool HasMLDB() {
			return mldb != null;
		}

		// indicate whether mode field is "change mail address" request or not.
		public bool IsIDChangeRequest(string fieldName) {
			if (! HasAddress()) {
				return false;
			}
			if (mode.ToLower() != "member") {
				return false;
			}
			if (fieldName != "MAILADDRESS") {
				return false;
			}
			return true;
		}

		public UIParams(MLBody ml3Body, Hashtable paramTable) {
			// A struct constructor must assign every field before it returns, so all fields start
			// as null; readonly fields may still be reassigned later inside the constructor.
			mldb = null;
			mode = null;
			address = null;
			schema = null;
			db = null;
			prefixID = null;
			prefix = null;

			mode = Util.SafetyGet(paramTable, "MODE");
			// System mode skips the mailing-list lookup, so mldb stays null, HasMLDB reports
			// false, and no MLID is added to generated links.
			bool isSystemMode = (mode.ToLower() == "systemdef");

			// Outside system mode, a non-null ml3Body must resolve a mailing list from the same
			// parameter table, or construction fails.
			if (ml3Body != null && (! isSystemMode)) {
				mldb = ml3Body.GetOneML(paramTable);
				if (mldb == null) {
					throw new LTMacroException("MLIDエラー");
				}
			}
			address = Util.SafetyGet(paramTable, "ADDRESS");

			// The mode is matched case-insensitively, so "MLDEF" and "mldef" behave the same.
			// mldef reads the list's basic-info DB, member reads one member record keyed by
			// address, and systemdef reads the OnePortDB from ml3Body's contents; any other value
			// throws.
			switch (mode.ToLower()) {
				case "mldef":
					schema = mldb.BasicInfoDB.Schema;
					db = mldb.BasicInfoDB.GetDB();
					break;
				case "member":
					schema = mldb.MemberDB.Schema;
					// An empty address is rejected before the lookup. A null return from GetDB
					// then means no record exists for that address.
					if (address.Length == 0) {
						throw new LTMacroException("MEMBERエラー: 電子メールアドレスが指定されていません。");
					}
					db = mldb.MemberDB.GetDB(address);
					if (db == null) {
						throw new LTMacroException("MEMBERエラー: 電子メールアドレス[" + address + "]について情報が見つかりません。");
					}
					break;
				case "systemdef":
					schema = ml3Body.ContentsObj.OnePortDB.Schema;
					db = ml3Body.ContentsObj.OnePortDB.GetDB();
					break;
				default:
					throw new LTMacroException("MODEエラー: [" + mode + "]は無効な指定です。");
			}
			

			// P is checked after MODE, so a bad mode is reported before a bad P. The match ignores
			// case; for example, "B" gives the prefix "1ml_adminuser".
			prefixID = Util.SafetyGet(paramTable, "P");
			switch (prefixID.ToLower()) {
				case "a": prefix = "1ml_admin"; break;
				case "b": prefix = "1ml_adminuser"; break;
				case "c": prefix = "super"; break;
				default:
					throw new LTMacroException("Pエラー: [" + prefixID + "]は無効な指定です。");
			}
		}
	}

	/// <summary>
	/// One query-string parameter. When written, the value is URL-encoded and then HTML-escaped,
	/// while the name is only HTML-escaped.
	/// </summary>
	public struct ParamPair {
		public readonly string name;
		public readonly string val;
		
		public ParamPair(string name, string val) {
			this.name = name;
			this.val = val;
		}
	}

	public class HTMLAssist
	{
		#region HTMLファイルへのリンクを貼る。
		/// <param name="filename">ファイル名(.../メール受信設定.html など）</param>
		/// <param name="paramPair">ファイルに指定するパラメタ</param>
		private static void writePublicPath(TextWriter writer, string filename, string fragment, ParamPair[] paramPair) {
			// Writes a single-quoted href value. For example, "/a.html" with pairs (X,"1 2") and
			// (Y,"z") and fragment "f" gives 'a.html?X=1+2&amp;Y=z#f'. Only one leading slash is
			// stripped, pairs are joined with &amp; because the URL sits inside an HTML attribute,
			// an empty array writes no '?', and a null fragment writes no '#'.
			writer.Write("'");
			if (filename.StartsWith("/")) {
				filename = filename.Substring(1);
			}
			writer.Write(filename);
			if (paramPair.Length > 0) {
				writer.Write("?");
				for (int i = 0; i < paramPair.Length; i++) {
					if (i != 0) { 
						writer.Write("&amp;");
					}
					writer.Write(LTUtil.Html.PlaneToHtml(paramPair[i].name));
					writer.Write("=");
					writer.Write(LTUtil.Html.PlaneToHtml(HttpUtility.UrlEncode(paramPair[i].val)));
				}
			}
			if (fragment != null) {
				writer.Write("#");
				writer.Write(LTUtil.Html.PlaneToHtml(fragment));
			}
			writer.Write("'");
		}

		private static void writeAByParamArray(TextWriter writer, string filename, string desc, string fragment, string title, ParamPair[] paramPair) {
			writer.Write("<a href=");
			writePublicPath(writer, filename, fragment, paramPair);
			// The title attribute appears only when title is non-null and uses the text-escaping
			// variant. The link text is HTML-escaped as element content.
			if (title != null) {
				writer.Write(" title='");
				writer.Write(LTUtil.Html.PlaneToHtmlForText(title));
				writer.Write("'");
			}
			writer.Write(">");
			writer.Write(LTUtil.Html.PlaneToHtml(desc));
			writer.Write("</a>");
		}

		/// <param name="filename">ファイル名(.../メール受信設定.html など）</param>
		/// <param name="desc">HTML要素#PCDATA</param>
		/// <param name="paramPair">ファイルに指定するパラメタ</param>
		public static void WriteA(TextWriter writer, string filename, string desc,
			params ParamPair[] paramPair) {
			// With no fragment and no title; calling it with no pairs passes an empty array, so no
			// query string is written.
			writeAByParamArray(writer, filename, desc, null, null, paramPair);
		}

		/// <param name="filename">ファイル名(.../メール受信設定.html など）</param>
		/// <param name="desc">HTML要素#PCDATA</param>
		/// <param name="paramPair">ファイルに指定するパラメタ</param>
		public static void WriteA(TextWriter writer, string filename, string desc,
			string fragment, params ParamPair[] paramPair) {
			// A null fragment makes this behave like the overload without one.
			writeAByParamArray(writer, filename, desc, fragment, null, paramPair);
		}

		/// <param name="filename">ファイル名(.../メール受信設定.html など）</param>
		/// <param name="desc">HTML要素#PCDATA</param>
		/// <param name="paramPair">ファイルに指定するパラメタ</param>
		public static void WriteA(TextWriter writer, string filename, string desc,
			string fragment, string title, params ParamPair[] paramPair) {
			writeAByParamArray(writer, filename, desc, fragment, title, paramPair);
		}

		/// <summary>
		/// ユーザーインターフェース向けのHTML A
		/// </summary>
		/// <param name="subFileName">ファイル名(.../メール受信設定.html）</param>
		public static void WriteAByUIParams(TextWriter writer, string subFileName, string desc, string fieldName, UIParams uip) {
			// var newParams : P, MODE, MLID, (ADDRESS), FIELD
			int arrayLength = 2; // が必須
			// The array is sized exactly: two slots for MODE and P, plus one each for MLID,
			// ADDRESS and FIELD when present. The fill steps below must test the same conditions
			// in the same way, or slots would be left unset or the index would overrun. For
			// example, member mode with a field name gives 5 pairs, while systemdef with no
			// address and no field gives 2.
			if (uip.HasMLDB()) arrayLength++;
			if (uip.HasAddress()) arrayLength++;
			if (fieldName != null) arrayLength++;

			ParamPair[] paramPair = new ParamPair[arrayLength];
			int i=0;
			paramPair[i++] = new ParamPair("MODE", uip.mode);
			paramPair[i++] = new ParamPair("P", uip.prefixID);
			if (uip.HasMLDB()) paramPair[i++] = new ParamPair("MLID", uip.mldb.BasicInfoDB.IDName);
			if (uip.HasAddress()) paramPair[i++] = new ParamPair("ADDRESS", uip.address);
			if (fieldName != null) paramPair[i++] = new ParamPair("FIELD", fieldName);
			// The prefix and subFileName are joined with no separator, so subFileName must carry
			// any separator itself.
			writeAByParamArray(writer, uip.prefix + subFileName, desc, null, null, paramPair);
		}

		/// <summary>
		/// 生のURLへのリンクを貼る。(テスト用)
		/// </summary>
		public static void WriteRawA(TextWriter writer, string url, string desc) {
			// Unlike writePublicPath, the URL is only HTML-escaped, not URL-encoded, and a leading
			// slash is kept.
			writer.Write("<a href='");
			writer.Write(LTUtil.Html.PlaneToHtml(url));
			writer.Write("' >");
			writer.Write(LTUtil.Html.PlaneToHtml(desc));
			writer.Write("</a>");
		}
		#endregion

		public static void WritePreText(TextWriter writer, string text) {
			writer.Write("<pre>");
			writer.Write(LTUtil.Html.PlaneToHtmlForPre(text));
			writer.Write("</pre>");
		}
	}
}
