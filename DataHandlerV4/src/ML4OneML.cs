/*
 * Keeps the state of each mailing list and the set of lists served on one port. It also keeps the
 * message threads of a list. ML4OneML bundles a list's settings, member, message-count and log
 * databases with its file layout. It appends inbox, outbox and access-log records to files while
 * holding a lock on the instance, and it answers posting, listing and web-access permission
 * questions from the settings. Contents builds one ML4OneML per basic-info file found in the
 * parameter directory. When a list is removed, Contents moves that list's files into a numbered
 * folder under "deleted". MessageThreadIDList and MessageThread work from the thread files kept by
 * FileLayoutManagerForML: the first lists thread IDs taken from file names, and the second reads
 * and writes one thread as XML, replacing the file through a temporary copy.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;
using LTSysDef;
using LTUtil;
using ListTeiPublicExceptions;
using ListTeiPublicDatatypes;

namespace DataHandlerV4
{
	/// <summary>
	/// メーリングリストの核となるクラス
	/// </summary>
	public class ML4OneML
	{
		/// <summary>
		/// アクセスログをファイルに書き込む際に使う文字コードの名前
		/// </summary>
		public const string CharacterEncodeForLogs = "ISO-8859-1";

		/// <summary>
		/// メーリングリストのファイル群の場所を制御するクラス
		/// </summary>
		public FileLayoutManagerForML FileLayout
			{ get { return layout; } }
		/// <summary>
		/// Built in both constructors from the port layout and this list's IDName. Every
		/// file-writing method takes its target file name from it.
		/// </summary>
		FileLayoutManagerForML layout;

		/// <summary>
		/// 各メーリングリストの基本設定を扱うデータベース
		/// </summary>
		public readonly BasicInfoDataBase BasicInfoDB;

		/// <summary>
		/// メーリングリストの購読者名簿。
		/// 常に購読者は全員e-mailの保存されたものと
		/// この名簿の内容が,一致していなければならない。
		/// </summary>
		public readonly MemberDataBase MemberDB;

		/// <summary>
		/// メーリングリストが取り扱ったメールの発行通し番号
		/// </summary>
		public readonly MessageCountDataBase MessageCountDB;

		/// <summary>
		/// アクセス，エラー，システム管理者通知の記録機能を制御するクラス
		/// </summary>
		public readonly LogManager Log;

		public string lastMessage;

		public int lastMessageRepeatedTimes;

		/// <summary>
		/// 遅延処理のリクエストオブジェクト
		/// </summary>
		public LTUtil.DelayedRequest delayedRequests;

		/// <summary>
		/// 一文字数字をゼロ補填して文字列としてフォーマットする
		/// </summary>
		/// <param name="val">一文字の整数値</param>
		/// <param name="digits">全体の文字数</param>
		/// <returns>ゼロ補填文字列</returns>
		public static string fmt(int val, int digits)
		{
			// Pads on the left with zeros taken from an eight-character source. For example,
			// fmt(7, 3) gives "7", then "00" + "7" = "007". A number already at least as long as
			// digits is returned unchanged. The value of digits may exceed the number's length by
			// at most eight, or Substring throws.
			string tmp = Convert.ToString(val);
			if(tmp.Length < digits)
				tmp = "00000000".Substring(0, digits - tmp.Length) + tmp;
			return tmp;
		}

		/// <summary>
		/// メールデータをファイルに追加する。
		/// 終端記号もあわせて登録する
		/// </summary>
		/// <param name="filename">ファイル名</param>
		/// <param name="rawImage">メールの内容のバイト列</param>
		private void appendInboxs(string filename, byte[] rawImage)
		{
			// The lock keeps two threads of this process from interleaving records in one file.
			// FileShare.None also refuses other handles while the append is open.
			lock(this)
			{
				FileStreamWithWait fw =
						new FileStreamWithWait(filename, FileMode.Append,
							FileAccess.Write, FileShare.None);
				try
				{
					fw.BaseStream.Write(rawImage, 0, rawImage.Length);
					// The dot that ends a record must start its own line. If the data does not
					// already end in CR LF, one is added first. Data ending "abc" gets CR LF "."
					// CR LF; data ending in CR LF gets only "." CR LF. Data shorter than two bytes
					// always gets the extra CR LF.
					if(rawImage.Length < 2 || rawImage[rawImage.Length - 2] != 0x0d ||
						rawImage[rawImage.Length - 1] != 0x0a)
					{
						fw.BaseStream.WriteByte(0x0d);
						fw.BaseStream.WriteByte(0x0a);
					}
					fw.BaseStream.WriteByte(0x2e);
					fw.BaseStream.WriteByte(0x0d);
					fw.BaseStream.WriteByte(0x0a);
				}
				finally
				{
					// Closing in finally releases the file even when a write throws, so the next
					// append can open it.
					fw.BaseStream.Close();
				}
			}
		}


		/// <summary>
		/// 受信トレイにメールデータを書き込む
		/// </summary>
		/// <param name="rawImage">メールの内容のバイト列</param>
		public void AppendInbox(byte[] rawImage)
		{
			// Shares the record format with AppendCmdInbox; the two differ only in the file name
			// the layout supplies.
			appendInboxs(layout.GetInboxFileName(), rawImage);
		}

		/// <summary>
		/// メーリングリストマネージャ専用の受信トレイにメールデータを書き込む
		/// </summary>
		/// <param name="rawImage">メールの内容のバイト列</param>
		public void AppendCmdInbox(byte[] rawImage)
		{
			appendInboxs(layout.GetCmdInboxFileName(), rawImage);
		}

		/// <summary>
		/// 送信キューにメールデータを書き込む
		/// </summary>
		/// <param name="mail">送信するメール</param>
		public void AppendEtcOutbox(InetMail mail)
		{
			lock(this)
			{
				FileStreamWithWait fw =
						new FileStreamWithWait(layout.GetEtcOutboxFileName(), FileMode.Append,
							FileAccess.Write, FileShare.None);

				try
				{
					// The text is encoded with the encoding MyEncoding returns for ISO-8859-1. The
					// mail passes through ToTransferSafeInetMail before it is written, and the
					// record ends with a dot line like the inbox records.
					StreamWriter stream = new StreamWriter(fw.BaseStream, MyEncoding.GetEncoding(CharacterEncodeForLogs));

					mail.ToTransferSafeInetMail().Write(stream, true);
					stream.Write(".");
					stream.Write("\r\n");
					// Closing the writer flushes its buffered text into the file stream. Without
					// this step the record could stay in the buffer and be lost. The second close
					// in finally is harmless because Stream.Close may be called again.
					stream.Close();
				}
				finally
				{
					fw.BaseStream.Close();
				}
			}
		}






		/// <summary>
		/// ログファイルにアクセス記録を追加する
		/// </summary>
		/// <param name="line">アクセスログの一行</param>
		public void AppendAccessLog(string line)
		{
			lock(this)
			{
				FileStreamWithWait fw =
						new FileStreamWithWait(layout.GetAccessLogFileName(), FileMode.Append,
							FileAccess.Write, FileShare.None);

				try
				{
					// Encoding.ASCII replaces any non-ASCII character in the line with '?'.
					// WriteLine ends the line with Environment.NewLine.
					StreamWriter stream = new StreamWriter(fw.BaseStream, System.Text.Encoding.ASCII);

					stream.WriteLine(line);
					stream.Close();
				}
				finally
				{
					fw.BaseStream.Close();
				}
			}
		}






		/// <summary>
		/// The extension DelayedRequest is given for this list's delayed-request files, in both
		/// constructors.
		/// </summary>
		private const string delayedRequestExt = ".req";

		/// <summary>
		/// view用の基本URLを取得する。ポート: 80番の場合,ポート番号は省略される。
		/// </summary>
		/// <returns>view用の基本URL</returns>
		public string GetURLBase(OnePortDataBase onePortDB)
		{
			string hostname = BasicInfoDB.GetProperty("virtualhostname");
			if(hostname.Equals(""))
			{
				try
				{
					hostname = onePortDB.DefaultHostName;
				}
				catch(Exception e)
				{
					hostname = "unknown-host";
					Verbose.WriteLine(e);
				}
			}
			string URLprefix;
			if(onePortDB.Port != 80)
				URLprefix = "http://" + hostname + ":" + onePortDB.Port + "/";
			else
				URLprefix = "http://" + hostname + "/";
			return URLprefix;
		}

		/// <summary>
		/// web上で表示する掲示板のURLを生成する。
		/// </summary>
		/// <returns>web上で表示する掲示板のURL</returns>
		public string GetURL(OnePortDataBase onePortDB)
		{
			string URLprefix = GetURLBase(onePortDB);
			// Appends the main page and the list's IDName. For example, IDName "team" yields
			// "<base>1ml_main.html?MLID=team".
			return URLprefix + "1ml_main.html?MLID=" + BasicInfoDB.IDName;
		}

		/// <summary>
		/// プレーン形式のメンバーリストを生成する
		/// </summary>
		/// <returns>プレーン形式のメンバーリスト</returns>
		public string MakePlaneMemberList()
		{
			// Writes one CR LF-terminated line per public member as address,name,url,comment. A
			// member whose GetMemberInfo call inside the try throws IOException is left out and
			// the loop goes on.
			StringBuilder list = new StringBuilder("");
			foreach(string address in MemberDB.GetMemberList())
			{
				if(IsPublicMember(address))
				{
					try
					{
						MemberInfo info = MemberDB.GetMemberInfo(address);

						list.Append(address);
						list.Append(",");
						list.Append(info.NAME);
						list.Append(",");
						list.Append(info.URL);
						list.Append(",");
						list.Append(info.COMMENT);
						list.Append("\r\n");
					}
					catch(IOException)
					{
						// 情報を読み取れないメンバーは出力しない。
					}
				}
			}
			return list.ToString();
		}

		/// <summary>
		/// 指定メンバーが会員リストに公開されるかどうかを取得する
		/// </summary>
		/// <param name="address">メンバーのメールアドレス</param>
		/// <returns>指定メンバーが会員リストに公開されるならtrue</returns>
		public bool IsPublicMember(string address)
		{
			lock(this)
			{
				// When allmemberpublic is set, every address counts as public without any member
				// lookup.
				if(BasicInfoDB.YesNoProperty("allmemberpublic"))
				{
					return true;
				}

				// The address is reduced to its bare form first, so "Name <a@b>" and "a@b" find
				// the same member entry.
				string addressOnly = RFC2822.MailAddressOnly(address);
				MemberInfo entry = MemberDB.GetMemberInfo(addressOnly);

				return entry.PUBLICPROFILE;
			}
		}

		/// <summary>
		/// 指定メールアドレスがブラックリストに載っているかどうかをチェックする
		/// </summary>
		/// <param name="address">メールアドレス</param>
		/// <returns>ブラックリストに載っているならtrue</returns>
		public bool IsBlackListed(string address)
		{
			// The comparison ignores case; each line of the BLACKLIST property holds one
			// address.
			string addressOnly = RFC2822.MailAddressOnly(address).ToUpper();
			lock(this)
			{
				string blackList = BasicInfoDB.GetProperty("BLACKLIST");
				StringReader reader = new StringReader(blackList);

				while(true)
				{
					string line = reader.ReadLine();
					if(line == null)
						break;
					if(addressOnly == line.ToUpper())
					{
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// 指定メールアドレスがフィルタに与えられたパターンにマッチするかどうかを取得する。
		/// 正規表現: (^にマッチしない)
		/// 完全一致: (^にマッチする)
		/// 文字列終端条件: (^にマッチする & matchStringEndにtrue)
		/// </summary>
		/// <param name="address">テストする電子メールアドレス</param>
		/// <param name="fieldName">フィルターの出処にあたるデータベースのフィールド名</param>
		/// <param name="matchStringEnd">
		/// true: 文字列終端マッチもサポートし、無条件でマッチしない場合は正規表現で判定する
		/// false: 無条件でマッチしない場合はマッチしない
		/// </param>
		/// <returns></returns>
		private bool testMailAddressFilter(string address, string fieldName, bool matchStringEnd)
		{
			// Only the address is lowercased; list lines are used as written. A suffix or exact
			// entry therefore matches only if it is written in lower case.
			string addr = address.ToLower();
			StringReader reader = new StringReader(BasicInfoDB.GetProperty(fieldName));
			while(true)
			{
				string line = reader.ReadLine();
				if(line == null)
					break;
				// An empty line names no address; in suffix mode it would match every one.
				if(line.Length == 0)
					continue;

				if(line.StartsWith(">"))
				{
					if(System.Text.RegularExpressions.Regex.IsMatch(addr, line.Substring(1)))
					{
						return true;
					}
				}
				else
				{
					if(matchStringEnd)
					{
						if(addr.EndsWith(line))
						{
							return true;
						}
					}
					else
					{
						string lineAddress = RFC2822.MailAddressOnly(line);
						if(addr == lineAddress)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// 指定メンバーが投稿できるかどうかを取得する
		/// </summary>
		/// <param name="address">メンバーのメールアドレス</param>
		/// <returns>指定メンバーが投稿できるならtrue</returns>
		public bool IsPostableMember(string address)
		{
			lock(this)
			{
				if(BasicInfoDB.YesNoProperty("everybodypostable"))
				{
					return true;
				}

				string addressOnly = RFC2822.MailAddressOnly(address);

				try
				{
					if(testMailAddressFilter(addressOnly, "postablefilter", true))
						return true;
				}
				catch(System.ArgumentException e)
				{
					// The regex error from the filter is turned into the library's
					// LTArgumentException, keeping the original message.
					throw new LTArgumentException("配送を受け付ける電子メールアドレスのフィルタに記述された正規表現に誤りがあります。" + e.Message);
				}

				// With enablepostablelist on, membership alone is not enough: the member's
				// POSTABLE flag decides. A non-member is refused in both branches.
				if(BasicInfoDB.YesNoProperty("enablepostablelist"))
				{
					if(MemberDB.IsMember(addressOnly))
					{
						MemberInfo entry = MemberDB.GetMemberInfo(addressOnly);
						return entry.POSTABLE;
					}
					else
						return false;
				}
				else
				{
					return MemberDB.IsMember(addressOnly);
				}
			}
		}

		/// <summary>
		/// 指定メーリングリストに対して指定されたメールアドレスが、
		/// 無視されるべき電子メールアドレスであるかどうかを取得する
		/// </summary>
		/// <param name="mailAddress">メールアドレス</param>
		/// <returns>
		/// 無視されるべき電子メールアドレスならtrue、
		/// そうでなければfalse
		/// </returns>
		public bool IsIgnoreMailAddress(string mailAddress)
		{
			try
			{
				// Runs exact and regex matching only, never suffix. The address gets no
				// MailAddressOnly step, so an exact entry matches only when the caller passes a
				// bare address.
				if(testMailAddressFilter(mailAddress, "ignorelist", false))
					return true;
			}
			catch(System.ArgumentException e)
			{
				throw new LTArgumentException("無視電子メールアドレスリストに記述された正規表現に誤りがあります。" + e.Message);
			}

			return false;
		}

		/// <summary>
		/// このセッションが指定されたユーザーとしてメーリングリストのログCGIから
		/// API起動できるかどうかを取得する。
		/// </summary>
		/// <param name="address">ユーザー名</param>
		/// <param name="password">パスワード</param>
		/// <returns>APIの起動に成功したかどうかの区別</returns>
		public SecurityResultCode CheckSecurityClassUserLog(string address, string password)
		{
			// ログ参照APIの実行アクセス権がない場合の処理
			if(!BasicInfoDB.IsLogBrowsingEnabled())
				return SecurityResultCode.Forbidden;

			// 会員のみログ参照ならば、ユーザー認証する
			if(BasicInfoDB.YesNoProperty("logmemberonly"))
			{
				// Forbidden is decided before any password check, so a disabled feature never
				// reports Unauthorized.
				if(!MemberDB.ValidateMember(address, password))
					return SecurityResultCode.Unauthorized;
			}

			// ログ参照APIを実行することができる場合の処理
			return SecurityResultCode.OK;
		}

		/// <summary>
		/// このセッションが指定されたユーザーとしてメーリングリストのgetmemberlist.attCGIを
		/// 使ってリストの加入者リストを取得できるかどうかを取得する。
		/// </summary>
		/// <param name="address">ユーザー名</param>
		/// <param name="password">パスワード</param>
		/// <returns>APIの起動に成功したかどうかの区別</returns>
		public SecurityResultCode CheckSecurityClassUserMemberList(string address, string password)
		{
			// メンバーリスト取得権限がない場合の処理
			if(!BasicInfoDB.YesNoProperty("getmemberlist"))
			{
				return SecurityResultCode.Forbidden;
			}

			// 会員のみ情報取得ならば、ユーザー認証する
			if(BasicInfoDB.YesNoProperty("getmemberonlylist"))
			{
				// Members-only listing is enforced only after getmemberlist itself is enabled.
				if(!MemberDB.ValidateMember(address, password))
					return SecurityResultCode.Unauthorized;
			}

			return SecurityResultCode.OK;
		}

		/// <summary>
		/// このセッションが指定されたユーザーとしてメーリングリストの投稿CGIから
		/// リクエストできるかどうかを取得する。
		/// </summary>
		/// <param name="address">ユーザー名</param>
		/// <param name="password">パスワード</param>
		/// <returns>APIの起動に成功したかどうかの区別</returns>
		public SecurityResultCode CheckSecurityClassUserWrite(string address, string password)
		{
			// 投稿がウェブ経由で禁止されている場合の処理
			if(BasicInfoDB.YesNoProperty("disablewebwrite"))
			{
				// disablewebwrite is tested before suspendml, so a list with both set reports
				// Forbidden rather than ServiceUnavailable.
				return SecurityResultCode.Forbidden;
			}
			if(BasicInfoDB.YesNoProperty("suspendml"))
			{
				return SecurityResultCode.ServiceUnavailable;
			}

			// 誰でも投稿可能に設定されている場合の処理
			if(BasicInfoDB.YesNoProperty("everybodypostable"))
			{
				// Neither postablefilter nor the POSTABLE flag is consulted here. When
				// everybodypostable is off, any member who passes ValidateMember gets OK.
				return SecurityResultCode.OK;
			}

			// 誰でも投稿可能に設定されていない場合の処理
			if(!MemberDB.ValidateMember(address, password))
				return SecurityResultCode.Unauthorized;

			return SecurityResultCode.OK;
		}



		/// <summary>
		/// 指定した基本設定ファイルと
		/// 指定したベースディレクトリからこのクラスのインスタンスを初期化する。
		/// </summary>
		public ML4OneML(string basicInfoFullPath, FileLayoutManagerForPort baseLayout, string schemaDirectory)
		{
			lock(this)
			{
				// BasicInfoDB must be built first because its IDName names the layout, the member
				// data, the message counter and the delayed requests. The layout must exist before
				// MessageCountDB and Log, which are given it.
				BasicInfoDB = new BasicInfoDataBase(basicInfoFullPath, baseLayout.BaseDirectory, schemaDirectory);

				// 依存関係があるためにフィールドごとに初期化する
				layout = new FileLayoutManagerForML(baseLayout, BasicInfoDB.IDName);

				// メンバーDBの初期化
				MemberDB = new MemberDataBase(BasicInfoDB.IDName, baseLayout.BaseDirectory, schemaDirectory);

				// メッセージ通し番号の初期化
				MessageCountDB = new MessageCountDataBase(BasicInfoDB.IDName, layout, schemaDirectory);

				// ログの初期化
				Log = new LogManager(layout, new CheckFlag(BasicInfoDB.CheckFlagDontCreateLogDirectory));

				delayedRequests = new DelayedRequest(baseLayout.BaseDirectory, BasicInfoDB.IDName, delayedRequestExt);
			}
		}

		/// <summary>
		/// 与えられた基本設定から
		/// このクラスのインスタンスを初期化する。
		/// </summary>
		public ML4OneML(BasicInfoDataBase initialSetting,
			FileLayoutManagerForPort baseLayout, string schemaDirectory)
		{
			lock(this)
			{
				// The settings object is used as given. Update runs after the layout exists and
				// before the other databases are opened.
				BasicInfoDB = initialSetting;

				// 依存関係があるためにフィールドごとに初期化する
				layout = new FileLayoutManagerForML(baseLayout, BasicInfoDB.IDName);

				// 最初の１回は、与えられた設定をファイルに保存する可能性がある
				BasicInfoDB.Update();

				// メンバーDBの初期化
				MemberDB = new MemberDataBase(BasicInfoDB.IDName, baseLayout.BaseDirectory, schemaDirectory);

				// メッセージ通し番号の初期化
				MessageCountDB = new MessageCountDataBase(BasicInfoDB.IDName, layout, schemaDirectory);

				// ログの初期化
				Log = new LogManager(layout, new CheckFlag(BasicInfoDB.CheckFlagDontCreateLogDirectory));

				delayedRequests = new DelayedRequest(baseLayout.BaseDirectory, BasicInfoDB.IDName, delayedRequestExt);
			}
		}
	}


	/// <summary>
	/// このポートで扱うメーリングリストの一覧を保持するクラスです。
	/// </summary>
	public class Contents : IEnumerable
	{
		public readonly OnePortDataBase OnePortDB;

		/// <summary>
		/// ファイル管理クラス
		/// </summary>
		public readonly FileLayoutManagerForPort FileLayout;

		public readonly string SchemaDirectory;

		/// <summary>
		/// データを格納したArrayListです。
		/// </summary>
		private ArrayList mlList = new ArrayList();

		public Contents(OnePortDataBase onePortDB, string paramDirectory, string schemaDirectory)
		{
			lock(this)
			{
				// Any exception while loading one list's files propagates out of this constructor,
				// and no Contents is built.
				FileLayout = new FileLayoutManagerForPort(paramDirectory);
				SchemaDirectory = schemaDirectory;
				OnePortDB = onePortDB;

				// Only the file-name part of the layout's wildcard is used, searched in
				// paramDirectory itself. Each match becomes one ML4OneML.
				String[] infoFileNames = Directory.GetFiles(paramDirectory, Path.GetFileName(FileLayout.GetAllBasicInfoFileNameWildcard()));

				foreach(String basicInfoFilePath in infoFileNames)
				{
					// 基本設定ファイルごとにメーリングリストを生成
					mlList.Add(new ML4OneML(basicInfoFilePath, FileLayout, schemaDirectory));
				}
			}
		}

		public IEnumerator GetEnumerator()
		{
			// The enumerator runs over a copy, so AddML or RemoveML during a foreach does not
			// break the iteration. The lock keeps them out while it is copied.
			lock(this)
			{
				return ((ArrayList)mlList.Clone()).GetEnumerator();
			}
		}

		/// <summary>
		/// バーチャルホスト名を持つかどうかを取得する
		/// </summary>
		/// <param name="host">ホスト名</param>
		/// <returns>指定ホスト名がバーチャルホスト名の一つであるならばtrue</returns>
		public bool IsVirtualHostName(string host)
		{
			lock(this)
			{
				foreach(ML4OneML mldb in mlList)
				{
					// Compared case-insensitively through ToUpper, against every list on the port.
					if(mldb.BasicInfoDB.GetProperty("VIRTUALHOSTNAME").ToUpper() == host.ToUpper())
						return true;
				}
			}
			return false;
		}

		public bool IsValidHost(ML4OneML mldb, string host)
		{
			// A list with its own virtual host accepts only that host. A list without one accepts
			// any host that no list on the port claims. For example, with list A on "a.example"
			// and list B without a host, B accepts "other" but not "a.example".
			string hostName = mldb.BasicInfoDB.GetProperty("virtualhostname");
			if(hostName.Length == 0)
			{
				return !IsVirtualHostName(host);
			}
			else
			{
				return hostName.ToUpper().Equals(host.ToUpper());
			}
		}

		/// <summary>
		/// メーリングリストを一覧に追加する
		/// </summary>
		/// <param name="mldb">メーリングリストデータベース</param>
		public void AddML(ML4OneML mldb)
		{
			lock(this)
			{
				mlList.Add(mldb);
			}
		}

		private void backupMLFiles(string mlid)
		{
			// Removed lists go under "deleted" in the base directory, which is created on first
			// use.
			string deletedMLDirectory = Path.Combine(FileLayout.BaseDirectory, "deleted");
			if(!Directory.Exists(deletedMLDirectory))
			{
				Directory.CreateDirectory(deletedMLDirectory);
			}

			// まだ使われていないバックアップディレクトリを作成
			int i = 0;
			string dir;
			while(true)
			{
				// Picks the first unused numbered folder. If "team_backup_0" exists,
				// "team_backup_1" is tried, and so on, so earlier backups are never overwritten.
				dir = Path.Combine(deletedMLDirectory, mlid + "_backup_" + i);
				if(!Directory.Exists(dir))
				{
					break;
				}
				i++;
			}
			if(!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}

			// 通常ファイルを移動
			string[] exts = new string[] {".ml4", ".????????"};
			foreach(string ext in exts)
			{
				// For list "team" the patterns are "team.*.ml4" and "team.*.????????" in the base
				// directory. Each match moves into the backup folder under its own file name.
				string wildcard = mlid + ".*" + ext;
				string[] fileFullPaths = Directory.GetFiles(FileLayout.BaseDirectory, wildcard);
				foreach(string oldFileFullPath in fileFullPaths)
				{
					string newFileFullPath = Path.Combine(dir, Path.GetFileName(oldFileFullPath));
					File.Move(oldFileFullPath, newFileFullPath);
				}
			}

			// mlidディレクトリを移動
			{
				// A directory named after the list ID is moved as a whole, if it exists.
				string mlDirFullPath = Path.Combine(FileLayout.BaseDirectory, mlid);
				if(Directory.Exists(mlDirFullPath))
				{
					Directory.Move(mlDirFullPath, Path.Combine(dir, mlid));
				}
			}
		}

		/// <summary>
		/// メーリングリストを一覧から削除し、そのファイルを退避する
		/// </summary>
		/// <param name="mldb">メーリングリストデータベース</param>
		public void RemoveML(ML4OneML mldb)
		{
			lock(this)
			{
				// The list leaves the collection before its files move, under the same lock.
				// Enumerations started afterwards and host lookups no longer see it.
				mlList.Remove(mldb);

				backupMLFiles(mldb.BasicInfoDB.IDName);
			}
		}
	}

	/// <summary>
	/// 重複を認めない、ソート可能なmessageThreadIDのリストを提供する。
	/// </summary>
	public class MessageThreadIDList
	{
		ArrayList table = new ArrayList();

		/// <summary>
		/// スレッドIDをリストに追加する。
		/// </summary>
		/// <param name="messageThreadID">
		/// 追加するスレッドID
		/// </param>
		public void Add(int messageThreadID)
		{
			lock(this)
			{
				// The Contains check plus a sort after each insert keep the list unique and in
				// ascending order. Indexing therefore returns IDs from smallest up.
				if(!table.Contains(messageThreadID))
				{
					table.Add(messageThreadID);
					table.Sort();
				}
			}
		}

		/// <summary>
		/// リストの内容を全て消去する。
		/// </summary>
		public void Clear()
		{
			table.Clear();
		}

		/// <summary>
		/// リストに含まれているスレッドIDの数を返す。
		/// </summary>
		public int Count
		{
			get
			{
				int result;

				lock(this)
				{
					result = table.Count;
				}

				return result;
			}
		}

		/// <summary>
		/// スレッドIDをリストから削除する。
		/// </summary>
		/// <param name="messageThreadID">
		/// 削除するスレッドID
		/// </param>
		public void Remove(int messageThreadID)
		{
			lock(this)
			{
				table.Remove(messageThreadID);
			}
		}

		/// <summary>
		/// ソート済みのリストに対して添え字を使ってスレッドIDを取得する。
		/// </summary>
		public int this[int index]
		{
			get
			{
				int result;
				
				lock(this)
				{
					// An index outside 0..Count-1 makes ArrayList throw
					// ArgumentOutOfRangeException.
					result = (int)table[index];
				}

				return result;
			}
		}

		/// <summary>
		/// The directory part and the file-name part of the same wildcard are split for
		/// Directory.GetFiles. A thread's ID is its file name without extension, parsed as an int.
		/// </summary>
		public MessageThreadIDList(FileLayoutManagerForML layoutML)
		{
			// メッセージスレッドファイルのディレクトリから、
			// ワイルドカードにマッチするファイルを列挙する。
			string[] result = Directory.GetFiles(Path.GetDirectoryName(
				layoutML.GetMessageThreadFileNameWildCard()), Path.GetFileName(
				layoutML.GetMessageThreadFileNameWildCard()));

			foreach(string fileName in result)
			{
				// メッセージスレッドファイル名の書式にマッチするものだけを採用する。
				if(FileLayoutManagerForML.IsMessageThreadFileName(fileName))
					table.Add(int.Parse(Path.GetFileNameWithoutExtension(fileName)));
			}
			// Files come back in no guaranteed order, so one sort at the end sets up the ascending
			// order that Add keeps.
			table.Sort();
		}
	}
	
	/// <summary>
	/// 議題を連続投稿する際の、１つのスレッドの情報を扱うクラス
	/// </summary>
	public class MessageThread
	{
		const string xmlns = "http://www.maker.example/xmlns/listtei/messageThread";
		/// <summary>
		/// These element and attribute names are both written by save and expected by load. The
		/// spelling of cratedDate must stay as it is for stored files to load.
		/// </summary>
		const string KEYWORD_messageThread = "messageThread";
		const string KEYWORD_mt = "mt";
		const string KEYWORD_name = "name";
		const string KEYWORD_cratedDate = "cratedDate";
		const string KEYWORD_item = "item";
		const string KEYWORD_date = "date";
		const string KEYWORD_number = "number";
		/// <summary>
		/// Seconds and the UTC offset are kept, so ParseExact in load reads back what save wrote.
		/// </summary>
		const string dateTimeFormat = "yyyyMMddHHmmsszzz";

		/// <summary>
		/// メッセージスレッドのファイルが格納されているディレクトリのパスを作成する都合上必要。（スレッドIDの決定あるいは読取）
		/// </summary>
		FileLayoutManagerForML layoutML;

		/// <summary>
		/// このメッセージスレッドオブジェクトの表現する、
		/// メッセージスレッドオブジェクトが永続状態だったときのメッセージスレッドID。
		/// これは永続状態になった時点で最初のメッセージ番号でもある。
		/// </summary>
		public readonly int MessageThreadID;

		/// <summary>
		/// スレッド名。（直近のメールの題が反映される。）
		/// </summary>
		string name;

		/// <summary>
		/// Setting Name changes only memory. The file changes on the next Update.
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// messageListに含まれているメッセージ情報数（メッセージ数）
		/// </summary>
		public int Count
		{
			get
			{
				int result;

				lock(this)
				{
					result = messageList.Count;
				}

				return result;
			}
		}

		/// <summary>
		/// 記録されたスレッドの作成日時を返す。
		/// </summary>
		public DateTime CreatedDate
		{
			get { return createdDate; }
		}

		/// <summary>
		/// スレッドの作成日時。
		/// このスレッドが永続化された時点でのメッセージの
		/// 送信日時でもある。
		/// 警告: メッセージスレッドIDとは違う。
		/// </summary>
		DateTime createdDate;



		/// <summary>
		/// 読出専用の記録されたスレッドの直近のメッセージ受領日時を返す。
		/// </summary>
		public DateTime LastDate
		{
			get
			{
				DateTime dt;

				lock(this)
				{
					// Reads the last entry in list order. That is the largest message number only
					// if the list has been sorted since the last Append.
					if(messageList.Count == 0)
						throw new System.InvalidOperationException("MessageThreadクラスに含まれるメッセージ数が0です。");

					dt = ((MessageInfo)messageList[messageList.Count - 1]).Date;
				}

				return dt;
			}
		}

		/// <summary>
		/// 記録されたスレッドの指定添え字のメッセージ番号を返す。
		/// </summary>
		/// <returns>
		/// 指定添え字
		/// </returns>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// 添え字が範囲外の場合。
		/// </exception>
		public int this[int index]
		{
			get
			{
				int result;

				lock(this)
				{
					result = (messageList[index] as MessageInfo).MessageNumber;
				}

				return result;
			}
		}

		/// <summary>
		/// Instances are ordered by message number alone. For example, 5 compared with 9 gives -4,
		/// so Sort puts 5 first.
		/// </summary>
		private class MessageInfo : IComparable
		{
			/// <summary>
			/// 属するメッセージ番号。
			/// </summary>
			public readonly int MessageNumber;

			/// <summary>
			/// メッセージ受領日時
			/// </summary>
			public readonly DateTime Date;

			/// <summary>
			/// このオブジェクトが指定したオブジェクトよりも小さい？ <br />
			/// 0 : 同じ　<br />
			/// 正の数 : このオブジェクトが大きい<br />
			/// 負の数: このオブジェクトが小さい
			/// </summary>
			/// <param name="obj">比較対象のMessageInfo</param>
			/// <returns>比較結果</returns>
			public int CompareTo(object obj)
			{
				return MessageNumber - ((MessageInfo)obj).MessageNumber;
			}

			/// <summary>
			/// メッセージ番号と受領日時を指定してインスタンスの初期化を行う。
			/// </summary>
			/// <param name="messageNumber">メッセージ番号</param>
			/// <param name="date">受領日時</param>
			public MessageInfo(int messageNumber, DateTime date)
			{
				MessageNumber = messageNumber;
				Date = date;
			}
		}

		/// <summary>
		/// 作成中、永続化されたメッセージのリスト
		/// </summary>
		ArrayList messageList = new ArrayList();

		/// <summary>
		/// メッセージをmessageList末尾に追加する。
		/// </summary>
		/// <param name="messageNumber">
		/// 追加するメッセージ番号
		/// </param>
		/// <param name="date">
		/// 追加するメッセージに記録された日付
		/// </param>
		private void append(int messageNumber, DateTime date)
		{
			// ロックは呼び出し側で行う。
			messageList.Add(new MessageInfo(messageNumber, date));
		}

		/// <summary>
		/// 最初のメッセージ番号よりも、追加メッセージ番号が大きい場合はtrueを返す。
		/// </summary>
		/// <param name="messageNumber">追加するメッセージ番号</param>
		public bool AvailableAppend(int messageNumber)
		{
			// Strictly greater: thread 100 accepts 101 but rejects 100 and 99. Duplicates above
			// the ID are not checked.
			return MessageThreadID < messageNumber;
		}
		
		/// <summary>
		/// 指定したメッセージ情報をmessageListに追加する。
		/// 警告: ロックはクライアントAPIで行わず内部でする。
		/// </summary>
		/// <param name="messageNumber">
		/// 追加するメッセージ情報
		/// </param>
		/// <param name="date">
		/// 追加するメッセージに記録された日付
		/// </param>
		public void Append(int messageNumber, DateTime date)
		{
			lock(this)
			{
				if(!AvailableAppend(messageNumber))
					throw new System.InvalidOperationException(
						"メッセージスレッドに、最初のメッセージ番号"
						+ "以下のメッセージ番号を持つメッセージを"
						+ "追加することはできません。");

				// Adds at the end without sorting. AppendAndSort re-sorts afterwards, and its
				// nested lock is safe because Monitor locks are re-entrant.
				append(messageNumber, date);
			}
		}

		/// <summary>
		/// 指定した日時を持つメッセージ番号をmessageList末尾に追加し、
		/// その後ソートする。
		/// </summary>
		/// <param name="messageNumber">
		/// 追加するメッセージ番号
		/// </param>
		/// <param name="date">
		/// 追加するメッセージに記録された日付
		/// </param>
		public void AppendAndSort(int messageNumber, DateTime date)
		{
			lock(this)
			{
				Append(messageNumber, date);
				messageList.Sort();
			}
		}

		/// <summary>
		/// このMessageThreadクラスに含まれる、指定したメッセージ番号に
		/// 対応する添え字のメッセージ情報を削除する。
		/// </summary>
		/// <param name="messageNumber">このクラスに含まれるメッセージ情報のメッセージ番号</param>
		public void RemoveByMessageNumber(int messageNumber)
		{
			lock(this)
			{
				// The break is required. Removing from an ArrayList inside foreach makes the next
				// MoveNext throw InvalidOperationException. Only the first matching entry goes,
				// and an unknown number changes nothing.
				foreach(MessageInfo msginfo in messageList)
				{
					if(msginfo.MessageNumber == messageNumber)
					{
						messageList.Remove(msginfo);
						break;
					}
				}
			}
		}

		/// <summary>
		/// このMessageThreadクラスに含まれる指定した添え字の
		/// メッセージ番号を削除する。
		/// </summary>
		/// <param name="index">添え字</param>
		public void Remove(int index)
		{
			lock(this)
			{
				// The index must lie within 0..Count-1, or ArrayList throws. Removing index 0 does
				// not change MessageThreadID.
				messageList.RemoveAt(index);
			}
		}
		
		/// <summary>
		/// 対象のメッセージスレッドに含まれるメッセージ番号を自分の持っている
		/// messageListに追加して対象のmessageListは空にし、対象のメッセージスレッドを空にする。
		/// </summary>
		/// <param name="target">対象とするメッセージスレッド</param>
		public void Merge(MessageThread target)
		{
			// Both threads stay locked while entries move, so neither is seen half-merged. Neither
			// file is rewritten here; Update must be called on each thread for the merge to last.
			lock(this)
			{
				lock(target)
				{
					// 内容をコピー
					messageList.AddRange(target.messageList);
					messageList.Sort();

					// 対象から内容を消し去る
					target.messageList.Clear();
				}
			}
		}

		public MessageThread CreateMessageThreadWithoutFirstMessage()
		{
			// Needs at least two messages. The new thread gets its own file named after the second
			// message; this thread and its file are unchanged.
			if(messageList.Count <= 1)
				throw new System.InvalidOperationException("メッセージ数が1以下のメッセージスレッドから最初のメッセージを取り除いたメッセージスレッドを生成することはできません。");
			
			return new MessageThread(this);
		}
		
		/// <summary>
		/// 引数の添え字のメッセージ情報が持つメッセージ番号が最初のメッセージ番号かどうか。
		/// </summary>
		/// <param name="messageNumber">メッセージ番号</param>
		/// <returns>最初のメッセージかどうか</returns>
		public bool IsFirstMessageNumber(int messageNumber)
		{
			if(messageList.Count == 0)
				return false;

			// Compares with index 0, which is the smallest number only while the list is sorted.
			return ((MessageInfo)messageList[0]).MessageNumber
				== messageNumber;
		}

		public static bool IsMessageThreadID(int messageThreadID, FileLayoutManagerForML layoutML)
		{
			// layoutMLが参照するディレクトリの内容にアクセスするので
			// ロックは必要ない。

			return File.Exists(layoutML.GetMessageThreadFileName(messageThreadID));
		}

		/// <summary>
		/// メッセージスレッドをファイルに記録します。
		/// </summary>
		private void save(string filename)
		{
			// メッセージスレッド記録ファイルを作る。
			XmlTextWriter writer = new XmlTextWriter(filename,
				Encoding.UTF8);

			try
			{
				// メッセージスレッド記録ファイルにルートエレメントを記録する。
				//		はじめに、メッセージスレッド記録ファイルにXMLのヘッダ部を
				//	記録する。
				writer.WriteStartDocument();
				// Writes CR LF between elements for readability. The reads in load skip this
				// whitespace.
				writer.WriteWhitespace("\r\n");

				//		つぎに、メッセージスレッド記録ファイルにルートエレメント
				//	の開始タグを記録する。
				writer.WriteStartElement(KEYWORD_mt,
					KEYWORD_messageThread, xmlns);
				writer.WriteWhitespace("\r\n");

				// メッセージスレッド記録ファイルにスレッド名を記録する。
				writer.WriteElementString(KEYWORD_name, xmlns, name);
				writer.WriteWhitespace("\r\n");

				// メッセージスレッド記録ファイルにスレッドの作成日時を記録する。
				writer.WriteElementString(KEYWORD_cratedDate, xmlns,
					createdDate.ToString(dateTimeFormat));
				writer.WriteWhitespace("\r\n");

				// メッセージスレッド記録ファイルにルートエレメントの
				//	子エレメントを記録する。
				for(int i = 0; i < messageList.Count; i++)
				{
					// この子エレメントに記録するスレッドのメッセージの
					//	メッセージ番号が記録されたmessageList内のメンバを取り出す。
					MessageInfo msginfo = (MessageInfo)messageList[i];

					// メッセージスレッド記録ファイルに、この子エレメントの
					//	メッセージ番号が記録されたmessageList内のメンバが持つ
					//	メッセージ番号を記録する。
					writer.WriteStartElement(KEYWORD_item, xmlns);
					// Each item is written as an empty element carrying its date and number as
					// attributes, in list order.
					writer.WriteAttributeString(KEYWORD_date,
						msginfo.Date.ToString(dateTimeFormat));
					writer.WriteAttributeString(KEYWORD_number,
						msginfo.MessageNumber.ToString());
					writer.WriteEndElement();
					writer.WriteWhitespace("\r\n");
				}

				// メッセージスレッド記録ファイルにルートエレメントの終了タグを記録する。
				writer.WriteEndElement();

				writer.WriteEndDocument();
			}
			finally
			{
				// メッセージスレッド記録ファイル生成を終了する。
				writer.Close();
			}
		}

		/// <summary>
		/// メッセージスレッド記録ファイルを読み込んで、レコード番目のメッセージ番号を
		/// メッセージスレッドに追加する。
		/// </summary>
		/// <param name="filename">読み込むメッセージスレッド記録ファイルのパス</param>
		private void load(string filename)
		{
			// Cleared first, so loading replaces the list instead of adding to it.
			messageList.Clear();

			// メッセージスレッド記録ファイルを開く。
			XmlTextReader reader = new XmlTextReader(filename);
			// With no resolver, the reader fetches no external DTD or entity while parsing.
			reader.XmlResolver = null;

			try
			{
				// ルートエレメントまで読み進める。
				reader.MoveToContent();

				// ルートエレメント、スレッド名、作成日時を読み込む。
				reader.ReadStartElement(KEYWORD_messageThread, xmlns);
				// The name and cratedDate elements must come in the order save writes them. A
				// missing or misplaced one makes ReadElementString throw XmlException.
				name = reader.ReadElementString(KEYWORD_name, xmlns);
				createdDate = DateTime.ParseExact(
					reader.ReadElementString(KEYWORD_cratedDate, xmlns),
					dateTimeFormat, null);

				// <item>要素がある間、メッセージ情報を読み込む。
				while(true)
				{
					reader.MoveToContent();
					// Stops at the first element that is not an item, then expects the root's end
					// tag.
					if(!reader.IsStartElement(KEYWORD_item, xmlns))
						break;

					// A missing number or date attribute returns null, and int.Parse or ParseExact
					// then throws.
					int readMessageNumber = int.Parse(
						reader.GetAttribute(KEYWORD_number));
					DateTime readDate = DateTime.ParseExact(
						reader.GetAttribute(KEYWORD_date), dateTimeFormat, null);

					append(readMessageNumber, readDate);

					// Moves past the empty item element so the next MoveToContent lands on the
					// following sibling.
					reader.Read();
				}

				// ルートエレメントの終了タグを読み込む。
				reader.ReadEndElement();
			}
			finally
			{
				// メッセージスレッド記録ファイルを閉じる。
				reader.Close();
			}
		}

		/// <summary>
		/// メッセージスレッド記録ファイルをupdateされたメッセージスレッドの
		/// 情報を反映した内容に更新する。
		/// </summary>
		public void Update()
		{
			lock(this)
			{
				// The temporary and backup names are the thread file name with its extension
				// replaced by ".$$$" and ".bak".
				string tempFile = System.IO.Path.ChangeExtension(
					layoutML.GetMessageThreadFileName(MessageThreadID), ".$$$");
				string backupFile = System.IO.Path.ChangeExtension(
					layoutML.GetMessageThreadFileName(MessageThreadID), ".bak");

				// まず最初に、新しい内容を一時ファイルに保存する。
				save(tempFile);

				// 次に、古いバックアップファイルを削除し、
				// 現在のファイルを古いバックアップファイルと置き換える。
				File.Delete(backupFile);
				// Deleting an absent file does not throw in File.Delete, and the first Update has
				// no current file to back up. If the final move fails, the previous contents
				// remain in the ".bak" file.
				if(File.Exists(layoutML.GetMessageThreadFileName(MessageThreadID)))
				{
					File.Move(layoutML.GetMessageThreadFileName(MessageThreadID), backupFile);
				}

				// 最後に、一時ファイルを本来のファイル名にリネームする。
				File.Move(tempFile, layoutML.GetMessageThreadFileName(MessageThreadID));
			}
		}

		public static DateTime GetDateFromHeader(MailHeaders headers)
		{
			// The Date header is parsed by the RFC2822 helper. The new-thread constructor catches
			// FormatException from this call.
			return RFC2822.getDateFromMailDate(headers["Date"]);
		}

		public static int GetMessageNumberFromHeader(MailHeaders headers)
		{
			// A missing or non-numeric X-Mail-Count makes int.Parse throw. The constructor does
			// not catch this.
			return int.Parse(headers["X-Mail-Count"]);
		}

		private static string getSubjectFromHeader(MailHeaders headers)
		{
			return MIME.DecodeMimeHeader(headers["Subject"]);
		}
		
		private static string getLTSubjectFromHeader(MailHeaders headers)
		{
			return MIME.DecodeMimeHeader(headers["x-lt-subject"]);
		}

		public static string GetSubjectWithoutTokenFromHeader(MailHeaders headers)
		{
			// A non-empty x-lt-subject header wins. Otherwise the decoded Subject is used with
			// tokens removed by SubjectHandler.
			string ltSubject = getLTSubjectFromHeader(headers);
			if(ltSubject.Length > 0)
				return ltSubject;

			return SubjectHandler.RemoveAnyToken(getSubjectFromHeader(headers));
		}
		
		/// <summary>
		/// 指定したMessageThreadオブジェクトから最初のメッセージを除いた
		/// MessageThreadオブジェクトを新規インスタンス生成する。
		/// スレッド名は元と同じにし、スレッドの作成日時とスレッドIDは、
		/// 元のmessageList内の添え字が1のメッセージ情報のものを用いる。
		/// 元のメッセージ数は2以上でなければならない。
		/// 生成したインスタンスは永続化される。
		/// </summary>
		private MessageThread(MessageThread templateMT)
		{
			// For example, a thread holding messages 100, 103 and 107 yields thread 103 holding
			// 103 and 107, created at 103's date. The MessageInfo objects are shared, which is
			// harmless since their fields are read-only.
			MessageThreadID = ((MessageInfo)templateMT.messageList[1]).
				MessageNumber;
			layoutML = templateMT.layoutML;
			name = templateMT.name;
			createdDate = ((MessageInfo)templateMT.messageList[1]).
				Date;
			for(int i = 1; i < templateMT.messageList.Count; i++)
			{
				messageList.Add(templateMT.messageList[i]);
			}

			Update();
		}
		
		/// <summary>
		/// メッセージヘッダ、MessageThreadIDとlayoutMLを引数として、
		/// 新規インスタンスを生成する。
		/// </summary>
		/// <param name="messageThreadID">
		/// MessageThreadID
		/// </param>
		/// <param name="headers">
		/// メッセージヘッダ
		/// </param>
		/// <param name="layoutML">
		/// メーリングリストの記録を制御するオブジェクト
		/// </param>
		public MessageThread(int messageThreadID, MailHeaders headers,
			FileLayoutManagerForML layoutML)
		{
			// messageThreadID is stored as given; nothing here checks it against the X-Mail-Count
			// number.
			MessageThreadID = messageThreadID;
			this.layoutML = layoutML;
			name = GetSubjectWithoutTokenFromHeader(headers);
			int messageNumber = GetMessageNumberFromHeader(headers);
			try
			{
				createdDate = GetDateFromHeader(headers);
			}
			catch(System.FormatException)
			{
				// A Date header that fails to parse leaves DateTime.MinValue as both the creation
				// date and the first message's date.
				createdDate = DateTime.MinValue;
			}
			messageList.Add(new MessageInfo(messageNumber, createdDate));

			// ファイル生成（生成したインスタンスを永続化する）。
			// ロックはUpdateからする。
			Update();
		}
		
		/// <summary>
		/// messageThreadIDを指定して、既に記録されている永続化された
		/// 状態のMessageThreadのインスタンスを生成する。
		/// </summary>
		/// <param name="messageThreadID">MessageThreadID</param>
		/// <param name="layoutML">
		/// メーリングリストの記録を制御するオブジェクト
		/// </param>
		public MessageThread(int messageThreadID,
			FileLayoutManagerForML layoutML)
		{
			MessageThreadID = messageThreadID;
			// layoutML must be set before load runs. If the thread file is absent or malformed,
			// the reader's exception propagates out of this constructor.
			this.layoutML = layoutML;
			load(layoutML.GetMessageThreadFileName(messageThreadID));
		}
	}
}
