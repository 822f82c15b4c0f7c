/*
 * Builds mailing-list subject lines. Create first normalizes the raw tag with fixToken. It then
 * fills a zero-padded message number where the tag holds "%", or uses the tag as it is. Unless
 * told not to, it strips an existing copy of the tag from the title, and it collapses leading
 * reply prefixes with SmartResponse. RemoveAnyToken strips the first bracketed tag on its own.
 */
using System;

namespace DataHandlerV4
{
	public class SubjectHandler
	{
		/// <summary>
		/// Skips leading case-insensitive "re:" prefixes and spaces and, if any were skipped, puts
		/// back one "Re: ". Example: "RE: re:Hello" returns "Re: Hello", and " Hello" also becomes
		/// "Re: Hello" because a lone space counts. The loop stops once fewer than three characters
		/// remain, so an empty string comes back empty.
		/// </summary>
		public static string SmartResponse(string s)
		{
			int prefix = 0;
			int i = 0;
			while( i <= s.Length - 3 ){
				if( s.Substring( i, 3 ).ToUpper().Equals("RE:") ){
					i+=3;
					prefix++;
				}else if( s[i] == ' ' ){
					i++;
					prefix++;
				}else{
					break;
				}
			}

			if( prefix > 0 ){
				return "Re: " + s.Substring( i, s.Length - i );
			}else{
				return s.Substring( i, s.Length - i );
			}
		}


		/// <summary>
		/// A leading "!" marks a tag used verbatim: the "!" is dropped and only a trailing space is
		/// added. Any other tag is bracketed and gets " %" when it has no "%", so "ML" becomes "[ML
		/// %] ".
		/// </summary>
		private static string fixToken( string rawToken ){
			string token = rawToken;
			if( rawToken.StartsWith("!") ){
				token = rawToken.Substring( 1 );
			}

			if( rawToken.StartsWith("!") ){
				return token + " ";
			}else{
				int i = token.IndexOf("%");
				if( i < 0 ){
					token += " %";
				}
				return "["+token+"] ";
			}
		}

		private static bool hasNumber( string token ){
			return token.IndexOf("%") >= 0;
		}

		/// <summary>
		/// Substring throws when the token has no "%", so this needs a numbered token.
		/// </summary>
		public static string getLeftPartOfToken( string token ){
			int i = token.IndexOf("%");
			return token.Substring( 0, i );
		}

		public static string getRightPartOfToken( string token ){
			int i = token.IndexOf("%");
			return token.Substring( i+1 );
		}

		/// <summary>
		/// Only a "] " after the first "[" closes the tag, and without both the title comes back
		/// unchanged; "[ML 012] Hello" gives "Hello".
		/// </summary>
		public static string RemoveAnyToken( string title ){
			int start = title.IndexOf( "[" );
			if(  start < 0 ){
				return title;
			}
			int end = title.IndexOf( "] ", start+"[".Length );
			if( end < 0 ){
				return title;
			}
			return title.Substring(0, start) + title.Substring(end+"] ".Length);
		}
		 
		private static string createWithoutNumber( string title, string token, bool noremovesubjecttoken, bool addToken ){
			string removedTitle;
			if( noremovesubjecttoken ){
				removedTitle = title;
			}else{
				int i = title.IndexOf(token);
				if( i < 0 ){
					removedTitle = title;
				}else{
					removedTitle = title.Substring(0,i) + title.Substring(i + token.Length);
				}
			}

			if( addToken ){
				return token + SmartResponse(removedTitle);
			}else{
				return SmartResponse(removedTitle);
			}
		}

		/// <summary>
		/// For token "[ML %] ", the number 12 and 5 digits, the title "Re: [ML 00011] Hi" loses
		/// "[ML " through "] " whatever number lies between them. SmartResponse then keeps "Re:
		/// Hi", so the result is "[ML 00012] Re: Hi".
		/// </summary>
		private static string createWithNumber( string title, string token, int messageNumber, int digits, bool noremovesubjecttoken, bool addToken ){
			string leftpart = getLeftPartOfToken( token );
			string rightpart = getRightPartOfToken( token );
			string numberstr = String.Format( "{0:" + new string('0',digits) + "}", messageNumber );

			string removedTitle;
			if( noremovesubjecttoken ){
				removedTitle = title;
			}else{
				int i = title.IndexOf(leftpart);
				if( i < 0 ){
					removedTitle = title;
				}else{
					int j = title.IndexOf(rightpart, i + leftpart.Length);
					if( j < 0 ){
						removedTitle = title;
					}else{
						removedTitle = title.Substring(0, i) + title.Substring(j + rightpart.Length );
					}
				}
			}

			if( addToken ){
				return leftpart + numberstr + rightpart + SmartResponse(removedTitle);
			}else{
				return SmartResponse(removedTitle);
			}
		}


		/// <summary>
		/// トークンを付加したタイトルを生成する。
		/// </summary>
		/// <param name="title">付加の対象となるタイトル。</param>
		/// <param name="rawToken">付加するトークン。</param>
		/// <param name="messageNumber">メッセージ番号。</param>
		/// <param name="digits">メッセージ番号の桁数。</param>
		/// <param name="noremovesubjecttoken">trueかつaddTokenがtrueの場合、元のタイトルからトークンの削除を行ないません。</param>
		/// <param name="addToken">falseのとき、トークンが除かれたタイトルを返します。</param>
		public static string Create( string title, string rawToken, int messageNumber, int digits, bool noremovesubjecttoken, bool addToken ){

			string token = fixToken(rawToken);

			// fixToken already added "%" to any bracketed tag, so only a "!" tag without "%"
			// reaches createWithoutNumber.
			if( hasNumber(token) ){
				return createWithNumber( title, token, messageNumber, digits, noremovesubjecttoken, addToken );
			}else{
				return createWithoutNumber( title, token, noremovesubjecttoken, addToken );
			}
		}
	}
}
