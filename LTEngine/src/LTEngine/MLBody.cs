using Blouse;
using DataHandlerV4;
using LTSysDef;
using LTUtil;
using ListTeiAPI;
using NestedHtmlWriter;
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ListTeiPublicExceptions;
using ListTeiPublicDatatypes;

namespace LTEngine
{
    /// <summary>
    /// Holds one port's engine state: the Contents collection of lists, the cached registration
    /// flag, the HTTP server and the delivery thread. The full constructor registers the instance
    /// in ml3bodyTable under its port as its last step, and stopServer removes that entry.
    /// </summary>
    public class MLBody
    {
        /// <summary>
        /// Set only when the constructor runs in non-testing mode, so it stays null for test
        /// instances; stopServer interrupts it and waits for it to end.
        /// </summary>
        private Thread deliveryThread = null;
        /// <summary>
        /// Static and shared by every instance in the process, keyed by port number;
        /// GetByPortNumber reads it, and a second instance on the same port makes Hashtable.Add
        /// throw.
        /// </summary>
        static Hashtable ml3bodyTable = new Hashtable();

        /// <summary>
        /// Extensions of the per-list inbound queue: normalPopInfo selects .inQ and commandPopInfo
        /// selects .inC, so mail fetched from the two mailboxes never lands in the same queue file
        /// set.
        /// </summary>
        private const string normalMailPopQueueExt = ".inQ";
        private const string commandMailPopQueueExt = ".inC";
        /// <summary>
        /// Shared by both inbound paths of a list: waitQ holds mail ready for delivery, and pendQ
        /// holds mail awaiting the administrator's before-check decision or mail that SMTP refused
        /// fatally.
        /// </summary>
        public const string waitQExt = ".waitQ";
        public const string pendQExt = ".pendQ";
        private const string crlf = "\r\n";
        /// <summary>
        /// processAMailSub answers any mail whose decoded subject contains this token but carries
        /// no usable notify code with the invalid-code message; the subject of addMemberRegister's
        /// confirmation begins with the same text.
        /// </summary>
        internal const string specialConfirmationSubjectToken = "[List-Tei*Request]";
        /// <summary>
        /// Closing line of member notices, saying a reply reaches the list administrator; it
        /// matches those notices being sent with the administrator address as sender.
        /// </summary>
        private const string notifySupplyMessage = "　この電子メールに返信するとリスト板管理者宛となります。";
        /// <summary>
        /// Served by the HTTP server while reCreateLogs rebuilds every list's message logs.
        /// </summary>
        private const string maintainMessage = "大変ご迷惑をおかけして、申し訳ありません。" + crlf +
            "現在、メンテナンス処理を行っています。" + crlf +
            "簡易httpd機能によるサービス、電子メールによるサービスのいずれも現在停止中です。" + crlf +
            "メンテナンス処理が終了するまで、しばらくお待ち下さい。" + crlf;

        /// <summary>
        /// Prefix of the server-manager report when log rebuilding throws; the exception text is
        /// appended after it.
        /// </summary>
        private const string maintainErrorMessage = "サーバ上の全リスト板の過去メッセージ再作成の処理中に、意図しない例外が発生しました。処理は正常に完了しませんでした。"
            + crlf + crlf;

        /// <summary>
        /// Appended by createMailWithHeaderAndFooter to every delivered post while the port has no
        /// valid registration number.
        /// </summary>
        private const string trialNoticeMessage = "-----------------------------------------------------------------------" + crlf +
            "このメールは「りすと亭」体験版により配送されています。" + crlf +
            "このメッセージは、レジスト番号を登録すると付加されなくなります。" + crlf +
            "レジスト番号の発行についてはhttp://www.vendor.example/listtei/を参照願います。" + crlf;

        /// <summary>
        /// Free-space floor for the base drive: below it IsFatalLowDiskSpace turns true, delivery
        /// stops for the cycle and access-log writes are skipped.
        /// </summary>
        private const ulong fatalLowDiskSpaceBytes = MagicNumbers.DiskLowLimit;

        /// <summary>
        /// Credentials for one POP mailbox of a list plus where its mail goes: each subclass picks
        /// the property keys, the inbound queue extension and the inbox log. The values are read
        /// once, at construction, and delivery builds a fresh instance per cycle, so changed
        /// settings take effect on the next poll.
        /// </summary>
        private abstract class popInfo
        {
            /// <summary>
            /// The list whose settings supply the credentials and whose inbox log receives each
            /// fetched message.
            /// </summary>
            protected ML4OneML mldb;
            public readonly string PopServer;
            public readonly string PopAccount;
            public readonly string PopPassword;

            /// <summary>
            /// Records the raw message in the list's inbox log before it is parsed;
            /// checkMailsForDelivery calls it once for each message within the size limit.
            /// </summary>
            public abstract void AppendInbox(byte[] rawImage);
            /// <summary>
            /// Extension of the inbound queue this mailbox feeds; deliverySub uses it to open that
            /// queue.
            /// </summary>
            public abstract string SpecialExt
            {
                get;
            }

            /// <summary>
            /// Takes property key names rather than values so each subclass can point at its own
            /// settings; any value left empty later makes pollPop skip the server and report the
            /// gap.
            /// </summary>
            public popInfo(ML4OneML mldb, string popservername, string popaccountname, string popaccountpassword)
            {
                this.mldb = mldb;
                PopServer = mldb.BasicInfoDB.GetProperty(popservername);
                PopAccount = mldb.BasicInfoDB.GetProperty(popaccountname);
                PopPassword = mldb.BasicInfoDB.GetProperty(popaccountpassword);
            }
        }

        /// <summary>
        /// Mailbox for the list's posting address, read from popservername, popaccountname and
        /// popaccountpassword, queued under .inQ and logged to the normal inbox.
        /// </summary>
        private class normalPopInfo : popInfo
        {
            public override string SpecialExt
            {
                get
                {
                    return normalMailPopQueueExt;
                }
            }

            public override void AppendInbox(byte[] rawImage)
            {
                mldb.AppendInbox(rawImage);
            }

            public normalPopInfo(ML4OneML mldb)
                : base(mldb, "popservername", "popaccountname", "popaccountpassword")
            {
            }
        }

        /// <summary>
        /// Mailbox for the separate command address; checkMailsForDelivery tests for this type to
        /// tell processAMailSub that the mail arrived at the command address.
        /// </summary>
        private class commandPopInfo : popInfo
        {
            public override string SpecialExt
            {
                get
                {
                    return commandMailPopQueueExt;
                }
            }

            public override void AppendInbox(byte[] rawImage)
            {
                mldb.AppendCmdInbox(rawImage);
            }

            public commandPopInfo(ML4OneML mldb)
                : base(mldb, "cmdpopservername", "cmdpopaccountname", "cmdpopaccountpassword")
            {
            }
        }

        /// <summary>
        /// Paths for this port's parameter directory; BaseDirectory roots the per-list queues and
        /// BaseDrive is the drive checked for free space.
        /// </summary>
        readonly FileLayoutManagerForPort fileLayout;
        /// <summary>
        /// Created only in non-testing mode; reCreateLogs switches it into maintenance mode, and
        /// stopServer stops it when present.
        /// </summary>
        public Httpd httpd;
        /// <summary>
        /// The port's lists and port-wide database; iterating it yields every ML4OneML, and
        /// appendOtherAccessLog locks on it.
        /// </summary>
        public Contents ContentsObj;
        readonly FileLayoutManagerForInstalled fileLayoutForInstalled;
        /// <summary>
        /// Cached result of the registration-number check, refreshed by updateRegistFlag; it
        /// controls the trial notice, the X-MLServer suffix and the arguments of the message-count
        /// peek and reserve calls.
        /// </summary>
        bool registed;
        /// <summary>
        /// Sends server-wide reports and keeps the low-disk state that DeliveryByContents clears
        /// once enough space is available again.
        /// </summary>
        private ServerErrorManager serverErrorManager = new ServerErrorManager();

        public FileLayoutManagerForPort FileLayout
        {
            get
            {
                return fileLayout;
            }
        }

        /// <summary>
        /// True only in a beta build once the clock passes a fixed cutoff; both the constructor and
        /// every delivery cycle stop early when it holds.
        /// </summary>
        private static bool isTimeTrapped()
        {
            if (MagicNumbers.IsBetaVersion)
            {
                return DateTime.Compare(DateTime.Now, new DateTime(2003, 10, 1)) > 0;
            }

            return false;
        }

        /// <summary>
        /// An empty REGIST value counts as unregistered rather than bad, so only a non-blank number
        /// that fails the check returns true; the constructor then reports it and skips the rest of
        /// startup.
        /// </summary>
        private bool isBadRegistNumberRegisted()
        {
            lock (this)
            {
                // Read under the instance lock, the same lock updateRegistFlag takes.
                string registID = ContentsObj.OnePortDB.GetProperty("REGIST");
                if (registID.Trim().Length == 0)
                {
                    return false;
                }

                return !Checker.testRegistNumber(registID, 15);
            }
        }

        /// <summary>
        /// Sets the cached flag from the stored REGIST value under the instance lock: a blank value
        /// gives false, otherwise the checker's verdict.
        /// </summary>
        private void updateRegistFlag()
        {
            lock (this)
            {
                string registID = ContentsObj.OnePortDB.GetProperty("REGIST");
                if (registID.Trim().Length == 0)
                {
                    this.registed = false;
                }
                else
                {
                    this.registed = Checker.testRegistNumber(registID, 15);
                }
            }
        }

        /// <summary>
        /// Persists the new number through the port database and then recomputes the flag, so
        /// IsRegisted reflects it from the next call; the value is stored even when it fails the
        /// check.
        /// </summary>
        public void SetRegistID(string id)
        {
            ContentsObj.OnePortDB.UpdateField(
                "REGIST",
                UISchema.UIDBField.CreateUIDBField(ContentsObj.OnePortDB.Schema, "REGIST", id));
            ContentsObj.OnePortDB.Update();

            updateRegistFlag();
        }

        /// <summary>
        /// Checks a candidate without storing it or touching the cached flag.
        /// </summary>
        public bool IsRightRegistID(string id)
        {
            return Checker.testRegistNumber(id, 15);
        }

        public bool IsRegisted()
        {
            return this.registed;
        }

        /// <summary>
        /// Matches the ID case-sensitively and returns the first list found; when a host is given
        /// and that list is not served on it, the result is null without looking at later lists.
        /// </summary>
        public ML4OneML GetOneML(string mlid, string virtualHostName)
        {
            foreach (ML4OneML mldb in ContentsObj)
            {
                if (mldb.BasicInfoDB.IDName.Equals(mlid))
                {
                    if (virtualHostName != null)
                    {
                        if (!ContentsObj.IsValidHost(mldb, virtualHostName))
                        {
                            return null;
                        }
                    }
                    return mldb;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares lowercased IDs, so a new ID clashes with any existing one that differs only in
        /// case, while GetOneML matches exactly; with no lists at all the result is true.
        /// </summary>
        public bool IsSafeMLIDForAdd(string mlid)
        {
            foreach (ML4OneML mldb in ContentsObj)
            {
                if (mldb.BasicInfoDB.IDName.ToLower() == mlid.ToLower())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null host skips the virtual-host test, so any list with this exact ID is returned.
        /// </summary>
        public ML4OneML GetOneML(string mlid)
        {
            return GetOneML(mlid, null /* 全仮想ホスト */);
        }

        /// <summary>
        /// Resolves a list from HTTP request parameters: MLID selects the list and URL-HOST-NAME
        /// restricts it to that virtual host; a missing MLID gives null.
        /// </summary>
        public ML4OneML GetOneML(Hashtable hash)
        {
            string hostname = Util.SafetyGet(hash, "URL-HOST-NAME");

            object objMLID = hash["MLID"];
            if (objMLID == null)
            {
                return null;
            }
            return GetOneML((string)objMLID, hostname);
        }

        /// <summary>
        /// Sends an error text to the list administrator, throttling identical repeats. Trace:
        /// message A is sent and stored with count 0; each further A raises the count and returns,
        /// and the 100th repeat reaches 100, is sent with a repeat banner and resets to 0, so after
        /// the first report only one in every hundred repeats goes out. A different message
        /// replaces the stored one and is sent at once. Without list or admin address, or when
        /// sending throws, the text goes to FatalErrorManager.
        /// </summary>
        private void errorReport(ML4OneML mldb, string msg)
        {
            // 全く同じメッセージが続けて報告された場合は、100回ごとにまとめて報告する。
            Verbose.WriteLine("Reporting a error: {0}", msg);

            // A null last message becomes empty, so on a fresh list an empty msg counts as a
            // repeat instead of being stored.
            if (mldb.lastMessage == null)
            {
                mldb.lastMessage = "";
            }

            if (msg.Equals(mldb.lastMessage))
            {
                mldb.lastMessageRepeatedTimes++;

                if (mldb.lastMessageRepeatedTimes < 100)
                {
                    return;
                }

                // The banner is added only to the copy sent now; lastMessage keeps the bare text,
                // so the next repeat still matches.
                msg = "Follow message was repeated 100 times" + crlf + crlf + msg;
                mldb.lastMessageRepeatedTimes = 0;
            }
            else
            {
                mldb.lastMessage = msg;
                mldb.lastMessageRepeatedTimes = 0;
            }

            // Without both addresses there is nowhere to mail the report, so it is logged through
            // FatalErrorManager instead.
            if (mldb.BasicInfoDB.GetProperty("mladdress").Equals("") ||
                mldb.BasicInfoDB.GetProperty("mladmin").Equals(""))
            {
                FatalErrorManager.Report(msg);
                return;
            }

            // These names cross sendAMessage's parameter order (recipient, then sender): 'from'
            // holds mladmin and is passed as the recipient, 'to' holds mladdress and is passed as
            // the sender, so the report reaches the administrator from the list address.
            string to = mldb.BasicInfoDB.GetProperty("mladdress");
            string from = mldb.BasicInfoDB.GetProperty("mladmin");
            try
            {

                msg = "　これは、りすと亭サーバよりリスト板管理者宛に自動送信されるエラーレポートです。" + crlf +
                    "　繰り返し同じエラーが報告される場合は、原因を調べ解消する必要があります。" + crlf + crlf
                    + msg;
                // Non-fatal SMTP reports are enabled here; a socket, I/O or communication failure
                // is logged locally together with the message instead of being retried.
                sendAMessage(mldb, from, to, "List-Tei Error Report", msg, true);
            }
            catch (SocketException e)
            {
                FatalErrorManager.Report(e + ": " + msg);
            }
            catch (IOException e)
            {
                FatalErrorManager.Report(e + ": " + msg);
            }
            catch (CommunicateException e)
            {
                FatalErrorManager.Report(e + ": " + msg);
            }
        }

        /// <summary>
        /// Extracts the V1 single command word. Leading spaces, tabs and line breaks are skipped;
        /// the first other character must be '#', otherwise the result is empty. From the '#' it
        /// takes the ASCII letters that follow. Trace: '\r\n  #Join please' yields '#Join'; 'hello
        /// #join' yields ''; an empty or all-whitespace body yields ''.
        /// </summary>
        private string parseACommand(string body)
        {
            int index;

            // On the first non-blank character that is not '#', the body is not a V1 command and
            // the empty result is returned.
            for (index = 0; index < body.Length; index++)
            {
                // ASCII-SPA
                char c = body[index];
                if (
                    c == ' ' ||
                    c == '\t' ||
                    c == '\n' ||
                    c == '\r'
                    )
                {
                    continue;
                }
                else if (c == '#')
                {
                    break;
                }

                return "";
            }

            for (; index < body.Length; index++)
            {
                // ASCII-SPA
                char c = body[index];
                if (c == ' ' ||
                    c == '\t'
                    )
                {
                    continue;
                }
                break;
            }

            // Reached at the end only when the body was empty or all whitespace.
            if (index >= body.Length)
            {
                return "";
            }

            int start = index;

            // Starts after the '#', so the result always begins with it; the scan stops at the
            // first non-letter, so a digit or punctuation mark ends the word.
            for (index = start + 1; index < body.Length; index++)
            {
                char c = body[index];
                if (!('a' <= c && c <= 'z' ||
                    'A' <= c && c <= 'Z'))
                {

                    break;
                }
            }

            return body.Substring(start, index - start);
        }

        /// <summary>
        /// Reads the V2 command: blank lines are skipped, only the first non-blank line is split
        /// with SupportClass.Tokenizer, and its tokens are returned in order. Later lines are
        /// ignored, so text below the command line does not affect it; a body with no non-blank
        /// line yields an empty list, which callers treat as no command.
        /// </summary>
        private ArrayList parseCommands(string body)
        {
            ArrayList commands = new ArrayList();

            try
            {
                StringReader tr = new StringReader(body);
                string line;
                do
                {
                    // ReadLine returns null at the end of the body, which ends the search with the
                    // list still empty.
                    line = tr.ReadLine();

                    if (line == null)
                    {
                        return commands;
                    }
                } while (line.Trim().Length == 0);

                // The first token is the command; later tokens are its arguments, such as a
                // password or an address.
                SupportClass.Tokenizer tokenizedLine =
                    new SupportClass.Tokenizer(line);
                while (tokenizedLine.HasMoreTokens())
                {
                    commands.Add(tokenizedLine.NextToken());
                }
            }
            catch (IOException e)
            {
                Verbose.WriteLine(e);
            }

            return commands;
        }

        /// <summary>
        /// Sets the RFC 2369 List-* headers from list settings unless norfc2369 is on. Help, Post
        /// and Owner are always set; Unsubscribe, Subscribe and Archive only when leaving,
        /// auto-join or log browsing are enabled.
        /// </summary>
        private static void addRFC2369Headers(OnePortDataBase onePortDB, ML4OneML mldb, InetMail mail)
        {
            // Links point at the port's web pages, built from GetURL or GetURLBase with the list
            // ID as the MLID parameter.
            if (!mldb.BasicInfoDB.YesNoProperty("norfc2369"))
            {
                // For RFC 2369: The mailing list help command.
                mail.Headers.Replace(
                    "List-Help",
                    "<" + mldb.GetURL(onePortDB) + ">");

                // For RFC 2369: The command to leave the mailing list.
                if (mldb.BasicInfoDB.YesNoProperty("leaveenabled"))
                {
                    mail.Headers.Replace(
                        "List-Unsubscribe",
                        "<" + mldb.GetURLBase(onePortDB) + "1ml_leaveconf.html?MLID=" + mldb.BasicInfoDB.IDName + ">");
                }

                // For RFC 2369: The command to join the mailing list.
                if (mldb.BasicInfoDB.YesNoProperty("enableautojoin"))
                {
                    mail.Headers.Replace(
                        "List-Subscribe",
                        "<" + mldb.GetURLBase(onePortDB) + "1ml_join.html?MLID=" + mldb.BasicInfoDB.IDName + ">");
                }

                // For RFC 2369: The address to post new messages.
                mail.Headers.Replace(
                    "List-Post",
                    "<mailto:" + mldb.BasicInfoDB.GetProperty("mladdress") + ">");

                // For RFC 2369: The address of the list owner.
                mail.Headers.Replace(
                    "List-Owner",
                    "<mailto:" + mldb.BasicInfoDB.GetProperty("mladmin") + ">");

                // For RFC 2369: The command to browse logs.
                if (mldb.BasicInfoDB.IsLogBrowsingEnabled())
                {
                    mail.Headers.Replace(
                        "List-Archive",
                        "<" + mldb.GetURLBase(onePortDB) + "1ml_logmain.html?MLID=" + mldb.BasicInfoDB.IDName + ">");
                }
            }
        }

        /// <summary>
        /// Sends one plain-text notice, optionally with a binary attachment, to a single recipient
        /// and waits for the result. The mail is logged to the list's etc outbox before the
        /// attachment is added, so that log never holds attachments. Fatal SMTP errors throw
        /// FatalMultiSmtpSendException; a non-fatal one can trigger a single follow-up report to
        /// the administrator. Returns null when no recipient was reported unknown, or text listing
        /// the unknown addresses for the caller to route.
        /// </summary>
        public static string sendAMessageInStatic(
            OnePortDataBase onePortDB,
            ML4OneML mldb,
            string sendTo,
            string sendFrom,
            string subject,
            string body,
            bool enableNonFatalErrorReport,
            bool logHeaderOnly,
            bool noReplyTo,
            string filename,
            byte[] attachFile)
        {

            // Each notice is a fresh mail; no header of the received mail is copied into it.
            InetMail mail = new InetMail();
            mail.Headers.Add("From", sendFrom);
            mail.Headers.Add("To", sendTo);
            mail.Headers.Add("Subject", subject);
            mail.Headers.Add("MIME-Version", "1.0");
            mail.Headers.Add("Content-Type", "text/plain; charset=iso-2022-jp");
            // Join confirmations pass noReplyTo, so a reply goes to the From address, the list
            // address, where processAMailSub looks for the notify code.
            if (noReplyTo)
            {
                mail.Headers.Remove("Reply-To");
            }
            else
            {
                mail.Headers.Add("Reply-To", mldb.BasicInfoDB.GetProperty("mladmin"));
            }
            mail.Headers.Add("Return-Path", mldb.BasicInfoDB.GetProperty("mladmin"));

            // addRFC2369Headers needs the port database to build URLs, so the List-* headers are
            // added only when one is supplied.
            if (onePortDB != null)
            {
                addRFC2369Headers(onePortDB, mldb, mail);
            }

            mail.Headers.Add(
                "Date",
                RFC2822.createMailDateFromDate(DateTime.Now));

            // パスワード情報を含む本文はログに記録しない。
            if (logHeaderOnly)
            {
                mail.Body = "(パスワード情報が記述されているため、メール本文は削除されました。)";
                mldb.AppendEtcOutbox(mail);
                mail.Body = body;
            }
            else
            {
                mail.Body = body;
                mldb.AppendEtcOutbox(mail);
            }

            // Added after logging, so the attachment is sent but never written to the etc outbox;
            // with a non-empty filename the part gets a Content-Disposition naming the file.
            if (attachFile != null)
            {
                InetMailPartBinary binary = new InetMailPartBinary();
                binary.Headers["Content-Type"] = "application/octet-stream";
                if (filename != null && filename.Length > 0)
                {
                    binary.Headers["Content-Disposition"] = "attachment;filename=\"" + filename + "\"";
                }
                binary.Body = attachFile;
                mail.Multi.Parts.Add(binary);
            }

            // A new MultiSmtp per call, using the list's SMTP server list and the port's
            // mail-server timeout.
            MultiSmtp multiSmtp = new MultiSmtp(mldb.BasicInfoDB.GetSMTPServerList(), onePortDB.MailServerTimeout());
            multiSmtp.setVerbose(Verbose.Enable);
            // A single envelope recipient.
            ArrayList recipients = new ArrayList();
            recipients.Add(sendTo);
            multiSmtp.sendMail(
                mail.ToTransferSafeInetMail(),
                sendFrom,
                recipients);

            // Polls once a second until MultiSmtp reports completion; an interrupt during the
            // sleep is only logged and the loop keeps waiting.
            while (true)
            {
                if (multiSmtp.isAllDone())
                {
                    break;
                }
                try
                {
                    Thread.Sleep(new TimeSpan(TimeSpan.TicksPerMillisecond * 1000));
                }
                catch (ThreadInterruptedException e)
                {
                    Verbose.WriteLine(e);
                }
            }

            // Fatal errors are thrown to the caller; the non-fatal branch concerns recipients
            // rather than the spool server.
            if (multiSmtp.hasError())
            {
                if (multiSmtp.isFatalError())
                {
                    throw new FatalMultiSmtpSendException(multiSmtp.getErrMsg());
                }
                else
                {
                    // 送信できなかったのは送信先であり、スプール先は正常に動いていることが証明されている。
                    if (enableNonFatalErrorReport)
                    {
                        // The nested call has reporting disabled, so its own failure cannot
                        // trigger another report, and its no-such-users result is discarded.
                        sendAMessageInStatic(
                            onePortDB,
                            mldb,
                            mldb.BasicInfoDB.GetProperty("mladmin"),
                            mldb.BasicInfoDB.GetProperty("mladdress"),
                            "NON FATAL ERROR REPORT",
                            multiSmtp.getErrMsg(),
                            false,
                            false,
                            false);
                    }
                }
            }

            // Trace: two unknown recipients give 'Sending A Mail Error: NoSuchUsers:' followed by
            // each address on its own CRLF-terminated line; none gives null.
            ArrayList noSuchUsers = multiSmtp.getNoSuchUsers();
            if (noSuchUsers.Count != 0)
            {
                string errorBody = "Sending A Mail Error: NoSuchUsers: " + crlf;
                foreach (string noName in noSuchUsers)
                {
                    errorBody += noName + crlf;
                }
                return errorBody;
            }
            return null;
        }

        /// <summary>
        /// Overload without attachment: an empty filename and null data.
        /// </summary>
        public static string sendAMessageInStatic(
            OnePortDataBase onePortDB,
            ML4OneML mldb,
            string sendTo,
            string sendFrom,
            string subject,
            string body,
            bool enableNonFatalErrorReport,
            bool logHeaderOnly,
            bool noReplyTo)
        {
            return sendAMessageInStatic(
                    onePortDB,
                    mldb,
                    sendTo,
                    sendFrom,
                    subject,
                    body,
                    enableNonFatalErrorReport,
                    logHeaderOnly,
                    noReplyTo,
                    String.Empty,
                    null);
        }

        /// <summary>
        /// Instance wrapper that sends with the port database, always setting Reply-To, then routes
        /// any no-such-user report. When the rejected recipient was the administrator the report is
        /// logged; otherwise it is mailed to the administrator, and a rejection of that mail ends
        /// at the log, so the chain stops after one extra mail.
        /// </summary>
        public void sendAMessage(ML4OneML mldb, string sendTo, string sendFrom, string subject, string body, bool enableNonFatalErrorReport, string filename, byte[] attachFile, bool logHeaderOnly)
        {
            string noSuchUserReport;
            noSuchUserReport = MLBody.sendAMessageInStatic(
                this.ContentsObj.OnePortDB,
                mldb,
                sendTo,
                sendFrom,
                subject,
                body,
                enableNonFatalErrorReport,
                logHeaderOnly,
                false,
                filename,
                attachFile);

            // 管理者が送信先になっている場合は
            // 無限ループ防止のためNoSuchUsersの報告をメールでは行わない。
            if (noSuchUserReport != null)
            {
                // Compared case-insensitively by uppercasing both sides.
                if (sendTo.ToUpper().Equals(mldb.BasicInfoDB.GetProperty("mladmin").ToUpper()))
                {
                    FatalErrorManager.Report(noSuchUserReport);
                    return;
                }
                sendAMessage(mldb, mldb.BasicInfoDB.GetProperty("mladmin")
                           , mldb.BasicInfoDB.GetProperty("mladdress")
                           , "NO SUCH USERS REPORT", noSuchUserReport, true);
            }
        }

        /// <summary>
        /// Overload with no attachment and the body logged in full.
        /// </summary>
        public void sendAMessage(ML4OneML mldb, string sendTo, string sendFrom, string subject, string body, bool enableNonFatalErrorReport)
        {
            this.sendAMessage(mldb, sendTo, sendFrom, subject, body, enableNonFatalErrorReport, String.Empty, null, false);
        }

        /// <summary>
        /// Starts a mail-confirmed join: the profile is stored as a pending request in
        /// delayedRequests, and a confirmation carrying the notify code for that request is mailed
        /// to the bare address. The member is added only later, when processRegisteredID handles a
        /// reply containing the code. Returns the no-such-users text or null; the command-mail join
        /// paths discard it.
        /// </summary>
        public static string addMemberRegister(
            OnePortDataBase onePortDB,
            ML4OneML mldb,
            string address,
            string password,
            string realUserNames,
            string webPageURL,
            bool publicProfileFlags,
            string distributionWays,
            bool postableMemberFlags,
            string userComments)
        {
            // The display name is dropped, so the pending request, the ID line and the recipient
            // all use the bare address that processRegisteredID later compares with the reply
            // address.
            string from = RFC2822.MailAddressOnly(address);

            int id;
            id = mldb.delayedRequests.RegisterJoinNotify(from,
                            password,
                            realUserNames,
                            webPageURL,
                            publicProfileFlags,
                            distributionWays,
                            postableMemberFlags,
                            userComments);

            // Per-list guide text, appended after the code.
            string guideMessage =
                mldb.BasicInfoDB.GetProperty("GUIDEMESSAGEOFJOINNOTIFY");

            StringBuilder sb = new StringBuilder();
            sb.Append("リスト板参加確認" + crlf);
            sb.Append("リスト板名: " + mldb.BasicInfoDB.GetProperty("mlname") + crlf);
            sb.Append("ID: " + from + crlf);
            // MakeNotifyCode is given the list ID and the request ID; processAMailSub reads the ID
            // back with ExtractNotifyCode for the same list from the reply's first text part.
            sb.Append("通知コード: " + mldb.delayedRequests.MakeNotifyCode(mldb.BasicInfoDB.IDName, id) + crlf + crlf);
            // Macros in the guide text are expanded with an empty member address.
            sb.Append(Util.replaceResponceMacro(onePortDB, mldb, guideMessage, ""));

            // The subject begins with the confirmation token and noReplyTo drops Reply-To, so
            // replies go to the list address where the code is recognised; non-fatal reports are
            // off.
            return MLBody.sendAMessageInStatic(
                onePortDB: onePortDB,
                mldb: mldb,
                sendTo: from,
                sendFrom: mldb.BasicInfoDB.GetProperty("mladdress"),
                subject: "[List-Tei*Request] Confirmation of Joining Mailing List",
                body: sb.ToString(),
                enableNonFatalErrorReport: false,
                logHeaderOnly: false,
                noReplyTo: true);
        }

        /// <summary>
        /// Builds every automatic reply: a fixed banner, the message with macros expanded for the
        /// recipient, and a digest of the received mail, sent as AUTOMATIC REPLY from the
        /// administrator address. Since the port database is passed along, these replies carry
        /// List-Owner unless norfc2369 is on, and processAMailSub drops incoming mail with that
        /// header and this subject or its FW: form. With forwardautomatic on, the same text also
        /// goes to the administrator.
        /// </summary>
        private void responceACommandMessage(OnePortDataBase onePortDB, ML4OneML mldb, string msg, InetMail origin, string filename, byte[] attachImage, string sendingTo)
        {
            // The digest of the received mail shows the recipient which message triggered the
            // reply.
            string fullMsg = "★★★ これはリスト板配送ソフトによる自動返送メッセージです ★★★" + crlf + crlf
                + Util.replaceResponceMacro(this.ContentsObj.OnePortDB, mldb, msg, sendingTo) + crlf + crlf
                + "受信したメッセージ内容(主要部分のみ):" + crlf +
                origin.ToDigestString();
            string adminAddress = mldb.BasicInfoDB.GetProperty("mladmin");
            this.sendAMessage(mldb, sendingTo, adminAddress, "AUTOMATIC REPLY", fullMsg, true, filename, attachImage, false);

            // 設定により、自動返送メールをリスト板管理者宛にも転送する。
            if (mldb.BasicInfoDB.YesNoProperty("forwardautomatic"))
            {
                this.sendAMessage(mldb, mldb.BasicInfoDB.GetProperty("mladmin"), adminAddress, "FW: AUTOMATIC REPLY", fullMsg, true, filename, attachImage, false);
            }
        }

        /// <summary>
        /// Overload with no attachment.
        /// </summary>
        private void responceACommandMessage(OnePortDataBase onePortDB, ML4OneML mldb, string msg, InetMail origin, string sendingTo)
        {
            this.responceACommandMessage(onePortDB, mldb, msg, origin, String.Empty, null, sendingTo);
        }

        /// <summary>
        /// Hands a prepared mail to MultiSmtp for a list of envelope recipients with the given
        /// envelope sender, waiting as sendAMessageInStatic does. Fatal errors are thrown;
        /// non-fatal ones are mailed to the administrator with reporting off; unknown recipients go
        /// through errorReport, so identical lists of bad addresses are throttled.
        /// </summary>
        private void sendAMessageByInetMailAndTargetList(ML4OneML mldb, InetMail mail, string fromAddress, ArrayList targetList)
        {
            MultiSmtp multiSmtp = new MultiSmtp(mldb.BasicInfoDB.GetSMTPServerList(), ContentsObj.OnePortDB.MailServerTimeout());
            multiSmtp.setVerbose(Verbose.Enable);
            multiSmtp.sendMail(
                mail.ToTransferSafeInetMail(),
                fromAddress,
                targetList);

            while (true)
            {
                if (multiSmtp.isAllDone())
                {
                    break;
                }
                try
                {
                    Thread.Sleep(new TimeSpan(TimeSpan.TicksPerMillisecond * 1000));
                }
                catch (ThreadInterruptedException e)
                {
                    Verbose.WriteLine(e);
                }
            }

            if (multiSmtp.hasError())
            {
                if (multiSmtp.isFatalError())
                {
                    // Thrown before any no-such-users handling; sendMailsForDelivery catches it to
                    // move the post to pendQ, and sendAMessageToAdmin catches it to retry a
                    // smaller copy.
                    throw new FatalMultiSmtpSendException(multiSmtp.getErrMsg());
                }
                else
                {
                    // 送信できなかったのは送信先であり、スプール先は正常に動いていることが証明されている。
                    this.sendAMessage(mldb, mldb.BasicInfoDB.GetProperty("mladmin"),
                        mldb.BasicInfoDB.GetProperty("mladdress"),
                        "NON FATAL ERROR REPORT", multiSmtp.getErrMsg(), false);
                }
            }

            ArrayList noSuchUsers = multiSmtp.getNoSuchUsers();
            if (noSuchUsers.Count != 0)
            {
                string errorBody = "Forwarding A Mail Error: NoSuchUsers: " + crlf;
                foreach (string noName in noSuchUsers)
                {
                    errorBody += noName + crlf;
                }
                // errorReport compares the whole text with its last report, so only an identical
                // list of addresses counts as a repeat.
                this.errorReport(mldb, errorBody);
            }
        }

        /// <summary>
        /// Sends a full mail to the administrator alone. If SMTP refuses it fatally, a plain-text
        /// copy with the same headers but only an explanation plus the first text part is sent
        /// instead; a second fatal failure propagates.
        /// </summary>
        private void sendAMessageToAdmin(ML4OneML mldb, InetMail mail)
        {
            ArrayList sendingList = new ArrayList();
            sendingList.Add(mldb.BasicInfoDB.GetProperty("mladmin"));
            try
            {
                this.sendAMessageByInetMailAndTargetList(mldb, mail, mldb.BasicInfoDB.GetProperty("mladmin"), sendingList);
            }
            catch (FatalMultiSmtpSendException)
            {
                // サイズが大きい電子メールのせいでサーバからのエラーが
                // 発生した場合でも、管理者には通知を届けたいため、
                // 最初のテキストパートのみの情報を送ることにする。
                InetMail alternate = new InetMail();
                // Headers are cloned so the original mail is left unchanged; Content-Type is
                // forced to single-part text because only text is carried in the copy.
                alternate.Headers = (MailHeaders)mail.Headers.Clone();
                alternate.Headers.Replace("Content-Type", "text/plain; charset=iso-2022-jp");
                StringBuilder report = new StringBuilder();
                report.Append("※　送信エラーの報告" + crlf);
                report.Append("　このメールを送信する際にSMTPサーバにより送信できないエラーが発生しました。" + crlf);
                report.Append("　メールサイズがSMTPサーバが受け付け可能な限界を超えている可能性があるため、" + crlf);
                report.Append("問題が発生したメールの最初のテキストパート以外を取り除いて再送信しています。" + crlf);
                report.Append(crlf);
                // The original's first text part supplies the content; attachments and other parts
                // are dropped.
                alternate.Body = report.ToString() + mail.FirstTextBody;

                this.sendAMessageByInetMailAndTargetList(mldb, alternate, mldb.BasicInfoDB.GetProperty("mladmin"), sendingList);
            }
        }

        /// <summary>
        /// Turns a received post into the list's outgoing form and sends it. A clone is rewritten:
        /// counted subject, Reply-To and To policy, Return-Path, a new Message-Id, removed trace
        /// and receipt headers, list headers and an optional From. Header and footer are then
        /// added, the result is logged to the outbox under messageCount, and it is sent once to all
        /// active members, or once per member when header or footer use member macros. It returns
        /// true on reaching the end; failures surface as exceptions.
        /// </summary>
        private bool processAMessage(ML4OneML mldb, InetMail mail, int messageCount)
        {
            // Work on a clone so the original subject and Return-Path can still be read below.
            InetMail manipulatedMail = (InetMail)mail.Clone();

            // SubjectCountTokenによる挿入処理。
            string subject = mail.Headers["Subject"];
            if (subject == null)
            {
                subject = "";
            }

            // Decoded first so the token logic sees text instead of encoded words; a missing
            // Subject has become empty above.
            subject = MIME.DecodeMimeHeader(subject);

            string subjectCounterDigitString = mldb.BasicInfoDB.GetProperty("counterdigits");
            int subjectCounterDigit = 0;
            try
            {
                // A non-numeric counterdigits setting falls back to 0 and is reported as a
                // non-error; the subject is still rewritten.
                subjectCounterDigit = Int32.Parse(subjectCounterDigitString);
            }
            catch (FormatException e)
            {
                subjectCounterDigit = 0;
                FatalErrorManager.NonErrorReport(e.ToString());
            }
            string subjectCountToken = mldb.BasicInfoDB.GetProperty("subjecttoken");
            // An empty token disables subject rewriting, and X-Lt-Subject is then not set either.
            if (subjectCountToken.Length > 0)
            {
                string manipulatedSubject;
                // Builds the visible subject from the decoded subject, token and count; the same
                // call with the last argument false builds the X-Lt-Subject value below.
                manipulatedSubject = SubjectHandler.Create(
                    subject,
                    subjectCountToken,
                    messageCount,
                    subjectCounterDigit,
                    mldb.BasicInfoDB.YesNoProperty("noremovesubjecttoken"),
                    true);

                // 元のヘッダのエンコーディングで Subject を再エンコードする。
                string encodingName = manipulatedMail.Headers.GetEncodingName();
                // Trace of the encoding choice: a us-ascii header set becomes iso-2022-jp, so a
                // rewritten subject is not limited to ASCII; a name CodeConvert rejects becomes
                // utf-8; any other valid name is kept.
                if (encodingName.ToLower() == "us-ascii")
                {
                    encodingName = "iso-2022-jp";
                }
                if (!CodeConvert.IsValidEncodingName(encodingName))
                {
                    encodingName = "utf-8";
                }
                Encoding extractedEncoding = MyEncoding.GetEncoding(encodingName);

                // The visible subject and the X-Lt-Subject header are encoded with that same
                // encoding.
                manipulatedMail.Headers.SetSubject(manipulatedSubject, extractedEncoding);

                string xltSubject = SubjectHandler.Create(
                    subject,
                    subjectCountToken,
                    messageCount,
                    subjectCounterDigit,
                    mldb.BasicInfoDB.YesNoProperty("noremovesubjecttoken"),
                    false);

                manipulatedMail.Headers.SetXLtSubject(xltSubject, extractedEncoding);
            }

            // 「返信先」ヘッダの書き換え処理。
            if (!mldb.BasicInfoDB.YesNoProperty("notouchreplayto"))
            {
                if (mldb.BasicInfoDB.YesNoProperty("removereplyto"))
                {
                    manipulatedMail.Headers.Remove("Reply-To");
                }
                else
                {
                    manipulatedMail.Headers.Replace("Reply-To",
                        mldb.BasicInfoDB.GetProperty("mladdress"));
                }
            }

            // Unless noreplaceto is set, To becomes the list address, replacing the poster's
            // recipient line.
            if (!mldb.BasicInfoDB.YesNoProperty("noreplaceto"))
            {
                manipulatedMail.Headers.Replace("To", mldb.BasicInfoDB.GetProperty("mladdress"));
            }

            // Errors-To is always removed, so the Return-Path chosen below is the only bounce
            // address left in the headers.
            manipulatedMail.Headers.Remove("Errors-To");

            // Return-Pathに謳われた電子メールアドレスに配送不能通知を送る。

            string returnPath;
            // With ENVELOPEFROMISFROM the poster's own Return-Path, else Reply-To, else the bare
            // From address is reused; without the setting, or when all three are empty, the
            // administrator is used. Return-Path and Reply-To are taken as raw header values. The
            // same value becomes the SMTP envelope sender below.
            if (mldb.BasicInfoDB.YesNoProperty("ENVELOPEFROMISFROM"))
            {
                if (mail.Headers["Return-Path"].Length > 0)
                {
                    returnPath = mail.Headers["Return-Path"];
                }
                else if (mail.Headers["Reply-To"].Length > 0)
                {
                    returnPath = mail.Headers["Reply-To"];
                }
                else if (mail.Headers["From"].Length > 0)
                {
                    returnPath = RFC2822.MailAddressOnly(mail.Headers["From"]);
                }
                else
                {
                    returnPath = mldb.BasicInfoDB.GetProperty("mladmin");
                }
            }
            else
            {
                returnPath = mldb.BasicInfoDB.GetProperty("mladmin");
            }

            manipulatedMail.Headers.Replace("Return-Path",
                returnPath);

            // Trace: count 123 on list abc yields '<' + 14-digit local timestamp +
            // '.listtei.abc.123@' + DefaultHostName + '>', so the ID carries the list and the
            // message number.
            DateTime dt = DateTime.Now;
            string messageId = "<" + dt.ToString("yyyyMMddHHmmss") +
                ".listtei." + mldb.BasicInfoDB.IDName +
                "." + messageCount + "@" +
                ContentsObj.OnePortDB.DefaultHostName + ">";
            manipulatedMail.Headers.Replace("Message-Id",
                messageId);

            // 配送経路情報を破棄する
            manipulatedMail.Headers.Remove("Received");

            // 開封確認要求を削除する
            manipulatedMail.Headers.Remove("Return-Receipt-To");

            // 特別ヘッダ
            if (!mldb.BasicInfoDB.YesNoProperty("nospecialheader"))
            {
                // X-ML-Name, X-Mail-Count and X-MLServer name the list, the number and the server;
                // the X-MLServer value gains a suffix from ListTeiLicense3.supplyString depending
                // on registration.
                manipulatedMail.Headers.Replace("X-ML-Name", mldb.BasicInfoDB.IDName);
                manipulatedMail.Headers.Replace("X-Mail-Count", Convert.ToString(messageCount));
                manipulatedMail.Headers.Replace("X-MLServer", MagicNumbers.MyName + ListTeiLicense3.supplyString(this.IsRegisted()));
            }

            // A mail that declares Content-Type without MIME-Version gets version 1.0 added.
            if (manipulatedMail.Headers["MIME-Version"].Length == 0 &&
                manipulatedMail.Headers["Content-Type"].Length != 0)
            {
                manipulatedMail.Headers.Replace("MIME-Version", "1.0");
            }

            // A non-blank replacefrom overrides From, MIME-encoded as ISO-2022-JP to fit 76 minus
            // the length of 'From: ', that is 70 characters, so the folded header line stays
            // within 76.
            string replacefrom = mldb.BasicInfoDB.GetProperty("replacefrom");
            if (replacefrom.Trim().Length > 0)
            {
                manipulatedMail.Headers.Replace(
                    "From",
                    MIME.EncodeMimeHeader(
                        replacefrom,
                        76 - "From: ".Length,
                        MyEncoding.GetEncoding("ISO-2022-JP"),
                        true));
            }

            // The common copy expands macros with an empty member address; it is the copy that
            // gets logged and, without member macros, sent.
            InetMail outgoingMail =
               this.createMailWithHeaderAndFooter(mldb, manipulatedMail, "");

            // 添付ファイルなどを記録しない指定がされている場合は、
            // 最初のテキストパートのみを記録する。
            if (mldb.BasicInfoDB.YesNoProperty("dontstoreattachedfiles") &&
                outgoingMail.Multi.Parts.Count > 0)
            {
                // Only mail with parts is reduced to its first text part for the archive;
                // single-part mail is stored as built. The entry is keyed by messageCount and the
                // list ID.
                mldb.Log.AppendOutbox(
                    createMailForStore(outgoingMail),
                    messageCount, mldb.BasicInfoDB.IDName);
            }
            else
            {
                mldb.Log.AppendOutbox(outgoingMail,
                    messageCount, mldb.BasicInfoDB.IDName);
            }

            // 送信先メールアドレスに固有なヘッダ・フッタを使っている場合
            // メール一通につき、宛先分の回数送信する必要がある。
            if (Util.hasMemberBasedMacro(mldb.BasicInfoDB.GetProperty("header")) ||
                Util.hasMemberBasedMacro(mldb.BasicInfoDB.GetProperty("footer")))
            {
                // One SMTP transaction per active member, each with its own header and footer
                // expansion; the logged copy is not affected.
                foreach (string member in mldb.MemberDB.GetActiveMemberList())
                {
                    ArrayList sendingList = new ArrayList();
                    sendingList.Add(member);
                    this.sendAMessageByInetMailAndTargetList(
                        mldb,
                        this.createMailWithHeaderAndFooter(mldb, manipulatedMail, member),
                        returnPath,
                        sendingList);
                }
            }
            else
            {
                // One transaction for all active members, with the chosen Return-Path as envelope
                // sender.
                this.sendAMessageByInetMailAndTargetList(mldb, outgoingMail, returnPath, mldb.MemberDB.GetActiveMemberList());
            }

            return true;
        }

        /// <summary>
        /// Returns a clone whose first text part is wrapped with the list header and footer after
        /// macro expansion for perMemberMailAddress (empty for the common copy), plus the trial
        /// notice while unregistered, and carries the RFC 2369 headers.
        /// </summary>
        private InetMail createMailWithHeaderAndFooter(ML4OneML mldb, InetMail newMail, string perMemberMailAddress)
        {
            InetMail mail = (InetMail)newMail.Clone();
            string body = mail.FirstTextBody;

            string header = mldb.BasicInfoDB.GetProperty("header");
            if (header.Trim().Length > 0)
            {
                header = Util.replaceResponceMacro(ContentsObj.OnePortDB, mldb, header, perMemberMailAddress);
                // A missing CRLF is added so the original body starts on its own line. Trace:
                // header 'Hello' and body 'Hi' give 'Hello\r\nHi'.
                if (!header.EndsWith(crlf))
                {
                    header += crlf;
                }
                body = header + body;
            }

            string footer = mldb.BasicInfoDB.GetProperty("footer");
            // Entered when a footer exists or the trial notice is needed; a footer that expands to
            // blank is skipped while the notice is still appended.
            if (footer.Trim().Length > 0 || !IsRegisted())
            {
                footer = Util.replaceResponceMacro(ContentsObj.OnePortDB, mldb, footer, perMemberMailAddress);
                if (footer.Trim().Length > 0)
                {
                    if (!body.EndsWith(crlf))
                    {
                        body += crlf;
                    }
                    body += footer;
                }

                // 未登録の場合は体験版である旨を付加する。
                if (!IsRegisted())
                {
                    if (!body.EndsWith(crlf))
                    {
                        body += crlf;
                    }
                    body += trialNoticeMessage;
                }
            }

            mail.FirstTextBody = body;
            addRFC2369Headers(ContentsObj.OnePortDB, mldb, mail);
            return mail;
        }

        /// <summary>
        /// Builds the archive copy used with dontstoreattachedfiles: a clone with all parts removed
        /// and a plain-text body made of the first text part plus a notice that the other parts
        /// were dropped. The transfer-encoding header is removed along with the parts.
        /// </summary>
        private static InetMail createMailForStore(InetMail mailWithHeaderAndFooter)
        {
            InetMail mail = (InetMail)mailWithHeaderAndFooter.Clone();
            mail.Multi.Parts.Clear();

            StringBuilder sb = new StringBuilder();
            sb.Append(mailWithHeaderAndFooter.FirstTextBody);
            if (!sb.ToString().EndsWith(crlf))
            {
                sb.Append(crlf);
            }
            sb.Append("-----------------------------------------------------------------------" + crlf);
            sb.Append("　この電子メールに含まれる一部の情報はリスト板サーバの設定により削除されました。" + crlf);
            sb.Append("　配送された電子メールに含まれた添付ファイルなどは保存されていない可能性があります。" + crlf);
            sb.Append("　(最初のテキストパート以外が削除されています)" + crlf);

            mail.Body = sb.ToString();
            mail.Headers["Content-Type"] = "text/plain; charset=us-ascii";
            mail.Headers.Remove("Content-Transfer-Encoding");
            return mail;
        }

        /// <summary>
        /// Delivers one mail taken from waitQ. Posting rights are checked again here, after the
        /// mail has waited in the queue; a refusal sends nopostablemail unless the port turns
        /// permission notices off. The next number is only peeked before processAMessage and
        /// reserved after it finishes, so a send that throws leaves the number free for the next
        /// post, the reuse that the pendQ notice warns about.
        /// </summary>
        private void deliveryAMail(ML4OneML mldb, string from, string replyTo, InetMail mail)
        {
            //
            // 書き込み権限を確認する。
            //
            if (!mldb.IsPostableMember(from))
            {
                if (this.ContentsObj.OnePortDB.GetProperty("dontsendpermissionnotify").Trim().ToLower() != "true")
                {
                    responceACommandMessage(this.ContentsObj.OnePortDB, mldb, mldb.BasicInfoDB.GetProperty("nopostablemail"), mail, replyTo);
                }
                return;
            }

            // IsRegisted is passed to both peek and reserve, so both see the same registration
            // state within one delivery.
            int newSerialIDWithPrefix = mldb.MessageCountDB.PeekNextMessageCount(IsRegisted());
            bool result = this.processAMessage(mldb, mail, newSerialIDWithPrefix);
            if (!result)
            {
                throw new MyFatalException();
            }
            mldb.MessageCountDB.ReserveMessageCount(IsRegisted());
        }

        /// <summary>
        /// Replies with the list's message for an unusable notify code; the ID argument is not
        /// read, and any pending request stays in place.
        /// </summary>
        private void invalidRegisterID(ML4OneML mldb, InetMail mail, string mailAddressReplyTo, int idRegistered)
        {
            string oneInvalidMessage = mldb.BasicInfoDB.GetProperty("GUIDEMESSAGEOFREGISTEDFUNCTIONERROR");
            this.responceACommandMessage(this.ContentsObj.OnePortDB, mldb, oneInvalidMessage, mail, mailAddressReplyTo);
        }

        /// <summary>
        /// Completes a request stored in delayedRequests, identified by the notify code found in a
        /// reply. The stored text is line-based: request type, registration time, then
        /// type-specific lines; a missing line gives the invalid-code reply. Both request types are
        /// honoured only when the reply address matches the address they were made for; the request
        /// is removed once acted on and kept after a mismatch.
        /// </summary>
        private void processRegisteredID(ML4OneML mldb, InetMail mail, string mailAddressReplyTo, int idRegistered)
        {
            // IDs that fail CheckID get the invalid-code reply and nothing else.
            if (!mldb.delayedRequests.CheckID(idRegistered))
            {
                this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                return;
            }

            // The stored request text, read line by line below.
            string registeredData = mldb.delayedRequests.GetRegisteredItem(idRegistered);
            StringReader sr = new StringReader(registeredData);

            string requestType = sr.ReadLine();
            if (requestType == null)
            {
                this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                return;
            }

            // The time line only has to exist; its value is not checked here.
            string registeredTime = sr.ReadLine();
            if (registeredTime == null)
            {
                this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                return;
            }

            if (requestType.Equals("magicPasswordNotify"))
            {

                // The target must still be a member; a request for an address that has since left
                // is treated as invalid.
                string requestTargetMailAddress = sr.ReadLine();
                if (requestTargetMailAddress == null ||
                    !mldb.MemberDB.IsMember(requestTargetMailAddress))
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }

                // Case-insensitive comparison of the stored address and the reply address; on
                // mismatch the sender is told which address to reply from and the request is kept.
                if (!requestTargetMailAddress.ToUpper().Equals(mailAddressReplyTo.ToUpper()))
                {
                    StringBuilder sb1 = new StringBuilder();
                    sb1.Append("エラー通知" + crlf);
                    sb1.Append("リスト板名: " + mldb.BasicInfoDB.GetProperty("mlname") + crlf);
                    sb1.Append(crlf);
                    sb1.Append("　リクエストされた処理は実行できませんでした。" + crlf);
                    sb1.Append("　リクエストされた通知コードは、アドレス" + requestTargetMailAddress + "のためのものです。"
                        + crlf);
                    sb1.Append("　しかしながら、" + mailAddressReplyTo + "を返信アドレスとしてリクエストが送信されました。" + crlf);
                    sb1.Append("　リクエストの結果を受け取るには、必ず" + requestTargetMailAddress +
                        "を返信アドレスとする電子メールをお使い下さい。" + crlf);
                    sb1.Append(crlf);
                    sb1.Append(notifySupplyMessage);
                    this.sendAMessage(mldb, mailAddressReplyTo,
                              mldb.BasicInfoDB.GetProperty("mladmin"),
                              "AUTOMATIC REPLY", sb1.ToString(), false);
                    return;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("パスワード通知" + crlf);
                sb.Append("リスト板名: " + mldb.BasicInfoDB.GetProperty("mlname") + crlf);
                sb.Append("ID: " + requestTargetMailAddress + crlf);
                // The password is read from the member database when the reply arrives, so it
                // reflects any change made since the request.
                sb.Append("PASSWORD: " +
                          mldb.MemberDB.GetMemberInfo(requestTargetMailAddress).PASSWORD + crlf);
                sb.Append(crlf);
                sb.Append(notifySupplyMessage);
                // The final true makes only the headers reach the etc outbox, so the password is
                // not logged.
                this.sendAMessage(mldb, requestTargetMailAddress,
                    mldb.BasicInfoDB.GetProperty("mladmin"),
                    "Mailing List Password", sb.ToString(), false,
                    String.Empty, null, true);
                mldb.delayedRequests.RemoveItem(idRegistered);
            }
            else if (requestType.Equals("magicJoinNotify"))
            {
                //
                // メンバー追加処理として起動される可能性がある。
                //

                string requestTargetMailAddress = sr.ReadLine();
                // Join requests store, after type and time: target address, encoded password,
                // names, URL, public-profile flag, distribution mode, postable flag and comments,
                // in that order.
                if (requestTargetMailAddress == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }

                string mailAddress = sr.ReadLine();
                if (mailAddress == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }
                // The stored password line is decoded with Scanty before use.
                mailAddress = Scanty.Decode(mailAddress);

                string userNames = sr.ReadLine();
                if (userNames == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }

                string webPageURI = sr.ReadLine();
                if (webPageURI == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }

                string showPublicProfileString = sr.ReadLine();
                if (showPublicProfileString == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }
                // Boolean.Parse throws FormatException on anything other than true or false, and
                // that is not caught here.
                bool showPublicProfile = Boolean.Parse(showPublicProfileString);

                string distributionWays = sr.ReadLine();
                if (distributionWays == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }

                string postableMemberString = sr.ReadLine();
                if (postableMemberString == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }
                bool postableMember = Boolean.Parse(postableMemberString);

                string userComments = sr.ReadLine();
                if (userComments == null)
                {
                    this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                    return;
                }

                if (!requestTargetMailAddress.ToUpper().Equals(mailAddressReplyTo.ToUpper()))
                {
                    StringBuilder sb1 = new StringBuilder();
                    sb1.Append("エラー通知" + crlf);
                    sb1.Append("リスト板名: " + mldb.BasicInfoDB.GetProperty("mlname") + crlf);
                    sb1.Append(crlf);
                    sb1.Append("　リクエストされた処理は実行できませんでした。" + crlf);
                    sb1.Append("　リクエストされた通知コードは、アドレス" + requestTargetMailAddress + "のためのものです。"
                        + crlf);
                    sb1.Append("　しかしながら、" + mailAddressReplyTo + "を返信アドレスとしてリクエストが送信されました。" + crlf);
                    sb1.Append("　リクエストの結果を受け取るには、必ず" + requestTargetMailAddress +
                        "を返信アドレスとする電子メールをお使い下さい。" + crlf);
                    sb1.Append(crlf);
                    sb1.Append(notifySupplyMessage);
                    this.sendAMessage(mldb, mailAddressReplyTo,
                              mldb.BasicInfoDB.GetProperty("mladmin"),
                              "AUTOMATIC REPLY", sb1.ToString(), false);
                    return;
                }

                MemberInfo memberInfo;
                memberInfo.MAILADDRESS = requestTargetMailAddress;
                // The decoded password line becomes the member's password.
                memberInfo.PASSWORD = mailAddress;
                memberInfo.NAME = userNames;
                memberInfo.URL = webPageURI;
                memberInfo.COMMENT = userComments;
                memberInfo.PUBLICPROFILE = showPublicProfile;
                // Any distribution value except INACTIVE, compared after trimming and uppercasing,
                // enables delivery; the command-mail joins pass NORMAL.
                memberInfo.MAILDISTRIBUTE = (distributionWays.Trim().ToUpper() != "INACTIVE");
                memberInfo.POSTABLE = postableMember;

                // A false result is read as the address already being a member, so the duplicate
                // notice is sent and the request discarded.
                bool result = mldb.MemberDB.AddMember(memberInfo, true);

                if (!result)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("リスト板登録エラー" + crlf);
                    sb.Append("リスト板名: " + mldb.BasicInfoDB.GetProperty("mlname") + crlf);
                    sb.Append("ID: " + requestTargetMailAddress + crlf);
                    sb.Append(crlf);
                    sb.Append("　この電子メールアドレスは既に登録されています。2回登録する必要はありません。" + crlf);
                    sb.Append(crlf);
                    sb.Append(notifySupplyMessage);
                    this.sendAMessage(mldb, requestTargetMailAddress, mldb.BasicInfoDB.GetProperty("mladmin"), "Mailing List Joining Error", sb.ToString(), false);
                    mldb.delayedRequests.RemoveItem(idRegistered);
                    return;
                }

                StringBuilder sb2 = new StringBuilder();
                sb2.Append("リスト板登録通知" + crlf);
                sb2.Append("リスト板名: " + mldb.BasicInfoDB.GetProperty("mlname") + crlf);
                sb2.Append("ID: " + requestTargetMailAddress + crlf);
                // The confirmation includes the list's management URL for later changes or
                // leaving.
                sb2.Append("管理用URL: " + mldb.GetURL(onePortDB: this.ContentsObj.OnePortDB) + crlf);
                sb2.Append(crlf);
                sb2.Append("　リスト板に登録されました。" + crlf);
                sb2.Append("　登録の解除や登録内容の変更は上記管理用URLにアクセスして行ってください。" + crlf);
                sb2.Append(crlf);
                sb2.Append(notifySupplyMessage);
                this.sendAMessage(mldb, requestTargetMailAddress,
                    mldb.BasicInfoDB.GetProperty("mladmin"),
                    "Mailing List Joining Report",
                    sb2.ToString(),
                    false);
                mldb.delayedRequests.RemoveItem(idRegistered);
                return;
            }
            else
            {
                this.invalidRegisterID(mldb, mail, mailAddressReplyTo, idRegistered);
                return;
            }
        }

        /// <summary>
        /// Sends the raw mail to the administrator, or to forwardignoremailtarget when set,
        /// attached under a name such as 'ForwardMail' + 14-digit timestamp + '.eml', with a reason
        /// and optional exception text. Non-fatal SMTP reports are enabled.
        /// </summary>
        private void forwardMailToAdmin(ML4OneML mldb, byte[] rawmail, string reason, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("　リスト板の電子メールアドレスに届いた、配送に適さないメールを設定に従い自動転送します。" + crlf);
            sb.Append(crlf);
            sb.Append("理由:" + crlf);
            sb.Append(reason + crlf);
            sb.Append(crlf);
            if (ex != null)
            {
                sb.Append("例外情報:" + crlf);
                sb.Append(ex.ToString() + crlf);
            }

            string fwdTarget = mldb.BasicInfoDB.GetProperty("mladmin");
            if (mldb.BasicInfoDB.GetProperty("forwardignoremailtarget").Trim().Length > 0)
            {
                fwdTarget = mldb.BasicInfoDB.GetProperty("forwardignoremailtarget");
            }

            this.sendAMessage(mldb, fwdTarget, mldb.BasicInfoDB.GetProperty("mladdress"),
                "AUTO FORWARD MAIL FROM List-Tei",
                sb.ToString(), true, DateTime.Now.ToString("'ForwardMail'yyyyMMddHHmmss'.eml'"), rawmail,
                false);
        }

        /// <summary>
        /// Flags addresses whose mail must not be handled normally: the list's own posting or
        /// command address, or an address beginning with mailer-daemon@, postmaster@ or
        /// mail-delivery@ in any case. Length checks come first so Substring never runs past a
        /// short address. Trace: 'POSTMASTER@host' lowercases to a match on its first 11
        /// characters.
        /// </summary>
        private bool isForwardMailToAdmin(ML4OneML mldb, string mailAddress)
        {
            if (mailAddress.ToUpper() == mldb.BasicInfoDB.GetProperty("mladdress").ToUpper())
            {
                return true;
            }

            if (mailAddress.ToUpper() == mldb.BasicInfoDB.GetProperty("cmdaddress").ToUpper())
            {
                return true;
            }

            if ((
                    (mailAddress.Length >= 14) &&
                    mailAddress.Substring(0, 14).ToLower().Equals("mailer-daemon@")
                ) ||
                (
                    (mailAddress.Length >= 11) &&
                    mailAddress.Substring(0, 11).ToLower().Equals("postmaster@")
                ) ||
                (
                    (mailAddress.Length >= 14) &&
                    mailAddress.Substring(0, 14).ToLower().Equals("mail-delivery@")
                )
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// From reduced to its bare address by RFC2822.MailAddressOnly.
        /// </summary>
        private string getMailFrom(InetMail mail)
        {
            return RFC2822.MailAddressOnly(mail.Headers["From"]);
        }

        /// <summary>
        /// Reply address for answers: From when ignorereplyto is on or Reply-To yields no address,
        /// otherwise Reply-To.
        /// </summary>
        private string getMailReplyTo(
            BasicInfoDataBase basicInfo,
            InetMail mail)
        {
            string address;

            if (basicInfo.YesNoProperty("ignorereplyto"))
            {
                return getMailFrom(mail);
            }

            address = RFC2822.MailAddressOnly(mail.Headers["Reply-To"]);
            if (address.Length == 0)
            {
                return getMailFrom(mail);
            }
            return address;
        }

        /// <summary>
        /// Bounce address for automatic replies, falling back Return-Path, then Errors-To, then
        /// getMailReplyTo, each stage used only when the previous one gives an empty address.
        /// </summary>
        private string getMailReturnPath(
            BasicInfoDataBase basicInfo,
            InetMail mail)
        {
            string address;
            address = RFC2822.MailAddressOnly(mail.Headers["Return-Path"]);
            if (address.Length == 0)
            {
                address = RFC2822.MailAddressOnly(mail.Headers["Errors-To"]);
                if (address.Length == 0)
                {
                    return getMailReplyTo(basicInfo, mail);
                }
                else
                {
                    return address;
                }
            }

            return address;
        }

        /// <summary>
        /// An empty BaseDrive cannot be checked and counts as enough space.
        /// </summary>
        public bool IsFatalLowDiskSpace()
        {
            if (this.fileLayout.BaseDrive == "")
            {
                return false;
            }

            return DiskChecker.IsFatalLowDiskSpace(this.fileLayout.BaseDrive, fatalLowDiskSpaceBytes);
        }

        /// <summary>
        /// Decides whether a mail is a command and answers it, returning false when it should go on
        /// to delivery; commandAddress is true for mail from the command mailbox. Trace of the
        /// flags: the command mailbox gives command handling with no fallback; the posting address
        /// without a separate command address gives command handling with fallback; the posting
        /// address with a separate command address skips command handling and falls through to
        /// delivery; disablecommandmail turns command handling off in every case. V1 mode reads a
        /// single '#word', V2 reads the first non-blank line as tokens.
        /// </summary>
        private bool processCommandMail(ML4OneML mldb, InetMail mail, bool commandAddress)
        {
            // Membership tests use the From address while replies go to the return path, so the
            // two can differ.
            string mailAddressFrom = getMailFrom(mail);
            string mailAddressReplyTo = getMailReplyTo(mldb.BasicInfoDB, mail);
            string mailAddressReturnTo = getMailReturnPath(mldb.BasicInfoDB, mail);

            /*
             * コマンドメールとして処理するかどうかを決める。
             * コマンドメール専用アドレスを使わない場合は、
             * 通常のアドレスに届いたメールもコマンドメールとして扱う。
             * 戻り値が false の場合、メールは配送処理に回される。
             */
            bool deliveryCommandMail = commandAddress;
            // Mail from the command mailbox never falls back to delivery; unrecognised commands
            // there get the error reply.
            bool allowNormalCommand = !commandAddress;

            if (!commandAddress && (!mldb.BasicInfoDB.YesNoProperty("separatecommandaddresss")))
            {
                deliveryCommandMail = true;
            }

            if (mldb.BasicInfoDB.YesNoProperty("disablecommandmail"))
            {
                deliveryCommandMail = false;
            }

            // V1 commands take no password; a V1 join registers with an empty password.
            if (deliveryCommandMail && mldb.BasicInfoDB.YesNoProperty("v1commandmail"))
            {
                // V1 Style Command Mail per Single Line.
                string body = parseACommand(mail.FirstTextBody).ToLower();

                // Every V1 reply goes to the return path; a join goes through the mail-confirmed
                // pending request, only when auto-join is on and the sender is not blacklisted.
                if (body.Equals("#guide") || body.Equals("#help"))
                {
                    responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                        mldb.BasicInfoDB.GetProperty("guideresponcemail"), mail, mailAddressReturnTo);
                }
                else if (body.Equals("#join"))
                {
                    if (mldb.MemberDB.IsMember(mailAddressFrom))
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("joinerrormail"), mail, mailAddressReturnTo);
                    }
                    else
                    {
                        if (mldb.BasicInfoDB.YesNoProperty("enableautojoin"))
                        {
                            if (!mldb.IsBlackListed(mailAddressFrom))
                            {
                                addMemberRegister(
                                    onePortDB: this.ContentsObj.OnePortDB,
                                    mldb: mldb,
                                    address: mailAddressFrom,
                                    password: "",
                                    realUserNames: "",
                                    webPageURL: "",
                                    publicProfileFlags: false,
                                    distributionWays: "NORMAL",
                                    postableMemberFlags: false,
                                    userComments: "");
                            }
                            else
                            {
                                responceACommandMessage(this.ContentsObj.OnePortDB, mldb, mldb.BasicInfoDB.GetProperty("blacklisted"), mail, mailAddressReturnTo);
                            }
                        }
                        else
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("noautojoinmail"), mail, mailAddressReturnTo);
                        }
                    }
                }
                else if (body.Equals("#leave") || body.Equals("#unsubscribe"))
                {
                    if (mldb.MemberDB.IsMember(mailAddressFrom))
                    {
                        // A V1 leave removes the member at once without a password check.
                        mldb.MemberDB.RemoveMember(mailAddressFrom);
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("goodbyeresponcemail"), mail, mailAddressReturnTo);
                    }
                    else
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                    }

                }
                else if (body.Equals("#active"))
                {
                    if (mldb.MemberDB.IsMember(mailAddressFrom))
                    {
                        // Only an inactive member is updated, but the confirmation is sent either
                        // way.
                        if (!mldb.MemberDB.IsActiveMember(mailAddressFrom))
                        {
                            MemberInfo memberInfo = mldb.MemberDB.GetMemberInfo(mailAddressFrom);
                            memberInfo.MAILDISTRIBUTE = true;
                            mldb.MemberDB.UpdateMember(memberInfo.MAILADDRESS, memberInfo);
                        }
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("activeresponcemail"), mail, mailAddressReturnTo);
                    }
                    else
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                    }
                }
                else if (body.Equals("#inactive"))
                {
                    if (mldb.MemberDB.IsMember(mailAddressFrom))
                    {
                        if (mldb.MemberDB.IsActiveMember(mailAddressFrom))
                        {
                            MemberInfo memberInfo = mldb.MemberDB.GetMemberInfo(mailAddressFrom);
                            memberInfo.MAILDISTRIBUTE = false;
                            mldb.MemberDB.UpdateMember(memberInfo.MAILADDRESS, memberInfo);
                        }
                        // Both #active and #inactive answer with activeresponcemail.
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("activeresponcemail"), mail, mailAddressReturnTo);
                    }
                    else
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                    }
                }
                else if (body.Equals("#getmemberlist"))
                {
                    if (mldb.BasicInfoDB.YesNoProperty("getmemberlist"))
                    {
                        // Sent only when the getmemberlist setting allows it; the plain list goes
                        // into the reply body.
                        string list = mldb.MakePlaneMemberList();
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            "MemberList:" + crlf + crlf + list, mail, mailAddressReturnTo);
                    }
                    else
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                    }
                }
                else
                {
                    //
                    // コマンドとして解釈できなかった場合をここで処理する。
                    //
                    if (allowNormalCommand)
                    {
                        //
                        // 通常のメールとして配送処理に回す。
                        //
                        return false;
                    }
                    else
                    {
                        //
                        // 書式固有のエラーメールだけを送信する。
                        //
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                    }
                }

            }
            else if (deliveryCommandMail)
            {
                // V2 MultiLine notation.
                ArrayList parsed;
                // An empty result, from a body with no non-blank line, counts as no command.
                parsed = parseCommands(mail.FirstTextBody);

                if (parsed.Count == 0)
                {
                    if (allowNormalCommand)
                    {
                        return false;
                    }
                    else
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                        mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        return true;
                    }
                }

                // Commands compare lowercased, so '#JOIN' and '#join' are the same; later tokens
                // keep their case.
                string command = ((string)parsed[0]).ToLower();

                if (command.Equals("#guide") || command.Equals("#help"))
                {
                    responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                        mldb.BasicInfoDB.GetProperty("guideresponcemail"), mail, mailAddressReturnTo);
                    return true;
                }
                else if (command.Equals("#join"))
                {
                    // A V2 join checks, in order: already a member, auto-join enabled, blacklist,
                    // exactly two tokens, then password characters accepted by
                    // Util.ValidatePassword; the first failing check picks the reply. Trace:
                    // '#join secret' passes the count check, while '#join' or '#join a b' gets
                    // errorresponcemail.
                    if (mldb.MemberDB.IsMember(mailAddressFrom))
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("joinerrormail"), mail, mailAddressReturnTo);
                        return true;
                    }

                    if (!mldb.BasicInfoDB.YesNoProperty("enableautojoin"))
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("noautojoinmail"), mail, mailAddressReturnTo);
                        return true;
                    }

                    if (mldb.IsBlackListed(mailAddressFrom))
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("blacklisted"), mail, mailAddressReturnTo);
                        return true;
                    }

                    if (parsed.Count != 2)
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        return true;
                    }

                    // LTUtil の規定しているパスワードのみ受け付ける。
                    string mayBeValidPasswordForJoin = (string)parsed[1];
                    // Rejected characters get invalidpasswordchar before any request is stored.
                    if (!Util.ValidatePassword(mayBeValidPasswordForJoin))
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("invalidpasswordchar"), mail, mailAddressReturnTo);
                        return true;
                    }

                    // The member is added only when the confirmation reply comes back; this mail
                    // itself gets no AUTOMATIC REPLY.
                    addMemberRegister(
                        onePortDB: this.ContentsObj.OnePortDB,
                        mldb: mldb,
                        address: mailAddressFrom,
                        password: (string)parsed[1],
                        realUserNames: "",
                        webPageURL: "",
                        publicProfileFlags: false,
                        distributionWays: "NORMAL",
                        postableMemberFlags: false,
                        userComments: "");
                }
                else if (command.Equals("#chaddr"))
                {
                    // Trace: '#chaddr OLD' checks OLD with an empty password, '#chaddr OLD PW'
                    // checks it with PW, any other token count is a format error. OLD must be a
                    // member and authenticate; its record is then moved to the sender's From
                    // address.
                    string passwordText;
                    if (parsed.Count == 2)
                    {
                        passwordText = "";
                    }
                    else if (parsed.Count == 3)
                    {
                        passwordText = (string)parsed[2];
                    }
                    else
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        return true;
                    }
                    string oldMailaddress = (string)parsed[1];

                    if (!mldb.MemberDB.IsMember(oldMailaddress))
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                "#chaddrコマンドに記述されたアドレスはメンバーリストに見つかりません",
                            mail, mailAddressReturnTo);
                        return true;
                    }

                    if (!mldb.MemberDB.ValidateMember(oldMailaddress, passwordText))
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            mldb.BasicInfoDB.GetProperty("passworderrormail"), mail, mailAddressReturnTo);
                        return true;
                    }

                    // Only the address changes; the other fields of the record are carried over.
                    MemberInfo mi = mldb.MemberDB.GetMemberInfo(oldMailaddress);
                    mi.MAILADDRESS = mailAddressFrom;
                    // UpdateMember returning false is taken to mean the From address is already
                    // registered.
                    bool result = mldb.MemberDB.UpdateMember(oldMailaddress, mi);

                    if (result == false)
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                            "#chaddrコマンドの送付元のアドレスは既にメンバーリストに登録済みです",
                            mail, mailAddressReturnTo);
                        return true;
                    }

                    responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                        mldb.BasicInfoDB.GetProperty("acceptchaddr"), mail, mailAddressReturnTo);
                }
                else
                {
                    // For the remaining commands the second token, if present, is the password and
                    // further tokens are ignored. Trace: '#leave' checks an empty password,
                    // '#leave PW X' checks PW.
                    string passwordText;
                    if (parsed.Count == 1)
                    {
                        passwordText = "";
                    }
                    else if (parsed.Count < 2)
                    {
                        if (allowNormalCommand)
                        {
                            //
                            // 通常のメールとして配送処理に回す。
                            //
                            return false;
                        }
                        else
                        {
                            //
                            // 書式固有のエラーメールだけを送信する。
                            //
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                            return true;
                        }
                    }
                    else
                    {
                        passwordText = (string)parsed[1];
                    }

                    if (command.Equals("#leave") || command.Equals("#unsubscribe"))
                    {
                        // Every V2 membership command first validates the From address with the
                        // given password.
                        if (!mldb.MemberDB.ValidateMember(mailAddressFrom, passwordText))
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("passworderrormail"), mail, mailAddressReturnTo);
                            return true;
                        }

                        if (mldb.MemberDB.IsMember(mailAddressFrom))
                        {
                            mldb.MemberDB.RemoveMember(mailAddressFrom);
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("goodbyeresponcemail"), mail, mailAddressReturnTo);
                        }
                        else
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        }
                        return true;
                    }
                    else if (command.Equals("#active"))
                    {
                        if (!mldb.MemberDB.ValidateMember(mailAddressFrom, passwordText))
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("passworderrormail"), mail, mailAddressReturnTo);
                            return true;
                        }

                        if (mldb.MemberDB.IsMember(mailAddressFrom))
                        {
                            if (!mldb.MemberDB.IsActiveMember(mailAddressFrom))
                            {
                                MemberInfo memberInfo = mldb.MemberDB.GetMemberInfo(mailAddressFrom);
                                memberInfo.MAILDISTRIBUTE = true;
                                mldb.MemberDB.UpdateMember(memberInfo.MAILADDRESS, memberInfo);
                            }
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("activeresponcemail"), mail, mailAddressReturnTo);
                        }
                        else
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        }
                        return true;
                    }
                    else if (command.Equals("#inactive"))
                    {
                        if (!mldb.MemberDB.ValidateMember(mailAddressFrom, passwordText))
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("passworderrormail"), mail, mailAddressReturnTo);
                            return true;
                        }

                        if (mldb.MemberDB.IsMember(mailAddressFrom))
                        {
                            if (mldb.MemberDB.IsActiveMember(mailAddressFrom))
                            {
                                MemberInfo memberInfo = mldb.MemberDB.GetMemberInfo(mailAddressFrom);
                                memberInfo.MAILDISTRIBUTE = false;
                                mldb.MemberDB.UpdateMember(memberInfo.MAILADDRESS, memberInfo);
                            }
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("activeresponcemail"), mail, mailAddressReturnTo);
                        }
                        else
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        }
                        return true;
                    }
                    else if (command.Equals("#getmemberlist"))
                    {
                        if (!mldb.MemberDB.ValidateMember(mailAddressFrom, passwordText))
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("passworderrormail"), mail, mailAddressReturnTo);
                            return true;
                        }

                        if (mldb.BasicInfoDB.YesNoProperty("getmemberlist"))
                        {
                            string list = mldb.MakePlaneMemberList();
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                "MemberList:" + crlf + crlf + list, mail, mailAddressReturnTo);
                        }
                        else
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                        mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        }
                    }
                    else
                    {
                        if (allowNormalCommand)
                        {
                            return false;
                        }
                        else
                        {
                            //
                            // 書式固有のエラーメールだけを送信する。
                            //
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                        mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                        }
                    }
                }
            }
            else
            {
                //
                // コマンドメールとして処理しないと判断された場合。
                //

                bool rejectAllType = false;
                // Reached when command handling is off. rejectAllType is true for the posting
                // address when no separate command address exists, which here means
                // disablecommandmail is on. Unless thrucommandmail is set, a mail whose first
                // token is a known command word then gets the error reply instead of being
                // delivered. Trace: '#leave PW' in that setup is answered, not posted.
                if (!commandAddress && !mldb.BasicInfoDB.YesNoProperty("separatecommandaddresss"))
                {
                    rejectAllType = true;
                }

                if (rejectAllType && !mldb.BasicInfoDB.YesNoProperty("thrucommandmail"))
                {
                    //
                    // "THRU COMMAND MAIL" が指定されていなくて、かつ、コマンド指定があればエラーメールを返す。
                    //
                    ArrayList parsed;
                    parsed = parseCommands(mail.FirstTextBody);

                    if (parsed.Count != 0)
                    {
                        // Only the listed command words trigger the refusal; other first tokens
                        // pass on to delivery.
                        string command = ((string)parsed[0]).ToLower();

                        if (
                            command.Equals("#guide") || command.Equals("#help") ||
                            command.Equals("#join") ||
                            command.Equals("#unsubscribe") || command.Equals("#leave") ||
                            command.Equals("#active") || command.Equals("#inactive") ||
                            command.Equals("#chaddr") || command.Equals("#getmemberlist")
                            )
                        {
                            responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                            return true;
                        }
                    }
                }

                // Posting-address mail goes on to delivery, while command-mailbox mail with
                // commands disabled gets the error reply.
                if (allowNormalCommand)
                {
                    return false;
                }
                else
                {
                    // 書式固有のエラーメールだけを送信する。
                    responceACommandMessage(this.ContentsObj.OnePortDB, mldb,
                                mldb.BasicInfoDB.GetProperty("errorresponcemail"), mail, mailAddressReturnTo);
                }
            }

            return true;
        }

        /// <summary>
        /// With beforecheck on, all mail is held, or with beforecheckmultipartonly only mail that
        /// is not text/plain, comparing type and subtype case-insensitively.
        /// </summary>
        private bool isBeforeCheckRequiredMail(ML4OneML mldb, InetMail mail)
        {
            if (mldb.BasicInfoDB.YesNoProperty("beforecheck"))
            {
                if (mldb.BasicInfoDB.YesNoProperty("beforecheckmultipartonly"))
                {
                    // text/plain 以外のメールのみを事前チェックの対象とする。
                    if (mail.Headers.GetContentType().Type.ToLower() == "text" && mail.Headers.GetContentType().SubType.ToLower() == "plain")
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends the reason block shared by the admin and sender notices; the supplementary block
        /// appears only for a non-empty subReason.
        /// </summary>
        private void appendReason(StringBuilder sb, string mainReason, string subReason)
        {
            sb.Append("理由:" + crlf);
            sb.Append(mainReason);
            sb.Append(crlf);
            sb.Append(crlf);

            if (subReason != String.Empty)
            {
                sb.Append("補足情報:" + crlf);
                sb.Append(subReason);
                sb.Append(crlf);
                sb.Append(crlf);
            }

            return;
        }

        /// <summary>
        /// Sends the administrator the held mail itself with a notice part placed first: reason,
        /// original From, Subject and Date, and a link to the list's before-check page. The copy is
        /// made multipart so the original content follows as later parts, and its Subject and From
        /// are replaced with the list's.
        /// </summary>
        private void notifyBeforeCheckToAdmin(ML4OneML mldb, InetMail origMail, string mainReason, string subReason)
        {

            // A clone is changed, so the caller's mail can still be quoted unchanged in the
            // sender's notice.
            InetMail duplicatedMail = (InetMail)origMail.Clone();
            InetMailPartText notifyPart = new InetMailPartText();
            notifyPart.Headers.Add("Content-Type", "text/plain; charset=iso-2022-jp");
            StringBuilder sb = new StringBuilder();
            sb.Append("　" + mldb.BasicInfoDB.GetProperty("mlname") + " に、事前チェックが必要なメッセージが送信されました。" + crlf);
            sb.Append(crlf);
            this.appendReason(sb, mainReason, subReason);
            sb.Append("From: " + MIME.DecodeMimeHeader(duplicatedMail.Headers["From"]) + crlf);
            sb.Append("Subject: " + MIME.DecodeMimeHeader(duplicatedMail.Headers["Subject"]) + crlf);
            sb.Append("Date: " + duplicatedMail.Headers["Date"] + crlf);
            sb.Append(crlf);
            sb.Append("　下記のURLにアクセスして、メッセージを受け付けるか、削除するか、指定してください。" + crlf);
            sb.Append(crlf);
            sb.Append(mldb.GetURLBase(onePortDB: this.ContentsObj.OnePortDB));
            sb.Append("1ml_adminblist.html?MLID=");
            // The list ID is HTML-escaped as it is placed into the link.
            sb.Append(Html.PlaneToHtml(mldb.BasicInfoDB.IDName));
            sb.Append(crlf);

            notifyPart.Body = sb.ToString();

            duplicatedMail.ConfirmMultiPartMail();
            duplicatedMail.Multi.Parts.Insert(0, notifyPart); // 送信先に見えるように挿入位置は先頭。

            string subject = mldb.BasicInfoDB.GetProperty("mlname") + " 事前チェックの通知";
            // Subject encoded as ISO-2022-JP within 76 characters.
            duplicatedMail.Headers["Subject"] = MIME.EncodeMimeHeader(subject, 76, CodeConvert.EncodingISO2022JP);
            duplicatedMail.Headers["From"] = mldb.BasicInfoDB.GetProperty("mladdress");

            // sendAMessageToAdmin falls back to a text-only copy if SMTP refuses the full mail.
            this.sendAMessageToAdmin(mldb, duplicatedMail);
        }

        /// <summary>
        /// Tells the poster the mail is held, using the list's beforechecknotify text and the
        /// reason, sent as an automatic reply to the return path.
        /// </summary>
        private void notifyBeforeCheckToSender(ML4OneML mldb, InetMail origMail, string mainReason, string subReason)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(mldb.BasicInfoDB.GetProperty("beforechecknotify"));
            sb.Append(crlf);
            sb.Append(crlf);
            this.appendReason(sb, mainReason, subReason);
            this.responceACommandMessage(this.ContentsObj.OnePortDB, mldb, sb.ToString(),
                origMail, getMailReturnPath(mldb.BasicInfoDB, origMail));

            return;
        }

        /// <summary>
        /// The admin notice is sent first; if it throws, the sender is not notified.
        /// </summary>
        private void notifyBeforeCheck(ML4OneML mldb, InetMail origMail, string mainReasonForAdmin, string mainReasonForSender, string subReason)
        {
            notifyBeforeCheckToAdmin(mldb, origMail, mainReasonForAdmin, subReason);
            notifyBeforeCheckToSender(mldb, origMail, mainReasonForSender, subReason);

            return;
        }

        /// <summary>
        /// Sorts one inbound mail. In order it parses the mail, drops invalid or ignored addresses,
        /// drops automatic replies from list servers, forwards loop-prone mail, completes
        /// notify-code replies, handles commands, checks posting rights, forwards single-part HTML,
        /// and finally queues the raw bytes into pendQ for before-check or waitQ for delivery.
        /// Every return consumes the mail, since the caller then removes it from the inbound queue.
        /// </summary>
        private void processAMailSub(ML4OneML mldb,
                                     byte[] rawmail,
                                     TransferSafeInetMail tsmail,
                                     MyInputQueue waitQ,
                                     MyInputQueue pendQ,
                                     bool commandAddress)
        {
            InetMail mail;
            try
            {
                mail = tsmail.ToInetMail();
            }
            catch (NotSupportedContentTransferEncodingException)
            {
                throw; // 呼び出し側で警告メールを返送するため。
            }
            catch (Exception e)
            {
                // Any other parse failure forwards the raw bytes to the administrator, and the
                // mail counts as handled.
                this.forwardMailToAdmin(mldb, rawmail, "電子メールを解析できません。フォーマットに誤りがある可能性があります。", e);
                return;
            }

            string mailAddressFrom = getMailFrom(mail);
            string mailAddressReplyTo = getMailReplyTo(mldb.BasicInfoDB, mail);
            string mailAddressReturnTo = getMailReturnPath(mldb.BasicInfoDB, mail);

            // All three addresses must be syntactically valid; otherwise the mail is dropped and,
            // with forwardignoremail, forwarded.
            if ((!RFC2822.ValidateMailAddress(mailAddressFrom)) ||
                (!RFC2822.ValidateMailAddress(mailAddressReplyTo)) ||
                (!RFC2822.ValidateMailAddress(mailAddressReturnTo)))
            {
                if (mldb.BasicInfoDB.YesNoProperty("forwardignoremail"))
                {
                    this.forwardMailToAdmin(mldb, rawmail, "From, Reply-To, Return-Pathのいずれかのヘッダーに記述された電子メールアドレスの書式を解釈できません。", null);
                }
                return;
            }

            if (mldb.IsIgnoreMailAddress(mailAddressFrom) ||
                mldb.IsIgnoreMailAddress(mailAddressReplyTo) ||
                mldb.IsIgnoreMailAddress(mailAddressReturnTo))
            {
                if (mldb.BasicInfoDB.YesNoProperty("forwardignoremail"))
                {
                    this.forwardMailToAdmin(mldb, rawmail, "From, Reply-To, Return-Pathのいずれかのヘッダーに無視指定の電子メールアドレスが記述されています。", null);
                }
                return;
            }

            //
            // リスト板から送信された自動返送メールは処理しない。
            //
            if (mail.Headers["List-Owner"].Length > 0)
            {
                // Matches the subjects that responceACommandMessage uses, but only when a
                // List-Owner header marks the mail as coming from a list server.
                if (MIME.DecodeMimeHeader(mail.Headers["Subject"]) == "AUTOMATIC REPLY" ||
                    MIME.DecodeMimeHeader(mail.Headers["Subject"]) == "FW: AUTOMATIC REPLY"
                    )
                {
                    // 無限ループするのでこのメールは無視する。
                    return;
                }
            }

            // Any of the three addresses belonging to the list itself or to a mail system stops
            // processing.
            if (isForwardMailToAdmin(mldb, mailAddressFrom) ||
                isForwardMailToAdmin(mldb, mailAddressReplyTo) ||
                isForwardMailToAdmin(mldb, mailAddressReturnTo))
            {
                // 無限ループするのでこのメールは配送しない。
                if (mldb.BasicInfoDB.YesNoProperty("forwardignoremail"))
                {
                    forwardMailToAdmin(mldb, rawmail, "リスト板の電子メールアドレスまたは電子メールサーバから送信された可能性のある電子メールです。" + crlf + "これらの電子メールは、電子メールの無限ループを防止するために処理対象としません。", null);
                }

                return;
            }

            // 通知コードへの返信の処理へ。
            int registeredNotify = mldb.delayedRequests.ExtractNotifyCode(mail.FirstTextBody, mldb.BasicInfoDB.IDName);

            // ExtractNotifyCode gives a negative value when the body holds no code for this list;
            // a non-negative one is handled as a confirmation reply and nothing else happens to
            // the mail.
            if (registeredNotify >= 0)
            {
                processRegisteredID(mldb, mail, mailAddressReplyTo, registeredNotify);
                return;
            }

            // 通知コードは無いが、[List-Tei*Request]指定があるかどうか？
            string receivedSubject = mail.Headers["Subject"];
            // Decoded so the token is found even in an encoded subject.
            receivedSubject = MIME.DecodeMimeHeader(receivedSubject);
            // A confirmation-subject reply without a usable code is answered with the invalid-code
            // message rather than posted.
            if (receivedSubject.IndexOf(specialConfirmationSubjectToken) >= 0)
            {
                invalidRegisterID(mldb, mail, mailAddressReplyTo, registeredNotify);
                return;
            }

            // True means the command path fully handled the mail.
            if (processCommandMail(mldb, mail, commandAddress))
            {
                return;
            }

            /*
             * 配送処理の前に、書き込み権限と事前チェックの確認を行う。
             */

            if (!mldb.IsPostableMember(mailAddressFrom))
            {
                // SENDPOSTABLEWARNMAILTOMLADMIN routes refused posts to the administrator with no
                // reply to the sender; otherwise the sender gets nopostablemail unless the port
                // disables permission notices.
                if (!mldb.BasicInfoDB.YesNoProperty("SENDPOSTABLEWARNMAILTOMLADMIN"))
                {
                    if (ContentsObj.OnePortDB.GetProperty("dontsendpermissionnotify").Trim().ToLower() != "true")
                    {
                        responceACommandMessage(this.ContentsObj.OnePortDB, mldb, mldb.BasicInfoDB.GetProperty("nopostablemail"), mail, mailAddressReplyTo);
                    }
                }
                else
                {
                    forwardMailToAdmin(mldb, rawmail, "書き込み権限を確認できない電子メールを受信しました。" + crlf +
                        "この電子メールはリスト板設定の" + crlf +
                        "「書き込み権限を確認できなかった受信電子メールをリスト板管理者にのみ送る」" + crlf +
                        "の指定により送信されています。送信者に対しては、エラー通知は返送されていません。", null);
                }
                return;
            }

            // Case-sensitive test on the top-level subtype only, so HTML inside a multipart mail
            // does not match here.
            if (mail.Headers.GetContentType().SubType == "html")
            {
                this.forwardMailToAdmin(mldb, rawmail, "シングルパートのHTMLメールはSPAMの可能性が高いため、全て管理者宛に転送します。", null);
                return;
            }

            if (isBeforeCheckRequiredMail(mldb, mail))
            {
                // Raw bytes are queued so the held mail can later be read again exactly as
                // received.
                pendQ.AddItem(rawmail, 0, rawmail.Length);
                notifyBeforeCheck(mldb, mail, "リスト板管理者の設定により事前チェックを必要とする電子メール", "リスト板管理者の設定により事前チェックを必要とする電子メール", String.Empty);

                return;
            }

            //
            // それ以外は通常の配送パスで処理される。
            //
            waitQ.AddItem(rawmail, 0, rawmail.Length);
            return;
        }

        /// <summary>
        /// Replies to an oversized mail without parsing its body: only headers are read, and the
        /// port's MAILSIZEWARNTEXT is followed by From, Date, Subject, Message-ID, the byte count
        /// and the current limit, sent to the Reply-To address.
        /// </summary>
        private void sendSizeWarn(ML4OneML mldb, byte[] mailImage)
        {
            MemoryStream ms = new MemoryStream(mailImage);
            // Header-only parse, so a large body is not decoded just to warn about it.
            TransferSafeInetMail tsm = TransferSafeInetMail.ParseHeaderOnly(ms, true);

            Verbose.WriteLine("Bad Size Mail From:{0}", tsm.Headers["From"]);
            Verbose.WriteLine("Bad Size Mail Subject:{0}", tsm.Headers["Subject"]);

            StringBuilder sb = new StringBuilder();
            sb.Append(ContentsObj.OnePortDB.GetProperty("MAILSIZEWARNTEXT"));
            sb.Append(crlf);

            sb.Append("From:");
            sb.Append(crlf);
            sb.Append(MIME.DecodeMimeHeader(tsm.Headers["From"]));
            sb.Append(crlf);

            sb.Append("Date:");
            sb.Append(crlf);
            sb.Append(tsm.Headers["Date"]);
            sb.Append(crlf);

            sb.Append("Subject:");
            sb.Append(crlf);
            sb.Append(MIME.DecodeMimeHeader(tsm.Headers["Subject"]));
            sb.Append(crlf);

            sb.Append("Message-ID:");
            sb.Append(crlf);
            sb.Append(tsm.Headers["Message-ID"]);
            sb.Append(crlf);

            sb.Append("この電子メールのサイズ (バイト数) :");
            sb.Append(crlf);
            sb.Append(mailImage.Length.ToString());
            sb.Append(crlf);

            sb.Append("受け付け可能な上限サイズ (バイト数):");
            sb.Append(crlf);
            // The limit is recomputed from the list and port settings.
            sb.Append(getMailSizeLimit(mldb).ToString());
            sb.Append(crlf);
            sb.Append(crlf);

            // The header-only mail is passed as the original for the digest; nothing is attached.
            this.responceACommandMessage(ContentsObj.OnePortDB, mldb, sb.ToString(), tsm,
                       String.Empty,
                       null,
                       getMailReplyTo(mldb.BasicInfoDB, tsm));
        }

        /// <summary>
        /// Replies to mail whose character set is not supported, attaching the raw mail as
        /// 'CharSetError' + timestamp + '.eml' and quoting the exception message after the port's
        /// CHARACTERCODEWARNTEXT.
        /// </summary>
        private void sendEncodingWarn(ML4OneML mldb, TransferSafeInetMail mail, byte[] mailImage, string exceptionMessage)
        {
            Verbose.WriteLine("Bad Encoding Mail From:{0}", mail.Headers["From"]);
            Verbose.WriteLine("Bad Encoding Mail Subject:{0}", mail.Headers["Subject"]);

            StringBuilder sb = new StringBuilder();
            sb.Append(ContentsObj.OnePortDB.GetProperty("CHARACTERCODEWARNTEXT"));
            sb.Append(crlf);
            sb.Append(crlf);
            sb.Append("例外情報:");
            sb.Append(crlf);
            sb.Append(exceptionMessage);
            sb.Append(crlf);

            this.responceACommandMessage(ContentsObj.OnePortDB, mldb, sb.ToString(), mail,
                DateTime.Now.ToString("'CharSetError'yyyyMMddHHmmss'.eml'"), mailImage,
                this.getMailReplyTo(mldb.BasicInfoDB, mail));
        }

        /// <summary>
        /// Same as sendEncodingWarn for an unsupported content transfer encoding, using
        /// TRANSFERENCODINGWARNTEXT and a 'TransferEncodingError' attachment name.
        /// </summary>
        private void sendTransferEncodingWarn(ML4OneML mldb, TransferSafeInetMail mail, byte[] mailImage, string exceptionMessage)
        {
            Verbose.WriteLine("Bad Encoding Mail From:{0}", mail.Headers["From"]);
            Verbose.WriteLine("Bad Encoding Mail Subject:{0}", mail.Headers["Subject"]);

            StringBuilder sb = new StringBuilder();
            sb.Append(ContentsObj.OnePortDB.GetProperty("TRANSFERENCODINGWARNTEXT"));
            sb.Append(crlf);
            sb.Append(crlf);
            sb.Append("例外情報:");
            sb.Append(crlf);
            sb.Append(exceptionMessage);
            sb.Append(crlf);

            this.responceACommandMessage(ContentsObj.OnePortDB, mldb, sb.ToString(), mail,
                DateTime.Now.ToString("'TransferEncodingError'yyyyMMddHHmmss'.eml'"), mailImage,
                getMailReplyTo(mldb.BasicInfoDB, mail));
        }

        /// <summary>
        /// Lists each empty POP setting on its own line and reports through errorReport, so the
        /// same gaps found every cycle are throttled to one mail per hundred repeats.
        /// </summary>
        private void reportPopInfoError(ML4OneML mldb, popInfo popinfo)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("POPサーバにアクセスする情報が不足しているため、アクセスを中止しました。"+crlf);
            sb.Append(crlf);
            sb.Append("リスト板名: " + mldb.BasicInfoDB.GetProperty("mlname") + crlf);

            if (popinfo.PopAccount == "")
            {
                sb.Append("理由: POPアカウントのユーザー名が指定されていません。"+crlf);
            }
            if (popinfo.PopPassword == "")
            {
                sb.Append("理由: POPアカウントのパスワードが指定されていません。" + crlf);
            }
            if (popinfo.PopServer == "")
            {
                sb.Append("理由: POPサーバーのホスト名が指定されていません。" + crlf);
            }
            errorReport(mldb, sb.ToString());
        }

        /// <summary>
        /// Downloads every message waiting in one POP mailbox into popQ and deletes it from the
        /// server. Each message is written to a temp file, closed, added to the queue and only then
        /// deleted, so a failure before deletion leaves it on the server. If the temp file vanished
        /// before AddItem, the server copy is still deleted before LTFatalErrorException ends the
        /// loop. The connection is closed in every case.
        /// </summary>
        private void pollPop(ML4OneML mldb, MyInputQueue popQ, popInfo popinfo)
        {
            // Checked before connecting, so incomplete settings never reach the server.
            if (popinfo.PopAccount == "" || popinfo.PopPassword == "" || popinfo.PopServer == "")
            {
                reportPopInfoError(mldb, popinfo);
                return;
            }

            Pop pop = new Pop();
            try
            {
                Verbose.WriteLine("Try to connect POP Server: {0}", popinfo.PopServer);
                // Port 110 is fixed; the timeout comes from the port database.
                pop.connect(popinfo.PopServer, 110, ContentsObj.OnePortDB.MailServerTimeout());
                Verbose.WriteLine("POP Server connected, try to authenticate: {0}", popinfo.PopAccount);
                pop.authenticate(popinfo.PopAccount, popinfo.PopPassword);
                Verbose.WriteLine("POP Sever authenticated");
                // The count is read once; mail arriving during the loop waits for the next cycle.
                int numOfMails = pop.numberOfMails();
                Verbose.WriteLine("{0} mail(s) are waiting in POP Server.", numOfMails);
                FileNotFoundException maybeFileNotFoundException = null;

                int n = 0;

                while (n < numOfMails)
                {
                    Verbose.WriteLine("Downloading mail, ID={0}", n);
                    using (MyInputQueueTempFile tempFile = popQ.CreateTempFile())
                    {
                        // The stream is closed in finally, so the file is complete and released
                        // before popQ.AddItem takes it.
                        FileStream fileToSave = new FileStreamWithWait(
                            tempFile.FullPath,
                            FileMode.Create, FileAccess.Write, FileShare.None).BaseStream;
                        try
                        {
                            pop.getMail(n, fileToSave);
                        }
                        finally
                        {
                            fileToSave.Close();
                        }
                        try
                        {
                            popQ.AddItem(tempFile);
                        }
                        catch (FileNotFoundException e)
                        {
                            maybeFileNotFoundException = e;
                        }
                    }

                    Verbose.WriteLine("Deleteing mail, ID={0}", n);
                    // A failed delete is only logged.
                    bool deleted = pop.deleteMail(n);
                    if (!deleted)
                    {
                        Verbose.WriteLine("Warning, not found a mail to delete. ID={0}", n);
                    }

                    if (maybeFileNotFoundException != null)
                    {
                        throw new LTFatalErrorException(
                            "受信したメールを格納したファイル " + maybeFileNotFoundException.FileName +
                            "が消滅しました。ウィルスチェックソフトなどが削除した可能性があります。そのようなソフトウェアを使用している場合は、使用しているソフトウェアのログなどをご確認下さい。",
                            maybeFileNotFoundException);
                    }

                    n++;
                }
            }
            finally
            {
                pop.disconnect();
            }
        }

        /// <summary>
        /// Parses raw bytes and normalises headers: X-UIDL, x-sender and x-receiver are dropped,
        /// and a Date that RFC2822 cannot parse is replaced with the current time.
        /// </summary>
        public static TransferSafeInetMail GetTransferSafeInetMailFromByteArray(byte[] ar)
        {
            MemoryStream ms = new MemoryStream(ar);
            TransferSafeInetMail tsm = TransferSafeInetMail.Parse(ms, true);

            tsm.Headers.Remove("X-UIDL");
            tsm.Headers.Remove("x-sender");
            tsm.Headers.Remove("x-receiver");

            try
            {
                // Called only to test the Date; the parsed value is discarded.
                RFC2822.getDateFromMailDate(tsm.Headers["Date"]);
            }
            catch (FormatException)
            {
                tsm.Headers.Replace("Date", RFC2822.createMailDateFromDate(DateTime.Now));
            }

            return tsm;
        }

        /// <summary>
        /// Parses the port-wide emaillimitsize with LongIntegerWithUnit; bad text becomes a
        /// FormatException naming the server administrator to contact.
        /// </summary>
        private int getMailSizeLimitFromSystemSettings()
        {
            string mailSizeString = ContentsObj.OnePortDB.GetProperty("emaillimitsize");
            long ret = 0;
            try
            {
                ret = LongIntegerWithUnit.Parse(mailSizeString);
            }
            catch (FormatException e)
            {
                throw new FormatException(
                    mailSizeString + "は受け付ける最大電子メールサイズの指定としては不適当な文字列です。" + crlf +
                    "受け付ける最大電子メールサイズの指定機能は動作していません。" + crlf +
                    "この機能は、サーバ管理者により設定されます。" + crlf +
                    "不明の点はサーバ管理者 (" + ContentsObj.OnePortDB.GetSuperAdminIDAndPassword().ID + ") にお問い合わせ下さい。" + crlf,
                    e);
            }

            // Narrowed from long to int for comparison with byte-array lengths.
            return (int)ret;
        }


        /// <summary>
        /// The list's own limit; a blank setting means the list sets none and 0 is returned, which
        /// getMailSizeLimit reads as using the port limit.
        /// </summary>
        private int getMailSizeLimitFromMLSettings(ML4OneML mldb)
        {
            string mailSizeString = mldb.BasicInfoDB.GetProperty("emaillimitsize");

            if (mailSizeString.Trim().Length == 0)
            {
                return 0;
            }

            long ret = 0;
            try
            {
                ret = LongIntegerWithUnit.Parse(mailSizeString);
            }
            catch (FormatException e)
            {
                // リスト板管理者の設定を元に説明文章を表記する。
                throw new FormatException(
                    mailSizeString + "は受け付ける最大電子メールサイズの指定としては不適当な文字列です。" + crlf +
                    "受け付ける最大電子メールサイズの指定機能は動作していません。" + crlf +
                    "この機能は、リスト板管理者により設定されます。" + crlf +
                    "不明の点はリスト板管理者 (" + mldb.BasicInfoDB.GetProperty("mladmin") + ") にお問い合わせ下さい。" + crlf,
                    e);
            }

            return (int)ret;
        }

        /// <summary>
        /// Trace: list 300000 and port 1000000 give 300000; list 0 gives 1000000; list 2000000
        /// gives 1000000, so a list can only tighten the port limit.
        /// </summary>
        private int getMailSizeLimit(ML4OneML mldb)
        {
            int mlLimit = this.getMailSizeLimitFromMLSettings(mldb);
            // Both settings are parsed on every call, so a bad port value makes every size check
            // throw.
            int systemLimit = this.getMailSizeLimitFromSystemSettings();
            if (mlLimit == 0)
            {
                return systemLimit;
            }

            return Math.Min(mlLimit, systemLimit);
        }

        /// <summary>
        /// A mail exactly at the limit is accepted.
        /// </summary>
        private bool isMailSizeOver(ML4OneML mldb, int mailSize)
        {
            return mailSize > getMailSizeLimit(mldb);
        }

        /// <summary>
        /// Processes every item of one inbound queue in ID order. Oversized mail gets a size
        /// warning; the rest is logged to the inbox and sorted by processAMailSub. An unsupported
        /// charset or transfer encoding triggers a warning with the raw mail attached. Each handled
        /// item is removed, but any other exception leaves the current item queued and ends the
        /// pass, so it is tried again next cycle.
        /// </summary>
        private void checkMailsForDelivery(ML4OneML mldb, MyInputQueue popQ, MyInputQueue waitQ, MyInputQueue pendQ, popInfo popinfo)
        {
            // A negative minimum ID means the queue is empty.
            if (popQ.GetMinID() < 0)
            {
                return;
            }

            // GetMaxID is read again on every iteration.
            for (int id = popQ.GetMinID(); id <= popQ.GetMaxID(); id++)
            {
                Verbose.WriteLine("Prcoessing Mail in popQ ID={0}", id);
                byte[] oneMail = popQ.getItem(id);

                // Gaps in the ID range read as null and are skipped.
                if (oneMail != null)
                {
                    if (isMailSizeOver(mldb, oneMail.Length))
                    {
                        try
                        {
                            // サイズ超過のメールは送信者に返送する。
                            sendSizeWarn(mldb, oneMail);
                        }
                        finally
                        {
                            // Removal is in finally, so a warning that throws still removes the
                            // oversized mail, while the exception propagates.
                            popQ.RemoveItem(id);
                            Verbose.WriteLine("Size warning mail was returned. Deleted from queue, ID={0}", id);
                        }
                        continue;
                    }
                    // Logged before parsing, so even mail that fails to parse appears in the inbox
                    // log.
                    popinfo.AppendInbox(oneMail);

                    // The parsed form feeds both processAMailSub and the warning replies.
                    TransferSafeInetMail tsm = GetTransferSafeInetMailFromByteArray(oneMail);
                    Verbose.WriteLine("Processing Mail From:{0}", tsm.Headers["From"]);
                    Verbose.WriteLine("Processing Mail Subject:{0}", tsm.Headers["Subject"]);
                    try
                    {
                        // The popinfo type tells processAMailSub whether the mail came from the
                        // command mailbox.
                        processAMailSub(mldb, oneMail, tsm, waitQ, pendQ, popinfo is commandPopInfo);
                    }
                    catch (NotSupportedException e)
                    {
                        try
                        {
                            sendEncodingWarn(mldb, tsm, oneMail, e.Message);
                        }
                        finally
                        {
                            popQ.RemoveItem(id);
                            Verbose.WriteLine("Encoding warning mail was returned. Deleted from queue, ID={0}", id);
                        }
                        continue;
                    }
                    catch (NotSupportedContentTransferEncodingException e)
                    {
                        try
                        {
                            sendTransferEncodingWarn(mldb, tsm, oneMail, e.Message);
                        }
                        finally
                        {
                            popQ.RemoveItem(id);
                            Verbose.WriteLine("Transfer Encoding warning mail was returned. Deleted from queue, ID={0}", id);
                        }
                        continue;
                    }

                    // Reached after normal sorting, including mail that was dropped, answered or
                    // forwarded.
                    popQ.RemoveItem(id);
                    Verbose.WriteLine("All Done. Deleted from queue, ID={0}", id);
                }
            }
        }

        /// <summary>
        /// Delivers each waitQ item in ID order via deliveryAMail. When SMTP fails fatally the mail
        /// moves to pendQ, the administrator and sender are notified, and the pass stops, leaving
        /// later items for the next cycle. Other exceptions propagate with the current item still
        /// queued.
        /// </summary>
        private void sendMailsForDelivery(ML4OneML mldb, MyInputQueue waitQ, MyInputQueue pendQ)
        {
            if (waitQ.GetMinID() < 0)
            {
                return;
            }
            for (int id = waitQ.GetMinID(); id <= waitQ.GetMaxID(); id++)
            {
                Verbose.WriteLine("sendMailsForDelivery ID={0}", id);
                byte[] oneMail = waitQ.getItem(id);
                if (oneMail != null)
                {
                    TransferSafeInetMail tsm = GetTransferSafeInetMailFromByteArray(oneMail);
                    // A parse exception here is not caught, so the item stays in waitQ and the
                    // pass ends.
                    InetMail mail = tsm.ToInetMail();

                    string mailAddressFrom = this.getMailFrom(mail);
                    // The return-path address is what deliveryAMail replies to when posting rights
                    // are refused.
                    string mailAddressReturnPath = this.getMailReturnPath(mldb.BasicInfoDB, mail);

                    try
                    {
                        deliveryAMail(mldb, mailAddressFrom, mailAddressReturnPath, mail);
                    }
                    catch (FatalMultiSmtpSendException e)
                    {
                        // Added to pendQ before removal from waitQ, so the mail is never in
                        // neither queue.
                        pendQ.AddItem(oneMail, 0, oneMail.Length);
                        waitQ.RemoveItem(id);

                        // 送信処理に失敗したメールは事前チェック待ちに移し、管理者と送信者に通知する。
                        notifyBeforeCheck(mldb, mail,
                            // AdminReport
                            "SMTPサーバがメールを受け付けないため。" + crlf +
                            "SMTPサーバの容量不足の場合は容量を確保した後に配送を承認して下さい。" + crlf +
                            "SMTPサーバの容量制限を超える大きなメールの場合は、制限を緩和するか、" + crlf +
                            "削除して送信者にその旨連絡する必要があります。" + crlf +
                            "特に理由が見あたらない場合は、時間を置いてから、配送を承認してみて下さい。" + crlf +
                            crlf +
                            "ご注意" + crlf +
                            "既にSMTPサーバがメールを正規に受け付けた後で何らかのエラーが発生した場合、" + crlf +
                            "リスト板メンバーにメールが送付されているにもかかわらず、このメールが管理者" + crlf +
                            "宛に送付される場合があります。" + crlf +
                            "この場合、配送処理は完了しないことにご注意下さい。" + crlf +
                            "全ての送付対象のメンバーに送付されていない可能性や、過去メッセージ閲覧への" + crlf +
                            "登録が完了していない可能性があります。" + crlf +
                            "また同じメッセージ番号が、その後に正規に配送処理される別のメッセージに割り" + crlf +
                            "当てられる場合もあります。この問題を解消するには、配送を承認し、再度問題となったメールを配送させます。" + crlf,
                            // SenderReport
                            "SMTPサーバがメールを受け付けないため。" + crlf +
                            "このメールは、技術的な理由により送信されています。" + crlf +
                            "SMTPサーバは容量不足、容量制限、その他の技術的理由により、電子メールを" + crlf +
                            "受け付けない場合があります。" + crlf +
                            "この問題への対処は、リスト板管理者によって行われます。" + crlf +
                            "質問等はリスト板管理者にお問い合わせ下さい。" + crlf,
                            (e).ToString());

                        Verbose.WriteLine(
                            "Falat MultiSmtp case detected. Deleted from queue, ID={0}, and move to pendQ", id);
                        break;
                    }

                    waitQ.RemoveItem(id);
                    Verbose.WriteLine("sendMailsForDelivery Done. Deleted from queue, ID={0}", id);
                }
            }
        }

        /// <summary>
        /// One cycle for one mailbox of a list: its own inbound queue plus the list's shared waitQ
        /// and pendQ, worked in the order fetch, sort, send. Because waitQ is shared, the
        /// command-mailbox pass also delivers anything still waiting there.
        /// </summary>
        private void deliverySub(ML4OneML mldb, popInfo popinfo)
        {
            Verbose.WriteLine("### Starting delivery of {0} ###", mldb.BasicInfoDB.IDName);

            // Queues are keyed by base directory, list ID and extension, so each list has its own
            // set of files.
            MyInputQueue popQ = new MyInputQueue(FileLayout.BaseDirectory,
                mldb.BasicInfoDB.IDName, popinfo.SpecialExt);
            MyInputQueue waitQ = new MyInputQueue(FileLayout.BaseDirectory,
                mldb.BasicInfoDB.IDName, waitQExt);
            MyInputQueue pendQ = new MyInputQueue(FileLayout.BaseDirectory,
                mldb.BasicInfoDB.IDName, pendQExt);

            this.pollPop(mldb, popQ, popinfo);
            this.checkMailsForDelivery(mldb, popQ, waitQ, pendQ, popinfo);
            this.sendMailsForDelivery(mldb, waitQ, pendQ);
        }

        /// <summary>
        /// keeplogsize, with units, bounds the access, command inbox, inbox and etc outbox logs; a
        /// bad value throws, and DeliveryByContents then records the list as failed.
        /// </summary>
        private void BackupAndRemoveLogs(ML4OneML mldb)
        {
            bool autoremoveoldlogs = mldb.BasicInfoDB.YesNoProperty("autoremoveoldlogs");

            string keepDataSize = mldb.BasicInfoDB.GetProperty("keeplogsize");
            long maxDataSize = 0;
            try
            {
                maxDataSize = LongIntegerWithUnit.Parse(keepDataSize);
            }
            catch (FormatException e)
            {
                throw new FormatException(keepDataSize + "は各種ログの保存サイズの指定としては不適当な文字列です。" + crlf
                    + "このリスト板に対する各種のログのバックアップおよび削除機能は動作していません。" + crlf,
                    e);
            }
            LogBackupManager.BackupAndRemoveLogs(mldb.FileLayout.GetAccessLogFileName(), autoremoveoldlogs, maxDataSize);
            LogBackupManager.BackupAndRemoveLogs(mldb.FileLayout.GetCmdInboxFileName(), autoremoveoldlogs, maxDataSize);
            LogBackupManager.BackupAndRemoveLogs(mldb.FileLayout.GetInboxFileName(), autoremoveoldlogs, maxDataSize);
            LogBackupManager.BackupAndRemoveLogs(mldb.FileLayout.GetEtcOutboxFileName(), autoremoveoldlogs, maxDataSize);
        }

        /// <summary>
        /// keepoutboxsize is parsed as a plain integer, without the units accepted for log sizes,
        /// and passed to the outbox trimming.
        /// </summary>
        private void RemoveOutboxs(ML4OneML mldb)
        {
            string keepMaxDataSize = mldb.BasicInfoDB.GetProperty("keepoutboxsize");
            int maxDataSize = 0;
            try
            {
                maxDataSize = Int32.Parse(keepMaxDataSize);
            }
            catch (FormatException e)
            {
                throw new FormatException(keepMaxDataSize + "は《古くなったメッセージの保存サイズ》の指定としては不適当な文字列です。" + crlf
                    + "このリスト板に対する古くなったメッセージの自動削除機能は動作していません。" + crlf,
                    e);
            }
            mldb.Log.RemoveOutboxAutomatic(maxDataSize);
        }

        /// <summary>
        /// Runs a full cycle for one list unless suspended: posting mailbox, then the command
        /// mailbox when separate, pending requests, log backup and optional outbox trimming. An
        /// exception at any step skips the later ones for this list.
        /// </summary>
        private void delivery(ML4OneML mldb)
        {
            if (mldb.BasicInfoDB.YesNoProperty("suspendml"))
            {
                Verbose.WriteLine("### {0} suspended ###", mldb.BasicInfoDB.IDName);
                return;
            }

            // A fresh normalPopInfo each cycle reads the credentials again.
            deliverySub(mldb, new normalPopInfo(mldb));
            if (mldb.BasicInfoDB.YesNoProperty("separatecommandaddresss"))
            {
                deliverySub(mldb, new commandPopInfo(mldb));
            }

            mldb.delayedRequests.PollItems();

            BackupAndRemoveLogs(mldb);
            if (mldb.BasicInfoDB.YesNoProperty("autoremoveoldoutboxs"))
            {
                RemoveOutboxs(mldb);
            }
        }

        /// <summary>
        /// Same log backup for the port-wide logs that belong to no list, using the port database's
        /// settings.
        /// </summary>
        private void BackupAndRemoveLogsForServer()
        {
            bool autoremoveoldlogs = this.ContentsObj.OnePortDB.YesNoProperty("autoremoveoldlogs");
            string keepDataSize = ContentsObj.OnePortDB.GetProperty("keeplogsize");
            long maxDataSize = 0;
            try
            {
                maxDataSize = LongIntegerWithUnit.Parse(keepDataSize);
            }
            catch (FormatException e)
            {
                throw new FormatException(keepDataSize + "は各種ログの保存サイズの指定としては不適当な文字列です。" + crlf
                    + "どのリスト板にも属さない各種のログのバックアップおよび削除機能は動作していません。" + crlf,
                    e);
            }
            LogBackupManager.BackupAndRemoveLogs(FileLayout.GetOtherAccessLogFileName(), autoremoveoldlogs, maxDataSize);
            LogBackupManager.BackupAndRemoveLogs(FileLayout.GetOtherEtcOutboxFileName(), autoremoveoldlogs, maxDataSize);

        }

        /// <summary>
        /// Only sets a flag; the next DeliveryByContents cycle rebuilds the logs instead of
        /// delivering, then clears it.
        /// </summary>
        public void RequestReCreateLogs()
        {
            requestedReCreateLogs = true;
        }

        bool requestedReCreateLogs = false;

        /// <summary>
        /// True from the request until that rebuild cycle ends.
        /// </summary>
        public bool IsMaintenanceMode { get { return requestedReCreateLogs; } }

        /// <summary>
        /// Puts the HTTP server in maintenance mode, waits ten seconds, then rebuilds each list's
        /// message log from its outbox files found by wildcard in the base directory. The first
        /// exception skips the remaining lists and is mailed to the server administrator;
        /// maintenance mode ends in every case.
        /// </summary>
        private void reCreateLogs()
        {
            httpd.StartMaintenanceMode(maintainMessage);
            try
            {
                // new TimeSpan(0, 0, 10) is ten seconds; an interrupt only shortens the wait.
                Thread.Sleep(new TimeSpan(0, 0, 10));
            }
            catch (ThreadInterruptedException)
            {
                // スリープ中に割り込まれた。
            }

            try
            {
                foreach (ML4OneML mldb in ContentsObj)
                {
                    // Only the file-name part of the wildcard is used, searched in the Contents
                    // base directory.
                    string[] outboxFileNames =
                        Directory.GetFiles(
                        ContentsObj.FileLayout.BaseDirectory,
                        Path.GetFileName(mldb.FileLayout.GetAllOutboxFileNameWildcard()));
                    mldb.Log.ReCreateLogs(mldb.BasicInfoDB.IDName, outboxFileNames);
                }
            }
            catch (Exception e)
            {
                serverErrorManager.SendAMessage(
                    ContentsObj.OnePortDB,
                    "List-Tei Server Manager Error Report",
                    maintainErrorMessage + (e).ToString(),
                    false,
                    false);
            }
            finally
            {
                httpd.EndMaintenanceMode();
            }
        }

        /// <summary>
        /// One polling cycle for the whole port. It stops early for the beta cutoff or a critically
        /// full drive, reporting the latter, or runs a requested log rebuild instead of delivery.
        /// Otherwise every list is delivered independently, failures are recorded without stopping
        /// the loop, then the port logs are backed up and one report lists failed lists, port-level
        /// exceptions and errors met while reporting.
        /// </summary>
        public void DeliveryByContents()
        {
            if (isTimeTrapped())
            {
                FatalErrorManager.Report("Beta test was over. Thank you for your help to List-Tei!");
                return;
            }

            // HDD容量不足の時は配送処理をしない。
            if (IsFatalLowDiskSpace())
            {
                // Built for the server administrator; if sending it fails, both the send error and
                // this text go to FatalErrorManager.
                StringBuilder sb = new StringBuilder();
                sb.Append("　これは、りすと亭サーバよりサーバ管理者宛に自動送信されるエラーレポートです。" + crlf);
                sb.Append(crlf);
                sb.Append("　りすと亭の配信動作が停止されています。" + crlf);
                sb.Append(crlf);
                sb.Append("理由: りすと亭が情報を記録するドライブの残り容量が少ないため。" + crlf);
                sb.Append("ドライブ: " + fileLayout.BaseDrive + crlf);
                sb.Append("残り容量: " + DiskChecker.GetFreeBytes(fileLayout.BaseDrive).ToString() + "バイト" + crlf);
                sb.Append(crlf);
                sb.Append("　動作を再開させるには、空き容量を増やしてください。" + crlf);
                sb.Append("　" + fatalLowDiskSpaceBytes.ToString() + "バイト以上の空き容量が必要です。" + crlf);

                try
                {
                    serverErrorManager.SendAMessage(
                        ContentsObj.OnePortDB,
                        "List-Tei Server Manager Error Report",
                        sb.ToString(),
                        IsFatalLowDiskSpace(),
                        true);
                }
                catch (Exception e)
                {
                    // 報告メールを送信できない場合は、エラーとして記録する。
                    FatalErrorManager.Report(e.ToString());
                    FatalErrorManager.Report(sb.ToString());
                }

                return;
            }
            // Reached only with enough free space.
            serverErrorManager.ClearDiskLowState();

            if (requestedReCreateLogs)
            {
                try
                {
                    this.reCreateLogs();
                }
                finally
                {
                    // The flag is cleared in finally, so a failed rebuild is not repeated every
                    // cycle.
                    requestedReCreateLogs = false;
                }
                return;
            }

            StringBuilder sbGeneralException = new StringBuilder();
            // Records each list as succeeded or failed with its exception, for the report after
            // the loop.
            ServerErrorRecorder deliveredMonitor = new ServerErrorRecorder();

            foreach (ML4OneML mldb in ContentsObj)
            {
                try
                {
                    this.delivery(mldb);
                    deliveredMonitor.SetSucceeded(mldb);
                }
                catch (Exception e)
                {
                    deliveredMonitor.SetException(mldb, e);
                    // dontsendexceptionnotify equal to true, ignoring case and surrounding spaces,
                    // suppresses the per-list mail, but the failure is still recorded for the
                    // server report.
                    if (this.ContentsObj.OnePortDB.GetProperty("dontsendexceptionnotify").Trim().ToLower() != "true")
                    {
                        try
                        {
                            errorReport(mldb, e.ToString());
                        }
                        catch (Exception eInGeneralbugtracker)
                        {
                            // Errors while reporting are gathered and added to the server report
                            // as additional exception information.
                            sbGeneralException.Append(eInGeneralbugtracker.ToString());
                            sbGeneralException.Append(crlf + crlf);
                        }
                    }
                }
            }

            {
                ArrayList serverExceptions = new ArrayList();

                try
                {
                    // Only a FormatException from the size setting is collected; any other
                    // exception leaves DeliveryByContents and reaches the handler in run.
                    BackupAndRemoveLogsForServer();
                }
                catch (FormatException e)
                {
                    serverExceptions.Add(e);
                }


                // 配信処理が完了できなかったリスト板をサーバ管理者に報告する。
                ArrayList failedDeliveredML = new ArrayList();
                // Scans Contents again and collects every list for which the recorder does not
                // report success.
                foreach (ML4OneML mldb in ContentsObj)
                {
                    if (!deliveredMonitor.IsSucceeded(mldb))
                    {
                        failedDeliveredML.Add(mldb);
                    }
                }

                // No report mail is sent when no list failed and the port log backup raised
                // nothing.
                if (failedDeliveredML.Count > 0 || serverExceptions.Count > 0)
                {
                    StringBuilder reportMessageBuilder = new StringBuilder();
                    reportMessageBuilder.Append("　これは、りすと亭サーバよりサーバ管理者宛に自動送信されるエラーレポートです。" + crlf);
                    reportMessageBuilder.Append("　繰り返し同じエラーが報告される場合は、原因を調べ解消する必要があります。" + crlf);

                    if (serverExceptions.Count > 0)
                    {
                        reportMessageBuilder.Append(crlf);
                        reportMessageBuilder.Append("どのリスト板にも属さない例外情報:" + crlf);
                        foreach (Exception e in serverExceptions)
                        {
                            reportMessageBuilder.Append(e.ToString());
                            reportMessageBuilder.Append(crlf);
                        }
                    }

                    if (failedDeliveredML.Count > 0)
                    {
                        reportMessageBuilder.Append(crlf);
                        reportMessageBuilder.Append("正常に配信処理が完了できなかったリスト板のリスト:" + crlf);
                        foreach (ML4OneML mldb in failedDeliveredML)
                        {
                            reportMessageBuilder.Append(mldb.BasicInfoDB.GetProperty("MLNAME"));
                            reportMessageBuilder.Append(" (" + mldb.BasicInfoDB.IDName);
                            reportMessageBuilder.Append(")" + crlf);
                        }
                        reportMessageBuilder.Append(crlf);
                        reportMessageBuilder.Append("例外情報" + crlf);
                        reportMessageBuilder.Append(deliveredMonitor.GetExceptionReport());
                    }
                    if (sbGeneralException.Length > 0)
                    {
                        reportMessageBuilder.Append(crlf);
                        reportMessageBuilder.Append("追加例外情報" + crlf);
                        reportMessageBuilder.Append(sbGeneralException.ToString());
                    }

                    try
                    {
                        serverErrorManager.SendAMessage(
                            ContentsObj.OnePortDB,
                            "List-Tei Server Manager Error Report",
                            reportMessageBuilder.ToString(),
                            IsFatalLowDiskSpace(),
                            false);
                    }
                    catch (Exception e)
                    {
                        FatalErrorManager.Report(e.ToString());
                        FatalErrorManager.Report(reportMessageBuilder.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// PollingInterval is in minutes, at least 1. Trace: 5 gives 5 × 60 × 1000 = 300000 ms, and
        /// 0 or a negative value gives one minute.
        /// </summary>
        TimeSpan getIntervalSpan()
        {
            int pollInterval = Math.Max(1, ContentsObj.OnePortDB.PollingInterval());
            return new TimeSpan(TimeSpan.TicksPerMillisecond * pollInterval * (60 * 1000));
        }

        /// <summary>
        /// Delivery thread body: runs a cycle, sleeps one interval and repeats. A
        /// ThreadInterruptedException reaching this level ends the loop, which is how stopServer's
        /// interrupt is meant to stop it; any other exception is reported and followed by a normal
        /// sleep, so a failing cycle does not spin.
        /// </summary>
        public void run()
        {
            while (true)
            {
                // どんなエラーが起こっても配送ループは止めない。
                try
                {
                    try
                    {
                        DeliveryByContents();
                        Thread.Sleep(getIntervalSpan());
                    }
                    catch (ThreadInterruptedException e)
                    {
                        Verbose.WriteLine(e);
                        break;
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        // Reporting itself may throw; that is swallowed so the loop keeps running.
                        FatalErrorManager.Report("Encounted exception in delivery loop: " + e.ToString());
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        Thread.Sleep(getIntervalSpan());
                    }
                    catch (ThreadInterruptedException ie)
                    {
                        Verbose.WriteLine(ie);
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Finds the running instance for a port; the Hashtable indexer yields null for a missing
        /// key, which becomes an LTArgumentException with a message.
        /// </summary>
        static public MLBody GetByPortNumber(int port)
        {
            MLBody body = (MLBody)ml3bodyTable[port];
            if (body == null)
            {
                throw new LTArgumentException("ポート番号 " + port.ToString() + "は存在しないか、起動されていません。");
            }
            return body;
        }

        /// <summary>
        /// Production constructor: no www directory and non-testing mode, so the delivery thread
        /// and HTTP server start.
        /// </summary>
        public MLBody(string paramDirectory, string dataRootDirectory, int port) : this(paramDirectory, dataRootDirectory, string.Empty, port, true)
        {
        }

        /// <summary>
        /// Logs that the configured registration number is invalid and points to the readme listed
        /// in the start menu.
        /// </summary>
        void BadRegistNumberError(int port)
        {
            FatalErrorManager.Report("ポート番号 " + port.ToString() + " に設定されたレジスト番号が正しくありません。" + crlf +
                "りすと亭の機能は有効ではありません。" + crlf +
                "もし、正しい番号が設定されているにも関わらずこのメッセージを受け取った場合は、" + crlf +
                "りすと亭V4 Readme File(ListTeiV4.html)ファイルをご覧下さい。" + crlf +
                "このファイルはスタートメニューに「初めてにお読み下さい」という名前で登録されて" + crlf +
                "います。" + crlf);
        }

        /// <summary>
        /// Builds the port's layout, port database and Contents, then checks registration: a bad
        /// number or an expired beta is reported and the constructor returns before the thread,
        /// HTTP server and table entry exist. Otherwise, in non-testing mode, the delivery thread
        /// starts before the HTTP server is built, and the instance is registered under its port
        /// last.
        /// </summary>
        public MLBody(string paramDirectory, string dataRootDirectory, string wwwDirectory, int port, bool nonTestingMode)
        {
            fileLayout =
                new FileLayoutManagerForPort(paramDirectory);
            fileLayoutForInstalled =
                new FileLayoutManagerForInstalled(dataRootDirectory, string.Empty);

            // The port database receives the port layout and the installed base directory.
            OnePortDataBase opdb = new OnePortDataBase(port, fileLayout, fileLayoutForInstalled.BaseDirectory);
            this.ContentsObj = new Contents(opdb, paramDirectory, fileLayoutForInstalled.BaseDirectory);

            // Set before the thread starts, since delivery reads the flag for numbering and trial
            // notices.
            updateRegistFlag();

            if (isBadRegistNumberRegisted())
            {
                BadRegistNumberError(port);
                return;
            }

            if (isTimeTrapped())
            {
                FatalErrorManager.Report("りすと亭のベータテストは終了しました。ご協力を感謝いたします。");
                return;
            }

            if (nonTestingMode)
            {
                Verbose.WriteLine("Starting Delivery Thread");
                // Started before the HTTP server exists, so the first cycle can run while the
                // server is still being built.
                deliveryThread = new Thread(new ThreadStart(run));
                deliveryThread.Start();
            }

            MimeTypeTable mimeTypeTable =
                new MimeTypeTable(fileLayoutForInstalled.GetMimeTypeFileName());
            LTManual manual = new LTManual(
                fileLayoutForInstalled.GetWWWDirectory());
            // The HTTP environment routes access logging back to writeAccessLogEntry and uses
            // macros bound to this instance.
            HttpdEnvironment httpdEnvironment = new HttpdEnvironment(this, port, new HTMLMacros(this, manual),
                new WriteAccessLogEntry(writeAccessLogEntry),
                fileLayoutForInstalled.GetWWWDirectory(),
                "Server: " + MagicNumbers.MyName,
                mimeTypeTable);
            if (nonTestingMode)
            {
                httpd = new Httpd(httpdEnvironment);
            }
            // Hashtable.Add throws ArgumentException if another instance already holds this port.
            ml3bodyTable.Add(port, this);
        }
        /// <summary>
        /// Stops the HTTP server, ignoring its errors, interrupts the delivery thread and waits in
        /// one-second steps until it is no longer alive, then removes the port entry from the
        /// static table.
        /// </summary>
        public void stopServer()
        {
            if (httpd != null)
            {
                try
                {
                    httpd.StopAll();
                }
                catch (Exception) { }
            }

            if (deliveryThread != null)
            {
                deliveryThread.Interrupt();
                while (true)
                {
                    if (!deliveryThread.IsAlive)
                    {
                        break;
                    }
                    try
                    {
                        Thread.Sleep(new TimeSpan(TimeSpan.TicksPerMillisecond * 1000));
                    }
                    catch (ThreadInterruptedException e)
                    {
                        Verbose.WriteLine(e);
                    }
                }
            }

            try
            {
                // Removed by the port stored in the port database; any error is ignored.
                ml3bodyTable.Remove(this.ContentsObj.OnePortDB.Port);
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Appends one ASCII line to the port-wide access log under a lock on ContentsObj, so
        /// writers in this instance do not interleave; the stream is closed even if the write
        /// fails.
        /// </summary>
        public void appendOtherAccessLog(string line)
        {
            lock (this.ContentsObj)
            {
                FileStreamWithWait fws =
                    new FileStreamWithWait(
                    fileLayout.GetOtherAccessLogFileName(),
                    FileMode.Append, FileAccess.Write, FileShare.None);
                try
                {
                    StreamWriter sw =
                        new StreamWriter(fws.BaseStream, System.Text.Encoding.ASCII);
                    sw.WriteLine(line);
                    sw.Close();
                }
                finally
                {
                    fws.BaseStream.Close();
                }
            }
        }

        /// <summary>
        /// Access-log callback given to the HTTP server. It builds a Common Log Format line,
        /// appends it to the list's log when the request parameters resolve to a list, and always
        /// to the port-wide log. Nothing is written while the drive is critically full, and I/O
        /// failures are reported rather than thrown.
        /// </summary>
        public void writeAccessLogEntry(string hostName,
            string rfc931,
            string userName,
            string dateTime,
            string Request,
            int httpStatus,
            int contentLength,
            Hashtable @params)
        {
            if (this.IsFatalLowDiskSpace())
            {
                return;
            }

            try
            {
                string contentLengthField = "-";
                // A negative length is written as '-'. Trace: status 200 with length 512 ends the
                // line '200 512', with length -1 it ends '200 -'.
                if (contentLength >= 0)
                {
                    contentLengthField = "" + contentLength;
                }

                string line = hostName + " " + rfc931 + " " + userName + " " + dateTime + " \"" +
                    Request + "\" " + httpStatus + " " + contentLengthField;

                // Lookup uses MLID and URL-HOST-NAME, so a list not served on the requested host
                // gets no list-level entry.
                ML4OneML mldb = GetOneML(@params);
                if (mldb != null)
                {
                    mldb.AppendAccessLog(line);
                }
                // The port-wide log receives every request, with or without a list.
                appendOtherAccessLog(line);
            }
            catch (IOException e)
            {
                FatalErrorManager.Report("writeAccessLogEntry failed. アクセスログが書き込めません。");
                Verbose.WriteLine(e);
            }
        }

    }
}
