/*
 * Builds the subject line for a list message. Create normalizes the token template and removes an
 * earlier copy of the token from the title unless told not to. It can prepend the new token, with
 * the zero-padded message number in place of %, and it collapses reply prefixes into one "Re: ".
 */
using System;

namespace DataHandlerV4
{
	public class SubjectHandler
	{
		/// <summary>
		/// Skips leading spaces and any run of case-insensitive "RE:" prefixes: "Re: RE: hello"
		/// gives "Re: hello", and "hello" comes back unchanged.
		/// </summary>
		public static string SmartResponse(string s)
		{
			int len = 0;
			int index = 0;
			for(;;)
			{
				if(index > s.Length - 3) break;
				if(s.Substring(index, 3).ToUpper().Equals("RE:"))
				{
					index += 3;
					len++;
				}
				else if(s[index] == ' ')
				{
					index ++;
				}
				else break;
			}
			if(len > 0) return "Re: " + s.Substring(index);
			return s.Substring(index);
		}
		private static string fixToken(string rawToken)
		{
			string newToken = rawToken;
			// A leading "!" means the text is used bare with one trailing space, so "!ML" gives
			// "ML ". Otherwise " %" is added when there is no %, and the result is bracketed, so
			// "ML" gives "[ML %] ".
			if(rawToken.StartsWith("!")) newToken = rawToken.Substring(1);

			if(rawToken.StartsWith("!"))
				// なにもつけない場合。
				return newToken + " ";
			
			int foundIndex = newToken.IndexOf("%");
			if(foundIndex < 0)
			{
				// %がない場合
				newToken += " %";
			}
			return "[" + newToken + "] ";
		}
		private static bool hasNumber(string token)
		{
			return token.IndexOf("%") >= 0;
		}
		/// <summary>
		/// Requires a % in token; without one IndexOf returns -1 and Substring throws, so callers
		/// check hasNumber first.
		/// </summary>
		public static string getLeftPartOfToken(string token)
		{
			int foundIndex = token.IndexOf("%");
			return token.Substring(0, foundIndex);
		}
		public static string getRightPartOfToken(string token)
		{
			int foundIndex = token.IndexOf("%");
			return token.Substring(foundIndex + 1);
		}
		public static string RemoveAnyToken(string title)
		{
			// Cuts from the first "[" through the next "] ": "[ML 12] Hello" gives "Hello"; a
			// title lacking either is returned unchanged.
			int startindex = title.IndexOf("[");
			if(startindex < 0) return title;
			int endindex = title.IndexOf("] ", startindex + "[".Length);
			if(endindex < 0) return title;
			return title.Substring(0, startindex) + title.Substring(endindex + "] ".Length);
		}
		private static string createWithoutNumber(string title, string token, bool noremovesubjecttoken, bool addToken)
		{
			string newTitle;
			if(noremovesubjecttoken)
			{
				newTitle = title;
			}
			else
			{
				int index = title.IndexOf(token);
				if(index < 0) newTitle = title;
				else newTitle = title.Substring(0, index) + title.Substring(index + token.Length);
			}
			if(addToken) return token + SmartResponse(newTitle);
			else return SmartResponse(newTitle);
		}
		private static string createWithNumber(string title, string token, int messageNumber, int digits, bool noremovesubjecttoken, bool addToken)
		{
			string left = getLeftPartOfToken(token);
			string right = getRightPartOfToken(token);
			// With digits 5 the format is {0:00000}, so 42 becomes "00042", and token "[ML %] "
			// yields "[ML 00042] ".
			string numString = string.Format("{0:"  + new string('0', digits) + "}", messageNumber);

			string newTitle;
			if(noremovesubjecttoken)
			{
				newTitle = title;
			}
			else
			{
				// Removes the old token from the first left part to the next right part, whatever
				// number lies between: "[ML 00041] Re: hi" becomes "Re: hi".
				int index1 = title.IndexOf(left);
				if(index1 < 0) newTitle = title;
				else
				{
					int index2 = title.IndexOf(right, index1 + left.Length);
					if(index2 < 0) newTitle = title;
					else newTitle = title.Substring(0, index1) + title.Substring(index2 + right.Length);
				}
			}
			if(addToken) return left + numString + right + SmartResponse(newTitle);
			else return SmartResponse(newTitle);
		}
		public static string Create(string title, string rawToken, int messageNumber, int digits, bool noremovesubjecttoken, bool addToken)
		{
			string token = fixToken(rawToken);
			if(hasNumber(token))
			{
				return createWithNumber(title, token, messageNumber, digits, noremovesubjecttoken, addToken);
			}
			else
			{
				return createWithoutNumber(title, token, noremovesubjecttoken, addToken);
			}
		}
	}
}
