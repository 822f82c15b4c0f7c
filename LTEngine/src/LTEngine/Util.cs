/*
 * Helpers for the engine: lookups of string values from hashtables that return text instead of
 * null, expansion of %-macros in response messages from list properties and one member's
 * registration, and a password character check.
 */
using System;
using System.Collections;
using System.IO;

using DataHandlerV4;
using ListTeiPublicDatatypes;
using LTUtil;

namespace LTEngine
{
	public class Util
	{
		/// <summary>
		/// Returns a non-empty diagnostic when either argument is null; the SafetyGet overloads
		/// return that text as the value instead of throwing.
		/// </summary>
		private static string checkParams(object hash,string key)
		{
			if(hash == null)
			{
				return "hash is null";
			}
			if(key == null)
			{
				return "key is null";
			}
			return String.Empty;
		}

		private static string fixNullAsEmptyString(string s)
		{
			if(s != null)
				return s;
			return string.Empty;
		}

		public static string SafetyGet(System.Collections.Hashtable hash,string key)
		{
			string error = checkParams(hash,key);
			if(error != String.Empty)
			{
				return error;
			}
			// A missing key or a null value gives an empty string, and a non-string value throws
			// InvalidCastException on the cast.
			return fixNullAsEmptyString((string)hash[key]);
		}

		public static string SafetyGetWithTrim(System.Collections.Hashtable hash,string key)
		{
			return SafetyGet(hash,key).Trim();
		}
		
		public static string SafetyGet(LTUtil.NoCaseHashtable hash,string key)
		{
			string error = checkParams(hash,key);
			if(error != String.Empty)
			{
				return error;
			}

			return fixNullAsEmptyString((string)hash[key]);
		}

		/// <summary>
		/// These four macros are exactly the ones replaceResponceMacro fills from MemberInfo.
		/// </summary>
		public static bool hasMemberBasedMacro(string msg)
		{
			return
				msg.IndexOf("%D") >= 0 ||
				msg.IndexOf("%E") >= 0 ||
				msg.IndexOf("%N") >= 0 ||
				msg.IndexOf("%O")   >= 0;
		}

		//	%A 管理者の名前
		//	%D メール配送の有無
		//	%E 投稿者のメールアドレス (エディタから変更し、転送された場合は、元のメールアドレス)
		//	%M リスト板の名前
		//	%N 投稿者の名前
		//	%O 自由欄に記入した情報
		//	%R 帰ってくる先のメールアドレス
		//	%U リスト板のURL
		//	%S サーバの管理者のメールアドレス
		//	%C Command address
		public static string replaceResponceMacro(OnePortDataBase onePortDB,ML4OneML mldb,string msg,string address)
		{
			MemberInfo memberInfo;

			// An address with no member entry (FileNotFoundException) gets placeholder texts, so
			// the member macros still expand.
			try
			{
				memberInfo = mldb.MemberDB.GetMemberInfo(address);
			}
			catch(FileNotFoundException)
			{
				MemberInfo placeholder = new MemberInfo();
				placeholder.MAILADDRESS = "(登録されたメールアドレスなし)";
				placeholder.PASSWORD = "(登録されたパスワードなし)";
				placeholder.NAME = "(登録された名前なし)";
				placeholder.URL = "(登録されたURLなし)";
				placeholder.COMMENT = "(登録されたコメントなし)";

				memberInfo = placeholder;
			}

			// Replacements run in sequence, so a substituted value that contains a later macro is
			// itself expanded; for example, an mlname of "A%N" ends with the member's name in
			// place of %N.
			string retval = msg.Replace("%M",mldb.BasicInfoDB.GetProperty("mlname"));
			retval = retval.Replace("%A",mldb.BasicInfoDB.GetProperty("mladmin"));
			retval = retval.Replace("%R",mldb.BasicInfoDB.GetProperty("mladdress"));
			string commandAddress = mldb.BasicInfoDB.GetProperty("mladdress");

			// The command address is mladdress unless the yes/no property
			// "separatecommandaddresss" is set, in which case cmdaddress is used.
			if(mldb.BasicInfoDB.YesNoProperty("separatecommandaddresss"))
				commandAddress = mldb.BasicInfoDB.GetProperty("cmdaddress");

			retval = retval.Replace("%C",commandAddress);

			retval = retval.Replace("%D",memberInfo.MAILDISTRIBUTE?"[メール配送あり]":"[メール配送無し]");
			retval = retval.Replace("%U",mldb.GetURL(onePortDB));
			// %S takes the ID part of the super-admin ID and password.
			retval = retval.Replace("%S",onePortDB.GetSuperAdminIDAndPassword().ID);
			retval = retval.Replace("%E",memberInfo.MAILADDRESS);
			retval = retval.Replace("%N",memberInfo.NAME);
			retval = retval.Replace("%O",memberInfo.COMMENT);

			return retval;
		}

		public static bool ValidatePassword(string s)
		{
			// Only ASCII ranges are accepted, so full-width or accented letters make it return
			// false, while an empty string returns true.
			for(int i = 0;i < s.Length;i ++)
			{
				char c = s[i];

				if('a' <= c && c <= 'z')
					continue; //合法
				if('A' <= c && c <= 'Z')
					continue; //合法
				if('0' <= c && c <= '9')
					continue; //合法

				return false; //違法
			}
			
			return true;
		}
		
	}
}
