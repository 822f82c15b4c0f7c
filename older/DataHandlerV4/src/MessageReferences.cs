/*
 * Finds this list's message serial numbers in the In-Reply-To and References headers, and rewrites
 * those headers. A msg-id counts only if it contains ".listtei." and the two dot-separated parts
 * just before "@" are the list's ID name and a number. GetReferenceMessageNumber returns the
 * largest such number, or -1 if there is none.
 */
using System;
using System.Collections;

namespace DataHandlerV4
{
	/// <summary>
	/// 返信先メッセージIDの取り扱いに関する処理をまとめる
	/// </summary>
	public class MessageReferences
	{
		/// <summary>
		/// 参照ヘッダのmsg-idから通し番号を取り出す  item はメッセージに付加されているID
		/// </summary>
		/// <param name="refs"></param>
		/// <returns></returns>
		private static int getReferenceMessageNumber(string refs, string idname)
		{
			// 返信情報にIDが含まれているかを確認する
			if(refs.IndexOf(".listtei.") < 0)
			{
				// ないので、他のメーリングリストから配信されたメール
				return -1;
			}
			// Traced on "<x.listtei.foo.12@h>": atPosi is the "@", refTeibanPosi the dot before
			// "12", and refIDPosi the dot before "foo", which yields ID "foo" and number 12.
			int atPosi = refs.IndexOf("@");		// これらのindexOf()が>=0であることはinboxに記録されてからの毎回のパースで確認済み
			if(atPosi < 0)
			{
				return -1;
			}
			int refTeibanPosi = refs.LastIndexOf(".", atPosi);
			if(refTeibanPosi < 0)
			{
				return -1;
			}
			int refIDPosi = refs.LastIndexOf(".", refTeibanPosi - 1);
			if(refIDPosi < 0)
			{
				return -1;
			}
			string refIdName;
			// A null idname skips the ID check, so numbers from any list's msg-ids are accepted.
			if (idname != null)
			{
				refIdName = refs.Substring(refIDPosi + 1, refTeibanPosi - refIDPosi - 1);
				if(refIdName != idname) return -1;  // 別のMLに対する返信
			}
			string refTeiban = refs.Substring(refTeibanPosi +1, atPosi - refTeibanPosi - 1);
			try
			{
				// A signed value such as "-3" parses here but is dropped by the caller's check for
				// values of zero or more.
				return Int32.Parse(refTeiban);
			}
			catch(FormatException e)
			{
				LTUtil.Verbose.WriteLine(e);
				return -1;
			}
			catch(OverflowException e)
			{
				LTUtil.Verbose.WriteLine(e);
				return -1;
			}
		}

		/// <summary>
		/// 参照ヘッダの文字列中のmsg-idから通し番号を取り出す  item はメッセージに付加されているID
		/// </summary>
		/// <param name="refs"></param>
		/// <returns></returns>
		public static void parser(string s, ArrayList numbers, string idname)
		{
			// Consecutive separators leave empty pieces, and the loop skips them.
			string[] arysRefs = s.Split(' ', '\t', '\r', '\n');
			foreach(string msg in arysRefs)
			{
				if(msg.Length == 0) continue;
				int refTeiban = getReferenceMessageNumber(msg, idname);
				if(refTeiban >= 0)
				{
					numbers.Add(refTeiban);
				}
			}
		}

		/// <summary>
		/// メールヘッダからcvsの前のバージョンに切り戻すための通し番号を得る
		/// </summary>
		/// <param name="header"></param>
		/// <returns></returns>
		public static int GetReferenceMessageNumber(LTUtil.MailHeaders header, string idname)
		{
			ArrayList numbers = new ArrayList();

			parser(header["In-Reply-To"], numbers, idname);
			parser(header["References"], numbers, idname);

			// Sorting the boxed ints in ascending order puts the largest referenced number last.
			if(numbers.Count == 0) return -1;
			numbers.Sort();
			return (int)numbers[numbers.Count-1];
		}

		/// <summary>
		/// メールヘッダの返信情報を置換する
		/// </summary>
		/// <param name="header"></param>
		/// <returns></returns>
		public static void ReplaceReferenceMessageNumber(LTUtil.MailHeaders header, string messageID)
		{
			// もともと返信情報ヘッダがあっても無視する
			header.Remove("In-Reply-To");
			// Both reply headers are always dropped, and References is set again only when
			// messageID is non-empty.
			header.Remove("References");

			if(messageID.Length > 0)
			{
				header.Add("References", messageID);
			}
		}
	}
}
