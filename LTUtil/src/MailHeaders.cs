/*
 * Stores mail headers by field name, allowing several values per name, and writes them out in RFC
 * 2822 order. Values added plain are folded by RFC2822.Fold when written, while formatted values,
 * such as parsed lines or encoded subjects, are written exactly as stored.
 */
using System;
using System.Collections;
using System.IO;

namespace LTUtil
{
	/// <summary>
	/// 同じ名前のメールヘッダがいくつありうるか？ A.3.6 Field Definitions : cc に対して、２つ以上ありうる
	/// </summary>
	internal class MailHeaderItem {
		/// <summary>
		/// Supplies the field name for Dump and for folding.
		/// </summary>
		private MailHeaderNamedItems parent;

		// The header replaces occurrences of <CRLF> followed by linear-white-space with the single character <SP>.
		// Formatting the header for viewing is accomplished by reversing these two transformations.
		// rfc1036(5.3) : no blank lines 1036ではヘッダ中の空行を許さない。Fold される事もあるか

		private string	val;
		/// <summary>
		/// True when val already contains its folding, so Dump writes it as is.
		/// </summary>
		private bool	formatted;
		public MailHeaderItem(string val, bool formatted, MailHeaderNamedItems parent) {
			this.val = val;
			this.formatted = formatted;
			this.parent = parent;
		}
		private string getFolded() {
			if (formatted) {
				return val;
			}
			return RFC2822.Fold(val, parent.FieldName);
		}

		public string Val { get { return val; } }
		public void Dump(TextWriter writer) {
			writer.Write(parent.FieldName);
			writer.Write(": ");
			writer.WriteLine(getFolded());
		}
	}

	/// <summary>
	/// Keeps every value of one field name in insertion order. Clone copies the list, but the item
	/// objects themselves are shared.
	/// </summary>
	internal class MailHeaderNamedItems : ICloneable {
		private string	fieldName;
		public string FieldName { get { return fieldName; } }

		// RFC822 6.3
		// In addition, individual fields (such as "To", "Subject", and "Date") may be expounded upon.
		// MailHeader 1パターンそれぞれをさす文字列
		private ArrayList	list = new ArrayList();
		// ↑ MailHeaderItem
		public ArrayList List { get { return list; } }
		public void Add(string value, bool formatted) {
			list.Add(new MailHeaderItem(value, formatted, this));
		}

		public MailHeaderNamedItems(string fieldName) {
			this.fieldName = fieldName;
		}

		public void Dump(TextWriter writer) {
			foreach (MailHeaderItem item in list) {
				item.Dump(writer);
			}
		}

		#region ICloneable メンバ
		public object Clone() {
			MailHeaderNamedItems	newObj = new MailHeaderNamedItems(fieldName);
			newObj.list = (ArrayList) this.list.Clone();
			return newObj;
		}
		#endregion
	}

	/// <summary>MailHeaders の概要の説明です。</summary>
	public class MailHeaders : ICloneable {
		#region ICloneable メンバ
		public object Clone() {
			MailHeaders	newObj = new MailHeaders();
			newObj.table = (NoCaseHashtable) this.table.Clone();
			return newObj;
		}
		#endregion

		// ヘッダパターンの MailHeaders なければ新規に生成し、
		// あれば、参照を返す。
		private MailHeaderNamedItems confirmFieldName(string fieldName) {
			// Adds an empty entry when the name is missing.
			MailHeaderNamedItems	mhl = (MailHeaderNamedItems)table[fieldName];
			if (mhl != null) return mhl;
			mhl = new MailHeaderNamedItems(fieldName);
			table.Add(fieldName, mhl);
			return mhl;
		}
		// ヘッダパターンの最初の MailHeader を返す。
		// なければ、""を返す。
		public string this [string fieldName] {
			get {
				// Returns the first value of the field, or "" when it is missing or empty.
				MailHeaderNamedItems	list = (MailHeaderNamedItems)table[fieldName];
				if (list == null) return "";
				if (list.List.Count == 0) return "";
				MailHeaderItem	mh = (MailHeaderItem)list.List[0];
				return mh.Val;
			}
			set {
				// 削除
				table.Remove(fieldName);
				if (value == null  ||  value.Length == 0) return;

				// 追加
				MailHeaderNamedItems	lst = new MailHeaderNamedItems(fieldName);
				lst.Add(value, false);
				table.Add(fieldName, lst);
			}
		}
		// ヘッダパターンのすべての内容を削除
		public void Remove(string fieldName) {
			table.Remove(fieldName);
		}
		// 指定したヘッダパターンに文字列結合して追加する
		private void add(string fieldName, string val, bool formatted) {
			MailHeaderNamedItems	hd;
			hd = confirmFieldName(fieldName);
			// Values are trimmed at both ends before they are stored.
			hd.Add(val.Trim(), formatted);
		}
		public void Add(string fieldName, string val) {
			add(fieldName, val, false);
		}
		public void AddFormatted(string fieldName, string val) {
			add(fieldName, val, true);
		}
		// 指定したヘッダパターンをすべて削除して、指定したヘッダパターンに文字列結合する
		public void Replace(string fieldName, string val) {
			Remove(fieldName);
			Add(fieldName, val);
		}
		public string GetEncodingName() {
			return ContentType.Parse(this["Content-Type"]).Charset;
		}
		public ContentType GetContentType() {
			return ContentType.Parse(this["Content-Type"]);
		}
		public void SetSubject(string subject, System.Text.Encoding encoding) {
			// The subject is encoded to fit 76 columns after "Subject: ", that is 67, and stored
			// formatted so it is not folded again.
			string	r = MIME.EncodeMimeHeader(subject, 76-"Subject: ".Length, encoding);
			Remove("Subject");
			add("Subject", r, true);
		}
		public void SetXLtSubject(string subject, System.Text.Encoding encoding) {
			string	r = MIME.EncodeMimeHeader(subject, 76-"x-lt-subject: ".Length, encoding);
			Remove("x-lt-subject");
			add("x-lt-subject", r, true);
		}

		/// <summary>
		/// Splits at the first colon, keeping the name as it stands and removing whitespace at the
		/// start of the value. A line without a colon is kept under "x-unknwon-header".
		/// </summary>
		public void AddByLine(string line) {
			int	n = line.IndexOf(":");
			if (n == -1) {
				// ヘッダーではない行
				add("x-unknwon-header", line, true);
			} else {
				string	k = line.Substring(0, n);
				string	v = line.Substring(n+1).TrimStart(null);
				add(k, v, true);
			}
		}

		public void Dump(TextWriter writer) {
			#region 表示順 RFC2822 A.3.6 Field Definitions
			string[] rfc2822second = {
				"Date",	"Resent-Date",
				"Return-path",
								"Received",
				"Sender",
								"From",		"Reply-To",
				"Resent-Reply-To",		"To",
				"Resent-To",	"cc",
				"Resent-cc",	"bcc",		"Resent-bcc",
			};
			#endregion

			// ヘッダー表示順番
			foreach (string	fldname in rfc2822second) {
				// Writes the listed fields first. confirmFieldName adds an empty entry for each
				// one that is missing, which writes nothing, and the indexer reads such a field as
				// "".
				confirmFieldName(fldname).Dump(writer);
			}
			// それ以外はそのあとに
			foreach (NoCaseString fldname in this.table.keys()) {
				bool	found = false;
				foreach (string	v in rfc2822second) {
					// Names are compared in lower case, so a field already written above is not
					// written again in the loop over the remaining fields.
					found = found  ||  (v.ToLower() == fldname.ToString().ToLower());
				}
				if (!found) {
					confirmFieldName((string)fldname).Dump(writer);
				}
			}
		}

		private NoCaseHashtable	table = new NoCaseHashtable();
	}
}
