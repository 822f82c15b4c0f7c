/*
 * Wraps one mailing list's settings file and gives typed access to its fields. The settings are
 * read through a UIDB checked against the mldef.uischema schema. The constructor loads the schema,
 * then opens the DB at the given path, subscribes to its UpdateDone event and copies the LEVEL
 * field into Schema.Level. The handler repeats that copy after each update, so the schema level
 * follows the stored value. Field names are upper-cased before each lookup, so callers may pass
 * them in any case. Load failures go to FatalErrorManager.Report instead of being rethrown here.
 */
using System;
using UISchema;
using LTSysDef;
using System.Xml;
using System.Collections;
using System.IO;

namespace DataHandlerV4 {

    // mldef

    public class BasicInfoDataBase {

        /// <summary>
        /// Looked up in the schemaDirectory given to the constructor.
        /// </summary>
        const string schemaFileName = "mldef.uischema";

        string paramDirectory;

        public readonly UISchemaHolder Schema;
        UIDB db;

        public UIDB GetDB() {
            return db;
        }

        /// <summary>
        /// ファイル名の一部から取得した（パスとか拡張子は除いたやつ)
        /// </summary>
        public string IDName {
            get {
                // Takes the file name from the DB path and cuts it at the first dot, e.g.
                // "abc.mldef.xml" gives "abc"; a name with no dot is rejected with
                // LTFatalErrorException.
                string fileName = Path.GetFileName(db.TargetDBFullPath);
                int i = fileName.IndexOf('.');
                if (i < 0)
                    throw new LTFatalErrorException(fileName + "は正しいBasicInfoファイルのファイル名ではありません。");
                return fileName.Substring(0, i);
            }
        }

        public bool YesNoProperty(string propName) {
            // The cast assumes the named field is a check box in the schema; a field of another
            // type makes it throw InvalidCastException.
            UIDBFieldCheckBox f = (UIDBFieldCheckBox)db[propName.ToUpper()];
            return f.Value;
        }
        public bool CheckFlagDontCreateLogDirectory() {
            return YesNoProperty("dontcreatelogdirectory");
        }

        public bool IsLogBrowsingEnabled() {
            // Log browsing needs logenabled on and dontcreatelogdirectory off; when both are set,
            // dontcreatelogdirectory wins.
            return YesNoProperty("logenabled")
                && !YesNoProperty("dontcreatelogdirectory") // これが優先
                ;
        }

        public string GetProperty(string propName) {
            return db[propName.ToUpper()].GetValueByString();
        }

        // db[name] に新しい値を代入する。name はスキーマに定義されていないといけない
        public void UpdateField(string name, UIDBField val) {
            db[name.ToUpper()] = val;
        }

        // DBが更新されたとき
        void updateDone(object sender, UpdateDoneEventArgs e) {
            // Keeps Schema.Level in step with the LEVEL field after each save; LEVEL must parse as
            // an integer or int.Parse throws.
            Schema.Level = int.Parse(db["LEVEL"].GetValueByString());
        }

        public void Update() {
            db.Update();
        }

        public ArrayList GetSMTPServerList() {

            // SMTPSERVERS holds one server per line; every line, empty ones included, becomes a
            // list entry.
            StringReader r = new StringReader(GetProperty("SMTPSERVERS"));
            ArrayList l = new ArrayList();
            while (true) {
                string line = r.ReadLine();
                if (line == null)
                    break;
                l.Add(line);
            }
            return l;
        }

        public bool ValidateAdmin(string id, string password) {
            // The admin ID is compared without regard to case by upper-casing both sides, while
            // the password must match exactly.
            return GetProperty("mladmin").ToUpper() == id.ToUpper() // IDは大文字小文字を判別しない
                && GetProperty("mladminpassword") == password;
        }

        public BasicInfoDataBase(string dbFullPath, string paramDirectory, string schemaDirectory) {
            this.paramDirectory = paramDirectory;

            // Schemaの読み込み

            string schemaFullPath = Path.Combine(schemaDirectory, schemaFileName);

            try {
                XmlTextReader sr = new XmlTextReader(schemaFullPath);
                Schema = new UISchemaHolder(sr);
            } catch (Exception e) {
                FatalErrorManager.Report(e + ": " + schemaFullPath + "の読み込み中に例外が発生しました。");
            }

            // DBの読み込み

            try {
                // The DB is opened only after Schema, because UIDB is built from it; the handler
                // is attached before the first LEVEL read so later updates refresh the level too.
                db = new UIDB(Schema, null, dbFullPath);
                db.UpdateDone += new UpdateDoneEventHandler(updateDone);
                Schema.Level = int.Parse(db["LEVEL"].GetValueByString());
            } catch (Exception e) {
                FatalErrorManager.Report(e + ": " + dbFullPath + "の読み込み中に例外が発生しました。");
            }
        }
    }
}
