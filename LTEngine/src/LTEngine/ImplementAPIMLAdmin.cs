/*
 * Administrative operations on one list, chosen by port and mlid: reading and changing its
 * basic-info properties, and adding, updating and removing members. Each public method first calls
 * checkServiceUnavailable, so a port in maintenance mode fails before any lookup. It then calls
 * getOneMLWithValidateAdmin, which resolves the ML4OneML through the port's MLBody and checks user
 * and pass against that list's BasicInfoDB. Only after both checks pass does it touch BasicInfoDB
 * or MemberDB. Failures are reported only by exceptions, never by return values.
 */
using System;
using LTUtil;
using UISchema;
using DataHandlerV4;
using ListTeiAPI;
using ListTeiPublicExceptions;
using ListTeiPublicDatatypes;

namespace LTEngine
{
	public class ImplementAPIMLAdmin : IMLAdmin
	{
		/// <summary>
		/// Throws LTServiceUnavailableException when the port's body is in maintenance mode; every
		/// public method calls this before any lookup or authentication.
		/// </summary>
		private void checkServiceUnavailable(int port)
		{
			if(getBody(port).IsMaintenanceMode)
				throw new LTServiceUnavailableException();
		}

		/// <summary>
		/// MLのパスワードに対して、指定したuser,passの認証を行います。
		/// 処理に失敗した場合は AuthorizationException が発生します。
		/// </summary>
		private static void validateAdmin(ML4OneML mldb,string user,string pass)
		{
			// Success just returns, and any rejected credential becomes an AuthorizationException,
			// so callers never check a bool.
			if(mldb.BasicInfoDB.ValidateAdmin(user,pass))
				return;

			throw new AuthorizationException("リスト板管理者を認証できません");
		}

		private static MLBody getBody(int port)
		{
			return MLBody.GetByPortNumber(port);
		}
		
		/// <summary>
		/// A null result from GetOneML becomes an LTArgumentException naming mlid, so callers of
		/// this helper never receive null.
		/// </summary>
		private static ML4OneML getOneML(int port,string mlid)
		{
			ML4OneML retvalue = getBody(port).GetOneML(mlid);

			if(retvalue == null)
				throw new LTArgumentException(mlid + " という内部識別名のリスト板が見つかりません。");

			return retvalue;
		}

		private static ML4OneML getOneMLWithValidateAdmin(int port,string mlid,string user,string pass)
		{
			// The lookup runs before authentication, so an unknown mlid is reported as an argument
			// error rather than an authorization error.
			ML4OneML retvalue = getOneML(port,mlid);

			validateAdmin(retvalue,user,pass);

			return retvalue;
		}

		public void SetMLProperty(int port,string mlid,string properyName,string propertyValue,string user,string pass)
		{
			checkServiceUnavailable(port);
			// A null propertyValue deletes the property's record; a non-null value is converted
			// through the schema into a UIDBField and stored.
			ML4OneML mldb = getOneMLWithValidateAdmin(port,mlid,user,pass);

			//実行はここまで

			if (propertyValue != null)
				mldb.BasicInfoDB.UpdateField(properyName, UIDBField.CreateUIDBField(mldb.BasicInfoDB.Schema,properyName,propertyValue));
			else
				mldb.BasicInfoDB.GetDB().RemoveRecord(properyName);

			// Update runs after either branch, so both the change and the removal are persisted.
			mldb.BasicInfoDB.Update();
		}

		public string GetMLProperty(int port,string mlid,string properyName,string user,string pass)
		{
			checkServiceUnavailable(port);
			ML4OneML mldb = getOneMLWithValidateAdmin(port,mlid,user,pass);

			//実行はここまで

			return mldb.BasicInfoDB.GetProperty(properyName);
		}

		public bool IsDefaultValueMLProperty(int port,string mlid,string properyName,string user,string pass)
		{
			checkServiceUnavailable(port);
			ML4OneML mldb = getOneMLWithValidateAdmin(port,mlid,user,pass);

			//実行はここまで
			return mldb.BasicInfoDB.GetDB().IsDefaultValue(properyName);
		}
		
		
		private void updateUserSub(int port,string mlid,string originalAddress,MemberInfo memberInfo,bool newlyAdd,string user,string pass)
		{
			ML4OneML mldb = getOneMLWithValidateAdmin(port,mlid,user,pass);

			// ValidatePassword accepts only ASCII letters and digits, so an empty password passes
			// this check.
			if(!Util.ValidatePassword(memberInfo.PASSWORD))
				throw new LTArgumentException("パスワードに使用できない文字が含まれています。半角英数文字のみ使って下さい。");

			if(!LTUtil.RFC2822.ValidateMailAddress(memberInfo.MAILADDRESS))
				throw new LTArgumentException("電子メールアドレスに使用できない文字が含まれています。アドレスを確認して下さい。(" + memberInfo.MAILADDRESS + ")");

			// An empty address reaches this check only if ValidateMailAddress accepted it above.
			if(memberInfo.MAILADDRESS == "")
				throw new LTArgumentException("電子メールアドレスが指定されていません。少なくとも、電子メールアドレスが指定されている必要があります。");

			if(memberInfo.URL.ToUpper().Equals("HTTP://"))
				memberInfo.URL = "";

			// A false result from AddMember or UpdateMember is reported as
			// MemberAlreadyExistException. UpdateMember is keyed by originalAddress, so an update
			// can change the member's address.
			if(newlyAdd)
			{
				if(!mldb.MemberDB.AddMember(memberInfo,false))
					throw new MemberAlreadyExistException("電子メールアドレス " + memberInfo.MAILADDRESS + " は既にメンバーリストに登録されています。");
			}
			else
			{
				if(!mldb.MemberDB.UpdateMember(originalAddress,memberInfo))
					throw new MemberAlreadyExistException("電子メールアドレス " + memberInfo.MAILADDRESS + " は既にメンバーリストに登録されています。");
			}
		}

		public void AddMember(int port,string mlid,MemberInfo memberInfo,string user,string pass)
		{
			checkServiceUnavailable(port);
			// Adds do not use originalAddress, so an empty string is passed.
			updateUserSub(port,mlid,string.Empty,memberInfo,true,user,pass);
		}
	
		public void UpdateMember(int port,string mlid,string originalAddress,MemberInfo memberInfo,string user,string pass)
		{
			checkServiceUnavailable(port);
			updateUserSub(port,mlid,originalAddress,memberInfo,false,user,pass);
		}

		public void RemoveMember(int port,string mlid,string mailAddress,string user,string pass)
		{
			checkServiceUnavailable(port);
			ML4OneML mldb = getOneMLWithValidateAdmin(port,mlid,user,pass);

			// A non-member address throws MemberAlreadyExistException with a not-registered
			// message before RemoveMember is reached.
			if(!mldb.MemberDB.IsMember(mailAddress))
				throw new MemberAlreadyExistException("電子メールアドレス " + mailAddress + " はメンバーリストに登録されていません。");

			mldb.MemberDB.RemoveMember(mailAddress);
		}
	}
}
