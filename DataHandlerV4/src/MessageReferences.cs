using System;
using System.Collections;

using LTUtil;

namespace DataHandlerV4 {
	/// <summary>
	/// リファレンスについてあれこれやる
	/// </summary>
	/// <remarks>
	/// リスト亭として使う場合リファレンスは
	/// リスト名つきのメッセージ番号でないといけません。
	///</remarks>
	public class MessageReferences {
		private static int getReferenceMessageNumber(string refs, string idname){
			if(refs.IndexOf(".listtei.") < 0){
				return -1;
			}

			// Only the first "@" counts, so the number must sit just before it.
			int fs = refs.IndexOf("@");
			if(fs < 0){
				return -1;
			}

			// 右から、.messagenumber.listid.listtei
			//              |          |
			//              ^ <n-1> <n> ^
			int n  = refs.LastIndexOf(".",fs);
			if(n < 0){
				return -1;
			}

			// Searching from n-1 skips the dot just found and finds the dot before the id.
			int n1 = refs.LastIndexOf(".",n-1);
			if(n1 < 0){
				return -1;
			}

			if (idname != null) {
				string tid = refs.Substring(n1+1, n-1-n1);
				if (tid != idname) {
					return -1;
				}
			}

			// Returns -1 for text that does not parse as an int or is out of its range.
			string messageNumberStr = refs.Substring(n+1,fs-n-1);

			try{
				return int.Parse(messageNumberStr);
			}catch(FormatException e){
				Verbose.WriteLine(e);
				return -1;
			}catch(OverflowException e){
				Verbose.WriteLine(e);
				return -1;
			}
		}

		/// <summary>
		/// Splits on spaces, tabs and line breaks and ignores empty tokens. A token adds a number
		/// only when the parse gives zero or more.
		/// </summary>
		public static void parser(string s, ArrayList numbers, string idname) {
			string[] lines = s.Split(new Char[]{' ','\t', '\r', '\n'});

			foreach (string str in lines) {
				if(str.Length > 0){
					int referenceMessageNumber = getReferenceMessageNumber(str, idname);
					if(referenceMessageNumber >= 0){
						numbers.Add( referenceMessageNumber );
					}
				}
			}
		}

		///<summary>
		/// In-Reply-ToとReferenceの参照関係から、
		/// スレッドにリンクすべきメッセージ番号を取得
		/// </summary>
		public static int GetReferenceMessageNumber(MailHeaders header, string idname) {
			ArrayList numbers = new ArrayList();
			parser(header["In-Reply-To"], numbers, idname);
			parser(header["References"],  numbers, idname);

			// If neither header yields a number, the message has no reference to link to.
			if (numbers.Count == 0) {
				return -1;
			}

			//念のため;
			numbers.Sort();
			// After the ascending sort, the last element is the largest number from both headers
			// together. For example, found [40, 12, 35] gives 40.
			return (int)numbers[numbers.Count - 1];
		}

		/// <summary>
		/// Both reference headers are dropped and, unless messageID is empty, replaced by a single
		/// References header holding only messageID.
		/// </summary>
		public static void ReplaceReferenceMessageNumber(MailHeaders header, string messageID) {
			header.Remove("In-Reply-To");
			header.Remove("References");
			if (messageID.Length > 0){
				header.Add("References", messageID);
			}
		}

	}
}
