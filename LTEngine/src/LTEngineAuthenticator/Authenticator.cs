/*
 * Runs a credential check for a request. AuthenticatorFactory maps a security-class name to a
 * subclass, and that subclass's constructor performs the check at once and stores the outcome in
 * result, which callers read through Result. Credentials come from the USER and PASS entries of
 * the parameter table. Per-list checks first resolve the mailing list from the same table and
 * produce a 404 result when none is found, while the "any" variants scan every list.
 */
using DataHandlerV4;
using System;
using System.Collections;
using LTEngine;

namespace LTEngineAuthenticator {
	public abstract class Authenticator {
		/// <summary>
		/// Assigned by each subclass constructor, or the constructor throws. There is no separate
		/// authenticate call, so Result is ready as soon as the object exists.
		/// </summary>
		protected AuthenticateResult result;
		public AuthenticateResult Result { get { return result; } }

		protected string getUser(Hashtable paramTable) {
			return Util.SafetyGet(paramTable, "USER");
		}

		protected string getPassword(Hashtable paramTable) {
			return Util.SafetyGet(paramTable, "PASS");
		}
	}

	public class SuperAdminAuthenticator : Authenticator {
		public SuperAdminAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			IDPass idPass = ml3Body.ContentsObj.OnePortDB.GetSuperAdminIDAndPassword();
			// The user ID is compared case-insensitively through ToUpper on both sides, but the
			// password must match exactly; for example, user "admin" matches an ID of "ADMIN".
			if (getUser(paramTable).ToUpper() == idPass.ID.ToUpper() && getPassword(paramTable) == idPass.Password) {
				result = new OKResult();
			} else {
				result = new UnauthorizeResult("List-Tei Server Administrator");
			}
		}
	}

	public class AdminAuthenticator : Authenticator {
		public AdminAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			ML4OneML mldb = ml3Body.GetOneML(paramTable);
			if (mldb == null) {
				result = new MLDBNotFoundResult();
				return;
			}
			if (mldb.BasicInfoDB.ValidateAdmin(getUser(paramTable), getPassword(paramTable))) {
				result = new OKResult();
			} else {
				result = new UnauthorizeResult(mldb.BasicInfoDB.IDName + " Administrator");
			}
		}
	}

	public class AdminAnyAuthenticator : Authenticator {
		public AdminAnyAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			// Counts every list whose admin credentials match. Only a count above zero matters,
			// but the loop does not stop early, so ValidateAdmin runs for every list.
			int okCount = 0;
			foreach (ML4OneML mldb in ml3Body.ContentsObj) {
				if (mldb.BasicInfoDB.ValidateAdmin(getUser(paramTable), getPassword(paramTable))) {
					okCount++;
				}
			}
			if (okCount > 0) {
				result = new OKResult();
			} else {
				result = new UnauthorizeResult("List-Ban Administrator");
			}
		}
	}

	public class UserAuthenticator : Authenticator {
		public UserAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			ML4OneML mldb = ml3Body.GetOneML(paramTable);
			if (mldb == null) {
				result = new MLDBNotFoundResult();
				return;
			}
			if (mldb.MemberDB.ValidateMember(getUser(paramTable), getPassword(paramTable))) {
				result = new OKResult();
			} else {
				result = new UnauthorizeResult(mldb.BasicInfoDB.IDName + " Member");
			}
		}
	}

	public class UserLogAuthenticator : Authenticator {
		public UserLogAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			ML4OneML mldb = ml3Body.GetOneML(paramTable);
			if (mldb == null) {
				result = new MLDBNotFoundResult();
				return;
			}
			// The three-way code separates wrong credentials (401, which asks the client for a
			// login again) from valid credentials on a list where the feature is off (403). Any
			// other code throws.
			SecurityResultCode securityResult =
				mldb.CheckSecurityClassUserLog(getUser(paramTable), getPassword(paramTable));
			switch (securityResult) {
				case SecurityResultCode.OK:
					result = new OKResult();
					break;
				case SecurityResultCode.Unauthorized:
					result = new UnauthorizeResult(mldb.BasicInfoDB.IDName + " Member");
					break;
				case SecurityResultCode.Forbidden:
					result = new ForbiddenResult("Web Browsing was not enabled.");
					break;
				default:
					throw new ApplicationException("Internal Error for UserLogAuthenticator");
			}
		}
	}

	public class UserMemberListAuthenticator : Authenticator {
		public UserMemberListAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			ML4OneML mldb = ml3Body.GetOneML(paramTable);
			if (mldb == null) {
				result = new MLDBNotFoundResult();
				return;
			}
			SecurityResultCode securityResult =
				mldb.CheckSecurityClassUserMemberList(getUser(paramTable), getPassword(paramTable));
			switch (securityResult) {
				case SecurityResultCode.OK:
					result = new OKResult();
					break;
				case SecurityResultCode.Unauthorized:
					result = new UnauthorizeResult(mldb.BasicInfoDB.IDName + " Member");
					break;
				case SecurityResultCode.Forbidden:
					result = new ForbiddenResult("Member List was not enabled.");
					break;
				default:
					throw new ApplicationException("Internal Error for UserMemberListAuthenticator");
			}
		}
	}

	public class UserAnyAuthenticator : Authenticator {
		public UserAnyAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			// Lists that IsValidHost rejects for the URL-HOST-NAME value are skipped. The first
			// list that accepts the member ends the scan with OK; if none accepts, the result is
			// 401.
			string hostName = Util.SafetyGet(paramTable, "URL-HOST-NAME");
			foreach (ML4OneML mldb in ml3Body.ContentsObj) {
				if (!ml3Body.ContentsObj.IsValidHost(mldb, hostName)) {
					continue;
				}
				if (mldb.MemberDB.ValidateMember(getUser(paramTable), getPassword(paramTable))) {
					result = new OKResult();
					return;
				}
			}
			result = new UnauthorizeResult("List-Ban Member");
		}
	}

	public class UserWriteAuthenticator : Authenticator {
		public UserWriteAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			ML4OneML mldb = ml3Body.GetOneML(paramTable);
			if (mldb == null) {
				result = new MLDBNotFoundResult();
				return;
			}
			SecurityResultCode securityResult =
				mldb.CheckSecurityClassUserWrite(getUser(paramTable), getPassword(paramTable));
			switch (securityResult) {
				case SecurityResultCode.OK:
					result = new OKResult();
					break;
				case SecurityResultCode.Unauthorized:
					result = new UnauthorizeResult(mldb.BasicInfoDB.IDName + " Member");
					break;
				case SecurityResultCode.Forbidden:
					result = new ForbiddenResult("Web Writing was not enabled.");
					break;
				// Unlike the log and member-list checks, the write check also maps
				// ServiceUnavailable to a 503 with the default message.
				case SecurityResultCode.ServiceUnavailable:
					result = new ServiceUnavailableResult();
					break;
				default:
					throw new ApplicationException("Internal Error for UserWriteAuthenticator");
			}
		}
	}

	public class NullAuthenticator : Authenticator {
		public NullAuthenticator(MLBody ml3Body, Hashtable paramTable) {
			// Accepts every request; its parameters are not used.
			result = new OKResult();
		}
	}

	public class AuthenticatorFactory {
		/// <param name="className">ClassName of Authenticator</param>
		public static Authenticator CreateAuthenticator(string className, MLBody ml3Body, Hashtable paramTable) {
			// The class name is matched case-insensitively, and an empty name means no
			// authentication. An unknown name throws, so a new security class needs both a
			// subclass and a branch here.
			string upperedClassName = className.ToUpper();
			if (upperedClassName.Length == 0) {
				return new NullAuthenticator(ml3Body, paramTable);
			} 
			if (upperedClassName == "SECLASS_SUPERADMIN") {
				return new SuperAdminAuthenticator(ml3Body, paramTable);
			} 
			if (upperedClassName == "SECLASS_ADMIN") {
				return new AdminAuthenticator(ml3Body, paramTable);
			} 
			if (upperedClassName == "SECLASS_ADMIN_ANY") {
				return new AdminAnyAuthenticator(ml3Body, paramTable);
			} 
			if (upperedClassName == "SECLASS_USER") {
				return new UserAuthenticator(ml3Body, paramTable);
			} 
			if (upperedClassName == "SECLASS_USER_LOG") {
				return new UserLogAuthenticator(ml3Body, paramTable);
			}
			if (upperedClassName == "SECLASS_USER_MEMBERLIST") {
				return new UserMemberListAuthenticator(ml3Body, paramTable);
			}
			if (upperedClassName == "SECLASS_USER_ANY") {
				return new UserAnyAuthenticator(ml3Body, paramTable);
			} 
			if (upperedClassName == "SECLASS_USER_WRITE") {
				return new UserWriteAuthenticator(ml3Body, paramTable);
			}
			if (upperedClassName == "SECLASS_1ML_MAIN") {
				// Member login is required only when the list is found and its PUBLICML property
				// is not yes. A missing or public list gets no check; for example, an unmatched
				// list returns NullAuthenticator, whose result is OK.
				ML4OneML mldb = ml3Body.GetOneML(paramTable);
				if (mldb != null && (! mldb.BasicInfoDB.YesNoProperty("PUBLICML"))) {
					return new UserAuthenticator(ml3Body, paramTable);
				} else {
					return new NullAuthenticator(ml3Body, paramTable);
				}
			}
			throw new ApplicationException("Internal Error: Unknown Security Type: " + className);
		}
	}
}
