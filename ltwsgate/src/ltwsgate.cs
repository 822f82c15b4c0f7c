using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;

namespace ltwsgate
{
	/// <summary>
	/// 管理者用クラス(SuperAdmin)
	/// </summary>
	[WebService(Namespace="http://www.vendor.example/wsns/ltwsgate")]
	public class SuperAdmin : System.Web.Services.WebService
	{
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// SuperAdminクラスの初期化
		/// </summary>
		public SuperAdmin() {
			InitializeComponent();
		}

		private void InitializeComponent()
		{
		}

		/// <summary>
		/// リソースのクリーンアップ
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// メーリングリストを追加します
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <param name="port">リモートオブジェクト登録TCPポート番号</param>
		/// <param name="newIDName">作成するメーリングリストのID名。英字と、ハイフン付加子で始まる単語を小文字で表現したもの。</param>
		/// <param name="mlName">メーリングリストの名称</param>
		/// <param name="popServerName">POP3サーバ名</param>
		/// <param name="popAccountName">POP3サーバアカウント名</param>
		/// <param name="popAccountPassword">POP3サーバアカウントのパスワード</param>
		/// <param name="smtpServer">メーリングリストが使用するSMTPサーバ名</param>
		/// <param name="mlAddress">メーリングリストのメールアドレスの全体</param>
		/// <param name="mlAdmin">メーリングリスト管理者名</param>
		/// <param name="mlAdminPassword">メーリングリスト管理者パスワード</param>
		/// <param name="publicML">パブリックMLならtrue,プライベートMLならfalse</param>
		/// <param name="enableAutoJoin">メーリングリストメンバーの自動登録を有効にする場合はtrue,無効にする場合はfalse</param>
		/// <param name="dontCreateLogDirectory">ログディレクトリを作成しない場合はtrue</param>
		/// <param name="subjectToken">処理必須コマンドの[]で囲まれたトークン</param>
		/// <param name="user">メーリングリスト管理サーバへの認証に使用される管理者名</param>
		/// <param name="pass">メーリングリスト管理サーバへの認証に使用されるパスワード</param>
		[WebMethod]
		public void AddML(string host, int port, string newIDName, string mlName, string popServerName, string popAccountName, string popAccountPassword, string smtpServer, string mlAddress, string mlAdmin, string mlAdminPassword, bool publicML, bool enableAutoJoin, bool dontCreateLogDirectory, string subjectToken, string user, string pass) {
			ListTeiAPI.SuperAdmin superAdmin = (ListTeiAPI.SuperAdmin)Activator.GetObject(typeof(ListTeiAPI.SuperAdmin), "tcp://"+host+":8048/SuperAdmin");
			superAdmin.AddML(port, newIDName, mlName, popServerName, popAccountName, popAccountPassword, smtpServer, mlAddress, mlAdmin, mlAdminPassword, publicML, enableAutoJoin, dontCreateLogDirectory, subjectToken, user, pass);
		}
	}
	
	/// <summary>
	/// 管理者用クラス(MLAdmin)
	/// </summary>
	[WebService(Namespace="http://www.vendor.example/wsns/ltwsgate")]
	public class MLAdmin : System.Web.Services.WebService
	{
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// MLAdminクラスの初期化
		/// </summary>
		public MLAdmin() {
			InitializeComponent();
		}

		private void InitializeComponent()
		{
		}
		
		/// <summary>
		/// MLAdminクラスのRemotingオブジェクトを生成する
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <returns>MLAdmin</returns>
		private ListTeiAPI.MLAdmin getRemoteObject(string host) {
			return (ListTeiAPI.MLAdmin)Activator.GetObject(typeof(ListTeiAPI.MLAdmin), "tcp://"+host+":8048/MLAdmin");
		}

		/// <summary>
		/// リソースのクリーンアップ
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// メーリングリスト属性を設定する
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <param name="port">リモートオブジェクト登録TCPポート番号</param>
		/// <param name="mlid">メーリングリストID</param>
		/// <param name="properyName">属性名(プロパティ名)</param>
		/// <param name="propertyValue">属性値</param>
		/// <param name="user">メーリングリスト管理サーバへの認証に使用される管理者名</param>
		/// <param name="pass">メーリングリスト管理サーバへの認証に使用されるパスワード</param>
		[WebMethod]
		public void SetMLProperty(string host, int port, string mlid, string properyName, string propertyValue, string user, string pass) {
			ListTeiAPI.MLAdmin mladmin = getRemoteObject(host);
			mladmin.SetMLProperty(port, mlid, properyName, propertyValue, user, pass);
		}
		
		/// <summary>
		/// メーリングリスト属性を取得する
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <param name="port">リモートオブジェクト登録TCPポート番号</param>
		/// <param name="mlid">メーリングリストID</param>
		/// <param name="properyName">属性名(プロパティ名)</param>
		/// <param name="user">メーリングリスト管理サーバへの認証に使用される管理者名</param>
		/// <param name="pass">メーリングリスト管理サーバへの認証に使用されるパスワード</param>
		/// <returns>属性値</returns>
		[WebMethod]
		public string GetMLProperty(string host, int port, string mlid, string properyName, string user, string pass) {
			return getRemoteObject(host).GetMLProperty(port, mlid, properyName, user, pass);
		}
		
		/// <summary>
		/// 指定したメーリングリスト属性が規定値であるかどうかを調べる
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <param name="port">リモートオブジェクト登録TCPポート番号</param>
		/// <param name="mlid">メーリングリストID</param>
		/// <param name="properyName">属性名(プロパティ名)</param>
		/// <param name="user">メーリングリスト管理サーバへの認証に使用される管理者名</param>
		/// <param name="pass">メーリングリスト管理サーバへの認証に使用されるパスワード</param>
		/// <returns>実際の値と規定値が等しい場合はtrue</returns>
		[WebMethod]
		public bool IsDefaultValueMLProperty(string host, int port, string mlid, string properyName, string user, string pass) {
			return getRemoteObject(host).IsDefaultValueMLProperty(port, mlid, properyName, user, pass);
		}
		
		/// <summary>
		/// メーリングリストメンバーを登録する
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <param name="port">リモートオブジェクト登録TCPポート番号</param>
		/// <param name="mlid">メーリングリストID</param>
		/// <param name="memberInfo">追加するメンバの情報</param>
		/// <param name="user">メーリングリスト管理サーバへの認証に使用される管理者名</param>
		/// <param name="pass">メーリングリスト管理サーバへの認証に使用されるパスワード</param>
		[WebMethod]
		public void AddMember(string host, int port, string mlid, ListTeiPublicDatatypes.MemberInfo memberInfo, string user, string pass) {
			getRemoteObject(host).AddMember(port, mlid, memberInfo, user, pass);
		}
		
		/// <summary>
		/// メーリングリストメンバーを更新する
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <param name="port">リモートオブジェクト登録TCPポート番号</param>
		/// <param name="mlid">メーリングリストID</param>
		/// <param name="originalAddress">同じメンバに送られている本来のアドレス</param>
		/// <param name="memberInfo">追加するメンバの情報</param>
		/// <param name="user">メーリングリスト管理サーバへの認証に使用される管理者名</param>
		/// <param name="pass">メーリングリスト管理サーバへの認証に使用されるパスワード</param>
		[WebMethod]
		public void UpdateMember(string host, int port, string mlid, string originalAddress, ListTeiPublicDatatypes.MemberInfo memberInfo, string user, string pass) {
			getRemoteObject(host).UpdateMember(port, mlid, originalAddress, memberInfo, user, pass);
		}
		
		/// <summary>
		/// メーリングリストメンバーを削除する
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <param name="port">リモートオブジェクト登録TCPポート番号</param>
		/// <param name="mlid">メーリングリストID</param>
		/// <param name="mailAddress">削除するメーリングリストメンバの本人に届く予定のメールアドレス</param>
		/// <param name="user">メーリングリスト管理サーバへの認証に使用される管理者名</param>
		/// <param name="pass">メーリングリスト管理サーバへの認証に使用されるパスワード</param>
		[WebMethod]
		public void RemoveMember(string host, int port, string mlid, string mailAddress, string user, string pass) {
			getRemoteObject(host).RemoveMember(port, mlid, mailAddress, user, pass);
		}
	}

	/// <summary>
	/// ListTeiサーバアプリケーションのバージョンを取得するクラス
	/// </summary>
	[WebService(Namespace="http://www.vendor.example/wsns/ltwsgate")]
	public class Version : System.Web.Services.WebService
	{
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// Versionクラスの初期化
		/// </summary>
		public Version() {
			InitializeComponent();
		}

		private void InitializeComponent()
		{
		}

		/// <summary>
		/// リソースのクリーンアップ
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// ListTeiサーバアプリケーションのバージョンを取得
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <returns>ListTeiサーバアプリケーションのバージョン文字列</returns>
		[WebMethod]
		public string GetVersionString(string host) {
			ListTeiAPI.Version version = (ListTeiAPI.Version)Activator.GetObject(typeof(ListTeiAPI.Version), "tcp://"+host+":8048/LTVersion");
			return version.GetVersionString();
		}
	}
}
