/*
 * Defines what remote clients of a mailing-list server reach over .NET Remoting: version
 * constants, serializable data and exception types, and MarshalByRefObject facades for version
 * queries, list administration and server administration. Each facade method does no work of its
 * own. It forwards its arguments to an implementation held in a static slot of APIUtility. The
 * host calls APIUtility.Initialize to fill those slots; until then every forwarded call throws
 * ServiceNotInitializedException. That exception, like the others here, carries its message across
 * the remoting boundary through custom serialization.
 */
using System;



using System.Runtime.Serialization;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;


namespace ListTeiAPI
{
 /// <summary>
 /// Holds build-wide constants, plus a display name that the static constructor derives from them
 /// once.
 /// </summary>
 public class MagicNumbers
 {
  public	readonly static bool IsShareWare = true;
  
  public const int MajorVersion =4;
  public const int MinorVersion =73;
  public const int SubVersion   = 0;
  public const int ProductID    =15;
  public const string Copyright = "Copyright (c) 1997-2006,2009,2010 by Example Works Inc.";

  public const int RemotingPortNumber = 2199;

  public readonly static bool IsBetaVersion = false;

  public readonly static bool IsTestVersion = false;
  
  public readonly static string MyName;

  public const UInt64 DiskLowLimit = 1000000;

  /// <summary>
  /// Builds MyName from the version constants. The early returns make the beta suffix win over the
  /// test suffix, and the plain sub-version is added only when neither flag is set. With the
  /// current values (4, 73, 0, both flags false) the result is "List-Tei 4.73.0".
  /// </summary>
  static MagicNumbers()
  {
   // The "00" format pads the minor version to two digits, so a minor version of 5 would print as
   // "05" rather than "5".
   MyName = "List-Tei " + MajorVersion + "." + MinorVersion.ToString("00");
   if(IsBetaVersion){
    MyName = MyName + " Beta-" + SubVersion;
    return;
   }
   if(IsTestVersion){
    MyName = MyName + " Test-" + SubVersion;
    return;
   }
   MyName = MyName + "." + SubVersion;
  }
 }//MagicNumbers


 /// <summary>
 /// Static registry of the three service implementations that the remote facades below forward to.
 /// </summary>
 public class APIUtility
 {
  /// <summary>
  /// Null until Initialize runs; each of these fields is read only through its guarding property
  /// below.
  /// </summary>
  static IVersion version;
  static IMLAdmin mlAdmin;
  static ISuperAdmin superAdmin;

  /// <summary>
  /// Throws instead of returning null, so a call that arrives before initialization gets a typed,
  /// serializable error back across the remoting channel rather than a NullReferenceException on
  /// the server.
  /// </summary>
  public static IVersion Version
  {
   get{
    if(version == null){
     throw new ListTeiPublicExceptions.ServiceNotInitializedException("バージョン情報提供の機能は初期化されていません。");
    }
    return version;
   }
  }

  public static IMLAdmin MLAdmin
  {
   get{
    if(mlAdmin == null){
     throw new ListTeiPublicExceptions.ServiceNotInitializedException("リスト板管理者の機能は初期化されていません。");
    }
    return mlAdmin;
   }
  }

  public static ISuperAdmin SuperAdmin
  {
   get{
    if(superAdmin == null){
     throw new ListTeiPublicExceptions.ServiceNotInitializedException("サーバ管理者の機能は初期化されていません。");
    }
    return superAdmin;
   }
  }

  /// <summary>
  /// Throws the same exception type the guarded properties use, whatever the initialization state,
  /// so a client can check that it receives and deserializes this exception.
  /// </summary>
  public static void ForceServiceNotInitializedException()
  {
   throw new ListTeiPublicExceptions.ServiceNotInitializedException("テスト専用機能は初期化されていません。");
  }

  /// <summary>
  /// Replaces all three services in one call; passing null for any of them makes its property throw
  /// again. The assignments are plain static writes with no locking.
  /// </summary>
  public static void Initialize(IVersion iVersion, IMLAdmin iMLAdmin, ISuperAdmin iSuperAdmin)
  {
   version	 = iVersion;
   mlAdmin	 = iMLAdmin;
   superAdmin = iSuperAdmin;
  }

 }//APIUtility
}//ListTeiAPI

namespace ListTeiPublicDatatypes
{
 /// <summary>
 /// Serializable, so remoting copies it by value; because it is a struct, the receiver works on its
 /// own copy and changes there never reach the caller.
 /// </summary>
 [Serializable]
 public struct MemberInfo
 {
  public string MAILADDRESS;
  public string PASSWORD;
  public string NAME;	
  public string URL;	
  public string COMMENT;	
	public bool PUBLICPROFILE;
	public bool	MAILDISTRIBUTE;
	public bool	POSTABLE;
 }//MemberInfo

 [Serializable]
 public struct VersionInfo
 {
  public int MajorVersion;
  public int MinorVersion;
  public int SubVersion;
 }//VersionInfo
}//ListTeiPublicDatatypes
namespace ListTeiAPI
{
 /// <summary>
 /// Derives from MarshalByRefObject, so a remote client holds a proxy and the call runs in the
 /// server's application domain, where APIUtility holds the registered services.
 /// </summary>
 public class SuperAdmin : MarshalByRefObject
 {
  public void AddML(
		int port, string newIDName,string mlName, string popServerName,string popAccountName,
		string popAccountPassword, string smtpServer,string mlAddress,
		string mlAdmin,string mlAdminPassword, bool publicML,
		bool enableAutoJoin, bool dontCreateLogDirectory,
		string subjectToken,
    string user, string pass)
  {
    // Forwards every argument unchanged, including the user and pass credentials; any checking
    // happens in the registered ISuperAdmin, and ServiceNotInitializedException is thrown here if
    // none is registered.
    APIUtility.SuperAdmin.AddML(
      port, newIDName,mlName, popServerName,
      popAccountName, popAccountPassword, smtpServer,
      mlAddress, mlAdmin, mlAdminPassword,
      publicML, enableAutoJoin, dontCreateLogDirectory,
      subjectToken,
      user, pass);
  }
 }
}
namespace ListTeiPublicExceptions
{
	/// <summary>
	/// Root of all the exception types here. It derives from RemotingException, so it can be caught
	/// as a remoting failure. It keeps its own message field because the base class is always
	/// constructed without a message.
	/// </summary>
	[Serializable]
  public class ListTeiException :
    System.Runtime.Remoting.RemotingException, ISerializable
	{
		string _internalMessage;
		
    /// <summary>
    /// The parameterless form stores an empty string, so Message is not null on that path; the
    /// string form stores whatever it is given, null included.
    /// </summary>
    public ListTeiException() : base() { _internalMessage=string.Empty; }
    public ListTeiException(string message) : base() {
      _internalMessage=message;
    }

    /// <summary>
    /// Rebuilds the exception on the receiving side from the single "_internalMessage" entry; this
    /// key must stay identical to the one written in GetObjectData, or the lookup fails during
    /// deserialization.
    /// </summary>
    public ListTeiException(SerializationInfo info,StreamingContext context)
      : base()    {
      _internalMessage =(string)info.GetValue("_internalMessage",typeof(string));
    }

    /// <summary>
    /// Writes only the message field, so that field is all the remote caller gets back through this
    /// method.
    /// </summary>
    public override void GetObjectData
      (SerializationInfo info,StreamingContext context)
    {
		  info.AddValue("_internalMessage",_internalMessage);
    }
    /// <summary>
    /// Returns the stored field rather than the base message, which these constructors never set.
    /// </summary>
    public override string Message
		{
      get {
        return _internalMessage;
      }
		}
	}//ListTeiException

  /// <summary>
  /// Each subclass repeats the same three constructor shapes; the (SerializationInfo,
  /// StreamingContext) one is what deserialization calls to rebuild the exception on the receiving
  /// side, so it must stay.
  /// </summary>
  [Serializable]
  public class ServiceNotInitializedException : ListTeiException
  {
    public ServiceNotInitializedException() : base() {  }
    public ServiceNotInitializedException(String msg) : base(msg) {  }
    public ServiceNotInitializedException(SerializationInfo info,StreamingContext context)
      : base(info,context)    {
    }
  }//ServiceNotInitializedException

  [Serializable]
  public class WriteLogException : ListTeiException
  {
    public WriteLogException() : base() {  }
    public WriteLogException(String msg) : base(msg) {  }
    public WriteLogException(SerializationInfo info,StreamingContext context)
      : base(info,context)    {
    }
  }//WriteLogException

  /// <summary>
  /// Derives from WriteLogException, so a handler catching WriteLogException also catches this one.
  /// </summary>
  [Serializable]
  public class WriteLogParsersException : WriteLogException
  {
    public WriteLogParsersException() : base() {  }
    public WriteLogParsersException(String msg) : base(msg) {  }
    public WriteLogParsersException(SerializationInfo info,StreamingContext context)    : base(info,context)    {}
  }//WriteLogParsersException

  [Serializable]
  public class MyFatalException : ListTeiException
  {
    public MyFatalException() : base() {}
    public MyFatalException(string s) : base(s) {  }
    public MyFatalException(SerializationInfo info,StreamingContext context)      : base(info,context)    {
    }
  }//MyFatalException

  [Serializable]
  public class NotSupportedContentTransferEncodingException : ListTeiException
	{
    public NotSupportedContentTransferEncodingException():base(){}
    public NotSupportedContentTransferEncodingException(string msg):base(msg){}
    public NotSupportedContentTransferEncodingException(SerializationInfo info,StreamingContext context)      : base(info,context)    {
    }
  }//NotSupportedContentTransferEncodingException

  [Serializable]
  public class CommunicateException : ListTeiException
	{
    public CommunicateException():base(){}
    public CommunicateException(string s):base(s){}
    public CommunicateException(SerializationInfo info,StreamingContext context):base(info,context)
    {
    }
  }//CommunicateException

  /// <summary>
  /// Derives from CommunicateException, so handlers for communication failures also catch it.
  /// </summary>
  [Serializable]
  public class FatalMultiSmtpSendException : CommunicateException
  {
    public FatalMultiSmtpSendException():base(){}
    public FatalMultiSmtpSendException(string s):base(s){}
    public FatalMultiSmtpSendException(SerializationInfo info,StreamingContext context)
      :base(info,context)
    {}
  }//FatalMultiSmtpSendException

  [Serializable]
  public class AuthenticateException : ListTeiException
  {
    public AuthenticateException():base(){}
    public AuthenticateException(string s):base(s){}
    public AuthenticateException(SerializationInfo info,StreamingContext context)
      :base(info,context)
    {
    }
  }

  [Serializable]
  public class AuthorizationException : ListTeiException
  {
    public AuthorizationException():base(){}
    public AuthorizationException(string s):base(s){}
    public AuthorizationException(SerializationInfo info,StreamingContext context)
      :base(info,context)
    {
    }
  }

  [Serializable]
  public class SchemaErrorException : ListTeiException
  {
    public SchemaErrorException():base(){}
    public SchemaErrorException(string msg):base(msg){}
    public SchemaErrorException(SerializationInfo info,StreamingContext context)
      :base(info,context)    {}
  }//SchemaErrorException

  [Serializable]
  public class MessageThreadNotFoundException : ListTeiException
  {
    public MessageThreadNotFoundException():base(){}
    public MessageThreadNotFoundException(string msg):base(msg){}
    public MessageThreadNotFoundException(SerializationInfo info,StreamingContext context)
      :base(info,context) {}
  }//MessageThreadNotFoundException

  [Serializable]
  public class LTArgumentException : ListTeiException
  {
    public LTArgumentException():base(){}
    public LTArgumentException(string s):base(s){}
    public LTArgumentException(SerializationInfo info,StreamingContext context)
      :base(info,context){}
  }

  [Serializable]
  public class MemberAlreadyExistException : ListTeiException
  {
    public MemberAlreadyExistException():base(){}
    public MemberAlreadyExistException(string s):base(s){}
    public MemberAlreadyExistException(SerializationInfo info,StreamingContext context)
      :base(info,context){}
  }

  [Serializable]
  public class LTServiceUnavailableException : ListTeiException
  {
    public LTServiceUnavailableException():base(){}
    public LTServiceUnavailableException(string s):base(s){}
    public LTServiceUnavailableException(SerializationInfo info,StreamingContext context)
      :base(info,context){}
  }
}//ListTeiPublicExceptions
namespace ListTeiAPI
{
	/// <summary>
	/// Remote facade for version queries; both methods defer to the registered IVersion and throw
	/// ServiceNotInitializedException if none is registered.
	/// </summary>
	public class Version : MarshalByRefObject
	{
		public ListTeiPublicDatatypes.VersionInfo GetVersion()
		{
			return APIUtility.Version.GetVersion();
		}
		public string GetVersionString()
		{
			return APIUtility.Version.GetVersionString();
		}
	}//Version

	/// <summary>
	/// Remote entry point that always throws, letting a client exercise the exception path end to
	/// end.
	/// </summary>
	public class Misc : MarshalByRefObject
	{
		public void ForceServiceNotInitializedException()
		{
			APIUtility.ForceServiceNotInitializedException();
		}
	}//Misc

}//ListTeiAPI
namespace ListTeiAPI
{
 /// <summary>
 /// Contract for version queries, supplied to APIUtility.Initialize and reached through the Version
 /// facade.
 /// </summary>
 public interface IVersion
 {
  ListTeiPublicDatatypes.VersionInfo GetVersion();
  string GetVersionString();
 }
 /// <summary>
 /// Contract for per-list administration. Each method selects a list by port and list id and
 /// receives user and pass exactly as the client sent them.
 /// </summary>
 public interface IMLAdmin
 {
  void SetMLProperty(int port, string mlid, string properyName, string propertyValue,
   string user, string pass);
  string GetMLProperty(int port, string mlid, string properyName,
   string user, string pass);
  bool IsDefaultValueMLProperty(int port, string mlid, string properyName,
   string user, string pass);
  void AddMember(
   int port, string mlid, ListTeiPublicDatatypes.MemberInfo memberInfo,
   string user, string pass);
  void UpdateMember(
   int port, string mlid,
   string originalAddress, ListTeiPublicDatatypes.MemberInfo memberInfo,
   string user, string pass);
  void RemoveMember(
   int port, string mlid, string mailAddress,
   string user, string pass);

 }

 public interface IMisc
 {
  void ForceServiceNotInitializedException();
 }

 /// <summary>
 /// Remote facade with the same method signatures as IMLAdmin; each method forwards to
 /// APIUtility.MLAdmin, so an uninitialized registry surfaces here as
 /// ServiceNotInitializedException.
 /// </summary>
 public class MLAdmin : MarshalByRefObject
 {
  public void SetMLProperty(int port, string mlid, string properyName, string propertyValue,
    string user, string pass)
  {
   APIUtility.MLAdmin.SetMLProperty(
    port, mlid, properyName, propertyValue,	 user, pass);
  }

  public string GetMLProperty(int port, string mlid, string properyName,
    string user, string pass)
  {
   return APIUtility.MLAdmin.GetMLProperty(
     port, mlid, properyName,user, pass);
  }

  public bool IsDefaultValueMLProperty(int port, string mlid, string properyName,
   string user, string pass)
  {
   return APIUtility.MLAdmin.IsDefaultValueMLProperty(
    port, mlid, properyName, user, pass);
  }

  public void AddMember(
   int port, string mlid, ListTeiPublicDatatypes.MemberInfo memberInfo,
   string user, string pass)
  {
   // MemberInfo is a struct, so the implementation receives a copy and cannot change the caller's
   // value.
   APIUtility.MLAdmin.AddMember(
    port, mlid, memberInfo, user, pass);
  }

  public void UpdateMember(
   int port, string mlid,
   string originalAddress, ListTeiPublicDatatypes.MemberInfo memberInfo,
   string user, string pass)
  {
   APIUtility.MLAdmin.UpdateMember(
    port, mlid, originalAddress, memberInfo, user, pass);
  }

  public void RemoveMember(
   int port, string mlid, string mailAddress,
   string user, string pass)
  {
   APIUtility.MLAdmin.RemoveMember(
    port, mlid, mailAddress, user, pass);
  }

 }//MLAdmin

}//ListTeiAPI
namespace ListTeiAPI
{
 /// <summary>
 /// Contract for server-wide administration, registered through APIUtility.Initialize and reached
 /// by clients via the SuperAdmin facade.
 /// </summary>
 public interface ISuperAdmin
 {
  void AddML(
   int port, string newIDName,string mlName, string popServerName,string popAccountName,
   string popAccountPassword, string smtpServer,string mlAddress,
   string mlAdmin,string mlAdminPassword, bool publicML,
   bool enableAutoJoin, bool dontCreateLogDirectory,
   string subjectToken,
   string user, string pass);
 }//ISuperAdmin
}//ListTeiAPI
