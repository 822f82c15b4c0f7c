/*
 * Holds one mailing list's databases (basic settings, members and message counters), its log
 * manager and its delayed requests, and wraps the file appends and permission checks for that
 * list. The inbox, command inbox, ETC outbox and access log writers each take the instance lock,
 * open their file for exclusive append and close it before releasing the lock. The permission
 * checks read yes/no flags from BasicInfoDB first and fall back to member lookups in MemberDB.
 * Both constructors build BasicInfoDB first, because the layout, the member and counter databases,
 * the log and the delayed requests all take its IDName.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LTUtil;
using LTSysDef;
using ListTeiPublicDatatypes;
using ListTeiPublicExceptions;

namespace DataHandlerV4
{
	/// <summary>
	/// データベースまわりのすべてのデータを保持する。
	/// また、データへのI/Oをカプセル化する。
	/// 基本的には各プロパティがスレッドセーフとなるようにする。
	/// </summary>
	public class ML4OneML
	{
		/// <summary>
		/// In the code shown here, this encoding is used only to write the ETC outbox.
		/// </summary>
		public const string CharacterEncodeForLogs = "ISO-8859-1";
		/// <summary>
		/// Extension handed to DelayedRequest by both constructors.
		/// </summary>
		private const string delayedRequestExt = ".req";

		public FileLayoutManagerForML FileLayout      // プロパティでread only にする
		{
			get { return layout; }
		}
		private readonly FileLayoutManagerForML layout;          /// ファイルのレイアウト管理オブジェクト

		public readonly BasicInfoDataBase BasicInfoDB;  /// ML:BasicInfo用のデータベースオブジェクト
		public readonly MemberDataBase MemberDB;        /// メンバーリスト用のデータベースオブジェクト
		public readonly MessageCountDataBase MessageCountDB; /// MLの次通番用のデータベースオブジェクト
		public readonly LogManager Log;                 // ロギング用のオブジェクト

		public string lastMessage;						// 直前に到着したメールの内容  同じにしたくないのでpublicとし、CvsMail.createMailImageByCvsLastLine で使用する
		public int lastMessageRepeatedTimes;			// 直前のメール同一回数  同じにしたくないのでpublicとし、CvsMail.createMailImageByCvsLastLine で使用する
		public DelayedRequest delayedRequests;          // 遅延させた操作のリスト

		/// <summary>
		/// 数値を指定された文字数でゼロ埋めする。
		/// </summary>
		/// <param name="val"></param>
		/// <param name="digits"></param>
		/// <returns></returns>
		public static string fmt(int val, int digits)	// intからの変換時に指定された数字長になるようゼロでパディングする
		{
			// Values already at least `digits` long are returned unchanged, for example fmt(12345,
			// 3) gives "12345".
			string result = Convert.ToString(val);

			if (result.Length < digits)
			{
				// Zeros are cut from an eight-zero literal, so at most eight can be added, for
				// example fmt(42, 5) takes three and gives "00042".
				result = ("00000000").Substring(0, (digits - result.Length)) + result;
			}
			return result;
		}

		/// <summary>
		/// 受信箱にメールを書き込む。
		/// 書き込みが終われば受信箱ファイルを閉じる。
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="rawImage"></param>
		private void appendInboxs(string filename, byte[] rawImage)
		{
			// The lock serializes writers that share this list object, and FileShare.None keeps
			// other opens of the file out while the message is written.
			lock(this)
			{
				FileStreamWithWait fst = new FileStreamWithWait(filename, FileMode.Append, FileAccess.Write, FileShare.None);
				try {
					fst.BaseStream.Write(rawImage, 0, rawImage.Length);
					// A CRLF is added when the image is shorter than two bytes or does not already end
					// in one, so the terminator below always starts its own line.
					if (rawImage.Length < 2 || rawImage[rawImage.Length - 2] != 0x0d || rawImage[rawImage.Length - 1] != 0x0a)
					{
						fst.BaseStream.WriteByte(0x0d);
						fst.BaseStream.WriteByte(0x0a);
					}
					// Each stored message ends with a line holding a single dot, which separates
					// messages in the inbox file.
					fst.BaseStream.WriteByte(0x2e);
					fst.BaseStream.WriteByte(0x0d);
					fst.BaseStream.WriteByte(0x0a);
				} finally {
					fst.BaseStream.Close();
				}
			}
		}

		/// <summary>
		/// 受信箱の最後に生のメールイメージを追加する。
		/// </summary>
		/// <param name="rawImage"></param>
		public void AppendInbox(byte[] rawImage)
		{
			appendInboxs(layout.GetInboxFileName(), rawImage);
		}

		/// <summary>
		/// コマンド受信箱の最後に生のメールイメージを追加する。
		/// </summary>
		/// <param name="rawImage"></param>
		public void AppendCmdInbox(byte[] rawImage)
		{
			appendInboxs(layout.GetCmdInboxFileName(), rawImage);
		}

		/// <summary>
		/// ETC発信箱の最後にメールを追加する。
		/// </summary>
		/// <param name="mail"></param>
		public void AppendEtcOutbox(InetMail mail)
		{
			lock(this)
			{
				FileStreamWithWait fst = new FileStreamWithWait(layout.GetEtcOutboxFileName(), FileMode.Append, FileAccess.Write, FileShare.None);

				try
				{
					// Only In ISO-8859-1 !
					StreamWriter sw = new StreamWriter(fst.BaseStream, MyEncoding.GetEncoding(CharacterEncodeForLogs));

					mail.ToTransferSafeInetMail().Write(sw, true);
					// Same single-dot terminator line as the inbox files use.
					sw.Write(".");
					sw.Write("\r\n");
					// Closing the writer flushes the buffered text, and the finally block closes
					// the base stream even when writing throws.
					sw.Close();
				}
				finally
				{
					fst.BaseStream.Close();
				}
			}
		}

		/// <summary>
		/// ログファイルの最後に1行を追加する。
		/// </summary>
		/// <param name="line"></param>
		public void AppendAccessLog(string line)
		{
			lock(this)
			{
				FileStreamWithWait fst = new FileStreamWithWait(layout.GetAccessLogFileName(), FileMode.Append, FileAccess.Write, FileShare.None);

				try
				{
					// Only In US-ASCII !
					StreamWriter sw = new StreamWriter(fst.BaseStream, Encoding.ASCII);

					sw.WriteLine(line);				
					sw.Close();
				}
				finally
				{
					fst.BaseStream.Close();
				}
			}
		}

		/// <summary>
		/// URLを作る。
		/// 例) http://foodec.example/
		/// </summary>
		/// <returns></returns>
		public string GetURLBase(OnePortDataBase systemDB)
		{
			// An empty virtualhostname falls back to the port's default host name, and to
			// "unknown-host" if reading that throws.
			string hostname = BasicInfoDB.GetProperty("virtualhostname");
			if(hostname.Equals(""))
			{
				try{ hostname = systemDB.DefaultHostName; }
				catch(Exception e)
				{
					hostname = "unknown-host";
					// Never database error !
					Verbose.WriteLine(e);
				}
			}
			string port = "";
			// Port 80 adds nothing, while port 8080, for example, adds ":8080" after the host
			// name.
			if (systemDB.Port != 80) port = ":" + systemDB.Port;

			return "http://" + hostname + port + "/";
		}

		/// <summary>
		/// MLが作られた結果表示用のURLを作る。
		/// 例) http://192.168.1.104/1ml_main.html?MLID=foodec
		/// </summary>
		/// <returns></returns>
		public string GetURL(OnePortDataBase systemDB)
		{
			// Appends this list's IDName as the MLID query value to the base URL.
			return GetURLBase(systemDB) + "1ml_main.html?MLID=" + BasicInfoDB.IDName;
		}

		/// <summary>
		/// プレーンテキストによるメンバーリストを作る
		/// </summary>
		/// <returns></returns>
		public string MakePlaneMemberList()
		{
			StringBuilder sb = new StringBuilder("");
			// Builds one CRLF-ended line per public member: address, name, URL and comment,
			// separated by commas.
			foreach(string mail in MemberDB.GetMemberList())
			{
				// Each call takes the lock separately, and a member whose lookup throws
				// IOException is skipped.
				if(!IsPublicMember(mail)) continue;
				try
				{
					MemberInfo info = MemberDB.GetMemberInfo(mail);

					sb.Append(mail);
					sb.Append(",");
					sb.Append(info.NAME);
					sb.Append(",");
					sb.Append(info.URL);
					sb.Append(",");
					sb.Append(info.COMMENT);
					sb.Append("\r\n");
				}
				catch(System.IO.IOException){ }
			}
			return sb.ToString();
		}

		/// <summary>
		/// 指定された電子メールアドレスが公開プロフィールを持つメンバであるかを判定する
		/// </summary>
		/// <returns></returns>
		public bool IsPublicMember(string address)
		{
			lock(this)
			{
				// The allmemberpublic flag overrides each member's own profile setting.
				if(BasicInfoDB.YesNoProperty("allmemberpublic")) return true;

				// The address is reduced to its bare address spec before the member lookup.
				string spec = RFC2822.MailAddressOnly(address);
				MemberInfo info = MemberDB.GetMemberInfo(spec);

				return info.PUBLICPROFILE;
			}
		}

		/// <summary>
		/// 指定された電子メールアドレスがアクセス拒否リストに食い込んであるかを判定する
		/// </summary>
		/// <returns></returns>
		public bool IsBlackListed(string address)
		{
			lock(this)
			{
				// Both sides are uppercased, so the match ignores case; BLACKLISTED holds one
				// address per line, and an empty property matches nothing.
				string spec = RFC2822.MailAddressOnly(address).ToUpper();
				string blacklist = BasicInfoDB.GetProperty("BLACKLISTED");
				StringReader reader = new StringReader(blacklist);
				while(true)
				{
					string line = reader.ReadLine();
					if(line == null) break;
					if(!(spec == line.ToUpper())) continue;
	
					return true;
				}
				return false;	
			}
		}

		/// <summary>
		/// 指定された電子メールアドレスが指定されたフィルタリストに食い込んであるかを判定する
		/// </summary>
		/// <returns></returns>
		private bool testMailAddressFilter(string address, string fieldName, bool matchStringEnd)
		{
			// Only the address is lowercased, so literal filter lines must be written in lowercase
			// to match.
			string spec = address.ToLower();
			StringReader reader = new StringReader(BasicInfoDB.GetProperty(fieldName));
			while(true)
			{
				string line = reader.ReadLine();
				if(line == null) break;
				// An empty line names no address; in suffix mode it would match every one.
				if(line.Length == 0) continue;
				// ">" で始まる行は正規表現指定
				if(line.StartsWith(">"))
				{
					// A line starting with ">" holds a regular expression tested against the
					// lowercased address; an invalid pattern throws ArgumentException, which the
					// callers wrap.
					if(!Regex.IsMatch(spec, line.Substring(1))) continue;
				}
				else
				{
					// In suffix mode, a line holding a domain part matches every address that ends
					// with it.
					if(matchStringEnd)
					{
						if(!spec.EndsWith(line)) continue;
					}
					else
					{
						// In exact mode, the line is reduced to its bare address and must equal
						// the whole address.
						if(!(spec == RFC2822.MailAddressOnly(line))) continue;
					}
				}

				return true;
			}
			return false;	
		}

		/// <summary>
		/// 指定された電子メールアドレスが配送先メンバリストに食い込んであるかを判定する
		/// </summary>
		/// <returns></returns>
		public bool IsPostableMember(string address)
		{
			lock(this)
			{
				// Everybodypostable accepts any sender before any filter or member lookup.
				if(BasicInfoDB.YesNoProperty("everybodypostable")) return true;

				string spec = RFC2822.MailAddressOnly(address);

				// 配送を受け付けるアドレスフィルタを評価
				try
				{
					// The postable filter is checked in suffix mode, and any match accepts the
					// sender even if they are not a member.
					if(testMailAddressFilter(spec, "postablefilter", true)) return true;
				}
				catch(ArgumentException e)
				{
					throw new LTArgumentException("配送を受け付ける電子メールアドレスのフィルタに記述された正規表現に誤りがあります。"+e.Message);
				}

				// With enablepostablelist on, the sender must be a member and also have the
				// POSTABLE flag set; otherwise membership alone is enough.
				if(BasicInfoDB.YesNoProperty("enablepostablelist"))
				{
					// 配送を受け付けるアドレスリストを評価
					if(!MemberDB.IsMember(spec)) return false;
					MemberInfo info = MemberDB.GetMemberInfo(spec);
					return info.POSTABLE;
				}
				else
				{
					// 配送を受け付けるメンバリストを評価
					return MemberDB.IsMember(spec);
				}
			}
		}

		/// <summary>
		/// 指定された電子メールアドレスが無視リストに食い込んであるかを判定する
		/// </summary>
		/// <returns></returns>
		public bool IsIgnoreMailAddress(string mailAddress)
		{
			try
			{
				// The ignore list is matched in exact mode, against the address exactly as given
				// and without taking the instance lock, unlike IsPostableMember.
				if(testMailAddressFilter(mailAddress, "ignorelist", false)) return true;
			}
			catch(ArgumentException e)
			{
				throw new LTArgumentException("無視電子メールアドレスリストに記述された正規表現に誤りがあります。"+e.Message);
			}
			return false;
		}

		/// <summary>
		/// logの参照可能性判定
		/// </summary>
		public SecurityResultCode CheckSecurityClassUserLog(string address, string password)
		{
			// The checks run in order: browsing off gives Forbidden before any credentials are
			// read, and with logmemberonly off no password is checked.
			if(!BasicInfoDB.IsLogBrowsingEnabled()) return SecurityResultCode.Forbidden;
			if(!BasicInfoDB.YesNoProperty("logmemberonly")) return SecurityResultCode.OK;
			if(!MemberDB.ValidateMember(address, password)) return SecurityResultCode.Unauthorized;
			return SecurityResultCode.OK;
		}

		/// <summary>
		/// メンバ情報のメンバー限定
		/// </summary>
		public SecurityResultCode CheckSecurityClassUserMemberList(string address, string password)
		{
			// As for logs: getmemberlist off gives Forbidden, and the password is checked only
			// when getmemberonlylist is on.
			if(!BasicInfoDB.YesNoProperty("getmemberlist")) return SecurityResultCode.Forbidden;
			if(!BasicInfoDB.YesNoProperty("getmemberonlylist")) return SecurityResultCode.OK;
			if(!MemberDB.ValidateMember(address, password)) return SecurityResultCode.Unauthorized;
			return SecurityResultCode.OK;
		}

		/// <summary>
		/// WEBから書きこめるか
		/// </summary>
		public SecurityResultCode CheckSecurityClassUserWrite(string address, string password)
		{
			// Disablewebwrite is checked before suspendml, so a list with both flags set returns
			// Forbidden.
			if(BasicInfoDB.YesNoProperty("disablewebwrite")) return SecurityResultCode.Forbidden;
			if(BasicInfoDB.YesNoProperty("suspendml")) return SecurityResultCode.ServiceUnavailable;
			if(BasicInfoDB.YesNoProperty("everybodypostable")) return SecurityResultCode.OK;	// なりすましを防がない
			if(!MemberDB.ValidateMember(address, password)) return SecurityResultCode.Unauthorized;
			return SecurityResultCode.OK;
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="basicInfoFullPath">ML基本情報ファイルのフルパス</param>
		public ML4OneML(string basicInfoFullPath, FileLayoutManagerForPort baseLayout, string schemaDirectory)
		{
			lock(this)
			{
				// BasicInfoDB must come first, because every later object is keyed by its IDName.
				BasicInfoDB = new BasicInfoDataBase(basicInfoFullPath, baseLayout.BaseDirectory, schemaDirectory);
				layout = new FileLayoutManagerForML(baseLayout, BasicInfoDB.IDName);
				MemberDB = new MemberDataBase(BasicInfoDB.IDName, baseLayout.BaseDirectory, schemaDirectory);
				MessageCountDB = new MessageCountDataBase(BasicInfoDB.IDName, layout, schemaDirectory);
				Log = new LogManager(layout, new CheckFlag(BasicInfoDB.CheckFlagDontCreateLogDirectory));
				delayedRequests = new DelayedRequest(baseLayout.BaseDirectory, BasicInfoDB.IDName, delayedRequestExt);
			}
		}

		/// <summary>
		/// constructor 新規使用
		/// </summary>
		public ML4OneML(BasicInfoDataBase initialSetting, FileLayoutManagerForPort baseLayout, string schemaDirectory)
		{
			lock(this)
			{
				BasicInfoDB = initialSetting;
				layout = new FileLayoutManagerForML(baseLayout, BasicInfoDB.IDName);
				// The supplied settings are updated after the layout is built and before the
				// member and counter databases are created.
				BasicInfoDB.Update();
				MemberDB = new MemberDataBase(BasicInfoDB.IDName, baseLayout.BaseDirectory, schemaDirectory);
				MessageCountDB = new MessageCountDataBase(BasicInfoDB.IDName, layout, schemaDirectory);
				Log = new LogManager(layout, new CheckFlag(BasicInfoDB.CheckFlagDontCreateLogDirectory));
				delayedRequests = new DelayedRequest(baseLayout.BaseDirectory, BasicInfoDB.IDName, delayedRequestExt);
			}
		}
	}
}
