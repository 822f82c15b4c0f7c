/*
 * Holds the system-wide settings for one port, read through a UIDB from the system definition file
 * that the FileLayoutManagerForPort locates, checked against systemdef.uischema. It gives typed
 * access to the polling interval, session limit, timeouts, super admin credentials, SMTP servers
 * and default host name, and it appends outgoing mail to an outbox file. The constructor loads the
 * schema first and opens the DB only if that worked. GetProperty, YesNoProperty and UpdateField
 * upper-case field names, but queryIntValue and the credential methods use the names as given.
 */
using System;
using LTSysDef;
using UISchema;
using System.Xml;
using System.Collections;
using System.IO;
using System.Net;
using LTUtil;

namespace DataHandlerV4 {
    public class OnePortDataBase {

        public const string schemaFileName = "systemdef.uischema";

        // 物理ディレクトリに関る一切の仕事はこのオブジェクトに任せる
        FileLayoutManagerForPort fileLayout;

        public readonly int Port;
        public readonly UISchemaHolder Schema;  // これはこのあと、不変オブジェクトとして用いる。clone()せよ。
        UIDB db;

        public string GetProperty(string name) {
            return db[name.ToUpper()].GetValueByString();
        }

        public bool YesNoProperty(string propName) {
            UIDBFieldCheckBox f = (UIDBFieldCheckBox)db[propName.ToUpper()];
            return f.Value;
        }

        // db[name] に新しい値を代入する。name はスキーマに定義されていないといけない
        public void UpdateField(string name, UIDBField val) {
            db[name.ToUpper()] = val;
        }

        // name のフィールドの値を整数に変換して返す。変換に失敗した場合は
        // スキーマのデフォルト値を返す。それも変換できない場合は
        // hardCodedDefault を返す。hardCodedDefaultは、実際にはスキーマに
        // デフォルトがないという状況しか想定していない
        int queryIntValue(string name, int hardCodedDefault) {
        // Falls back in order: the stored value, then the schema's initial value, then
        // hardCodedDefault. For example, INTERVAL holding "x" with a schema default of "5" reports
        // the first failure and returns 5. Only FormatException is caught.
        try {
            return int.Parse(db[name].GetValueByString());
        } catch (FormatException e) {
        FatalErrorManager.Report(e + ": フィールド" + name + "の値を整数に変換できません。");
        }

        try {
                return int.Parse(Schema[name].InitialValue);
        } catch (FormatException e2) {
            FatalErrorManager.Report(e2 + ": フィールド" + name + "のデフォルト値を整数に変換できません。");
        }

        return hardCodedDefault;

    }
    public int PollingInterval() {
            // The 3 applies only if neither the field nor the schema default parses.
            return queryIntValue("INTERVAL", 3);
    }

    public int MaxSessions() {
        return queryIntValue("MAXSESSIONS",32);
    }

    public int HttpdTimeout() {
        return queryIntValue("HTTPDTIMEOUT",60);
    }

    public int MailServerTimeout() {
        return queryIntValue("MAILSERVERTIMEOUT",60);
    }

    public IDPass GetSuperAdminIDAndPassword() {
        IDPass retval;
        retval.ID = db["ADDRESS"].GetValueByString();
        retval.Password = db["PASSWORD"].GetValueByString();

        return retval;
    }

    public void SetSuperAdminAddressAndPassword(IDPass idpass) {
        lock (this) {
            // Both fields are built from the schema by name and saved at once under the instance
            // lock.
            db["ADDRESS"] = UIDBField.CreateUIDBField(Schema, "ADDRESS", idpass.ID);
            db["PASSWORD"] = UIDBField.CreateUIDBField(Schema, "PASSWORD", idpass.Password);
            db.Update();
        }
    }

    public ArrayList GetSMTPServerList() {

        StringReader r = new StringReader(GetProperty("SMTPSERVERS"));
        ArrayList l = new ArrayList();
        while (true) {
            string line = r.ReadLine();
            if (line == null)
                break;
            // Blank or whitespace-only lines are skipped, but the lines kept are not trimmed.
            if (line.Trim().Length > 0)
                l.Add(line);
        }
        return l;
    }

    public void Update() {
        db.Update();

        // MemberDataBaseの作成/削除は、 
        // ServerMainOnePortData.UpdateMemberDataBase()が行うので
        // 特にしない。

    }

    public string DefaultHostName {
        get {
            string s = GetProperty("DEFAULTHOSTNAME").Trim();
            if (s.Length == 0) {
                // An empty or whitespace-only setting falls back to the DNS host name of the local
                // machine.
                return Dns.GetHostByName(Dns.GetHostName()).HostName;
            } else { // 設定されているばあいは、これを使う
                return s;
            }
        }
    }

    public UIDB GetDB() {
        return db;
    }


    public void AppendGeneralEtcOutbox(InetMail mail) {

        lock (this) { // 悠長にやってる暇はないのでロックする

        // FileShare.None keeps other openers out while writing, and the lock puts callers of this
        // object in turn.
        FileStreamWithWait fstr = new FileStreamWithWait(fileLayout.GetOtherEtcOutboxFileName(), FileMode.Append, FileAccess.Write, FileShare.None);

        try {
            StreamWriter w = new StreamWriter(fstr.BaseStream, MyEncoding.GetEncoding("ISO-8859-1"));
            // Each message is followed by a line holding a single '.', so messages in the outbox
            // are separated the way the SMTP DATA phase ends a message. The line end is CRLF on
            // every platform.
            mail.ToTransferSafeInetMail().Write(w, true);
            w.Write(".");
            w.Write("\r\n"); // ここはCRLFしかサポートしない。*nixでも普通にメールは CRLF行末で送られるから。
            w.Close();
        } finally { fstr.BaseStream.Close(); }
        }
    }

    public OnePortDataBase(int port, FileLayoutManagerForPort fileLayout, string schemaDirectory) {

        this.fileLayout = fileLayout;
        Port = port;

        // Schemaの読み込み

        string schemaFullPath = Path.Combine(schemaDirectory, OnePortDataBase.schemaFileName);
        // The system definition path comes from the layout's base directory, not from
        // schemaDirectory.
        string systemdefFullPath = Path.Combine(fileLayout.BaseDirectory, fileLayout.GetSystemDefFileName());

        try {
            XmlTextReader sr = new XmlTextReader(schemaFullPath);
            Schema = new UISchemaHolder(sr);
        } catch (Exception e) {
            FatalErrorManager.Report(e + ": " + schemaFullPath + "の読み込み中に例外が発生しました。");
            // Without a schema the DB can't be opened, so db stays null.
            return;
        }

        // DBの読み込み

        try {
            db = new UIDB(Schema, null, systemdefFullPath);
        } catch (Exception e2) {
            FatalErrorManager.Report(e2 + ": " + systemdefFullPath + "の読み込み中に例外が発生しました。");
        }
        }

    }    
}
