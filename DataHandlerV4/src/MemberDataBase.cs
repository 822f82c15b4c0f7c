/*
 * Stores a mailing list's members as one .ml4 file per member under paramDirectory/mlid. Each file
 * is named from the encoded mail address and sits in one of three subdirectories: normal for
 * members who receive mail, inactive for those with distribution off, and stopped for those
 * forcibly stopped. A member's directory is its state: listing and counting read the file names,
 * and after a save moveToRightDirectory moves the file according to MAILDISTRIBUTE or a forced
 * stop. Member fields are read and written through a UIDB opened per call against member.uischema.
 * A cached member count is cleared on updates, and most public operations lock on this instance.
 */
using System;
using UISchema;
using ListTeiPublicDatatypes;
using LTUtil;
using LTSysDef;
using System.Xml;
using System.Collections;
using System.IO;

namespace DataHandlerV4 {
    public class MemberDataBase {

        public const string normalDirectoryName = "normal.members";
        public const string inactiveDirectoryName = "inactive.members";
        public const string stoppedDirectoryName = "stopped.members";
        /// <summary>
        /// The order matters for lookups: getMemberFileFullPath returns the first match, searching
        /// normal, then inactive, then stopped.
        /// </summary>
        public string[] dirNames = new string[] { normalDirectoryName, inactiveDirectoryName, stoppedDirectoryName };
        
        public const string schemaFileName = "member.uischema";

        string paramDirectory;

        public UISchemaHolder Schema;

        string mlid;
        /// <summary>
        /// Root of this list's member data; the three state directories sit under it.
        /// </summary>
        string basePath {
            get {
                return Path.Combine(paramDirectory, mlid);
            }
        }

        /// <summary>
        /// Caches the member count, where -1 means unknown. While the count is unknown, PlusOne and
        /// MinusOne do nothing, so the next GetNumberOfMembers recounts from disk.
        /// </summary>
        class SimpleMemberCounter {
            int count = -1;
            public bool IsAvailable {
                get { return count >= 0; }
            }

            public void Initialize(int val) {
                count = val;
            }
            public void PlusOne() {
                if (count >= 0)
                    count++;
            }
            public void MinusOne() {
                if (count >= 0)
                    count--;
            }
            public int Count {
                get { return count; }
            }

            public void Clear() {
                count = -1;
            }
        }

        SimpleMemberCounter numberOfMembers = new SimpleMemberCounter();

        /// <summary>
        /// Decodes each .ml4 file name back to an address, e.g. "a%2Fb.ml4" gives "a/b", and
        /// appends it to the caller's list.
        /// </summary>
        void addMemberListArray(string dirName, ArrayList list) {
            string t = Path.Combine(basePath, dirName);

            string[] fileNames = Directory.GetFiles(t, "*.ml4");

            foreach (string fileName in fileNames) {
                string address = MailAddressEncoder.Decode(Path.GetFileNameWithoutExtension(fileName));
                list.Add(address);
            }
        }
        public ArrayList GetActiveMemberList() {
            ArrayList list = new ArrayList();

            addMemberListArray(normalDirectoryName, list);

            return list;
        }

        public ArrayList GetMemberList() {
            ArrayList list = new ArrayList();

            foreach (string dirName in dirNames) {
                addMemberListArray(dirName, list);
            }

            return list;
        }

        /// <summary>
        /// Counts the .ml4 files across all three directories; it is used only to refill the cache.
        /// </summary>
        int getNumberOfMembers() {
            int count = 0;
            foreach (string dirName in dirNames) {
                string t = Path.Combine(basePath, dirName);

                string[] fileNames = Directory.GetFiles(t, "*.ml4");

                count += fileNames.Length;
            }
            return count;
        }

        public int GetNumberOfMembers() {
            lock (this) {
                // Recounts only when the cache was never filled, or was cleared by an update or by
                // ClearAllMembers.
                if (!numberOfMembers.IsAvailable) {
                    // 初期化
                    numberOfMembers.Initialize(getNumberOfMembers());
                }
                return numberOfMembers.Count;
            }
        }

        public ArrayList GetStoppedMemberList() {
            ArrayList list = new ArrayList();

            addMemberListArray(stoppedDirectoryName, list);

            return list;
        }

        /// <summary>
        /// Returns the path of the member file in whichever state directory holds it, or null when
        /// the address has no file.
        /// </summary>
        string getMemberFileFullPath(string mailaddress) {
            foreach (string dirName in dirNames) {
                string d = Path.Combine(basePath, dirName);
                string p = Path.Combine(d, MailAddressEncoder.Encode(mailaddress) + ".ml4");
                if (File.Exists(p)) {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as getMemberFileFullPath, but only reports whether a file exists.
        /// </summary>
        public bool IsMember(string mailaddress) {
            foreach (string dirName in dirNames) {
                string d = Path.Combine(basePath, dirName);
                string p = Path.Combine(d, MailAddressEncoder.Encode(mailaddress) + ".ml4");
                if (File.Exists(p)) {
                    return true;
                }
            }

            return false;
        }

        public bool IsActiveMember(string address) {
            // For an address that is not a member, GetMemberInfo throws FileNotFoundException.
            MemberInfo mi = GetMemberInfo(address);

            // 配信先かどうか
            return mi.MAILDISTRIBUTE;
        }
        

        // アクティブメンバーではなく停止メンバーであることを確かめます。
        public bool IsStoppedMember(string address) {
            // Decides by the name of the directory that holds the file. A non-member gives a null
            // path, which the Path methods pass through as null, so the result is false.
            string fullPath = getMemberFileFullPath(address);

            string dirName = Path.GetDirectoryName(fullPath);
            string lastName = Path.GetFileName(dirName);
            return lastName == stoppedDirectoryName;
        }

        /// <summary>
        /// New members are first written in the inactive directory and then moved by
        /// moveToRightDirectory.
        /// </summary>
        string buildInactiveMemberFileFullPath(string mailaddress) {
            string inactiveDirectory = Path.Combine(basePath, inactiveDirectoryName);
            return Path.Combine(inactiveDirectory, MailAddressEncoder.Encode(mailaddress) + ".ml4");
        }

        void moveToRightDirectory(string targetFullPath, MemberInfo mi, bool forceToStop) {
            string directoryName;

            // A forced stop overrides MAILDISTRIBUTE; otherwise members who receive mail go to
            // normal and the rest to inactive.
            if (forceToStop) {
                directoryName = stoppedDirectoryName;
            } else if (mi.MAILDISTRIBUTE) {
                directoryName = normalDirectoryName;
            } else {
                directoryName = inactiveDirectoryName;
            }

            string directory = Path.Combine(basePath, directoryName);
            // The new name comes from mi.MAILADDRESS, so a changed address also renames the file;
            // File.Move throws if the target already exists.
            string newFullPath = Path.Combine(directory, MailAddressEncoder.Encode(mi.MAILADDRESS) + ".ml4");

            File.Move(targetFullPath, newFullPath);
        }

        /// <summary>
        /// Writes the eight MemberInfo fields with the field types the schema expects;
        /// getMemberInfo reads the same eight back, so the two must be changed together.
        /// </summary>
        static void setMemberInfo(UIDB db, MemberInfo mi) {
            db["MAILADDRESS"] = new UIDBFieldText(mi.MAILADDRESS);
            db["PASSWORD"] = new UIDBFieldPassword(mi.PASSWORD);
            db["NAME"] = new UIDBFieldText(mi.NAME);
            db["URL"] = new UIDBFieldText(mi.URL);
            db["COMMENT"] = new UIDBFieldText(mi.COMMENT);
            db["PUBLICPROFILE"] = new UIDBFieldCheckBox(mi.PUBLICPROFILE);
            db["MAILDISTRIBUTE"] = new UIDBFieldCheckBox(mi.MAILDISTRIBUTE);
            db["POSTABLE"] = new UIDBFieldCheckBox(mi.POSTABLE);
        }
        static MemberInfo getMemberInfo(UIDB db) {
            MemberInfo retval;

            retval.MAILADDRESS = db["MAILADDRESS"].GetValueByString();
            retval.PASSWORD = db["PASSWORD"].GetValueByString();
            retval.NAME = db["NAME"].GetValueByString();
            retval.URL = db["URL"].GetValueByString();
            retval.COMMENT = db["COMMENT"].GetValueByString();

            retval.PUBLICPROFILE = ((UIDBFieldCheckBox)db["PUBLICPROFILE"]).Value;
            retval.MAILDISTRIBUTE = ((UIDBFieldCheckBox)db["MAILDISTRIBUTE"]).Value;
            retval.POSTABLE = ((UIDBFieldCheckBox)db["POSTABLE"]).Value;

            return retval;
        }

        public MemberInfo GetMemberInfo(string address) {
            lock (this) {
                string fullPath = getMemberFileFullPath(address);
                if (fullPath == null) {
                    // A missing member shows up as FileNotFoundException, which ValidateMember
                    // relies on to return false.
                    throw new FileNotFoundException(fullPath);
                }

                UIDB db = new UIDB(Schema, null, fullPath);

                return getMemberInfo(db);
            }
        }

        public UIDB GetDB(string mailaddress) {
            lock (this) {
                string fullPath = getMemberFileFullPath(mailaddress);
                if (fullPath == null) {
                    return null;
                }
                UIDB db = new UIDB(Schema, null, fullPath);

                // The returned DB carries the updateDone handler, so when it raises UpdateDone the
                // count is cleared and the file is moved to match its settings.
                db.UpdateDone += new UpdateDoneEventHandler(updateDone);

                return db;
            }
        }

        /// <summary>
        /// Runs when a DB from GetDB raises UpdateDone. It clears the cached count, reads the saved
        /// values from the sender and moves the file named by e.FullPath.
        /// </summary>
        void updateDone(object sender, UpdateDoneEventArgs e) {
            lock (this) {
                numberOfMembers.Clear();
            }

            // DBが更新されたら、配信設定に合わせて
            // ファイルを正しいディレクトリに移動する
            MemberInfo mi = getMemberInfo((UIDB)sender);

            moveToRightDirectory(e.FullPath, mi, false);
        }

        public bool AddMember(MemberInfo mi, bool postableIsDefault) {
            lock (this) {
                // Duplicates are refused when a file exists for the address in any state
                // directory.
                if (IsMember(mi.MAILADDRESS))
                    return false;

                string fullName = buildInactiveMemberFileFullPath(mi.MAILADDRESS);
                UIDB db = new UIDB(Schema, null, fullName);
                setMemberInfo(db, mi);
                if (postableIsDefault) {
                    // When the caller asks for the default, drops the POSTABLE value just set by
                    // setMemberInfo before saving.
                    db.RemoveRecord("POSTABLE");
                }
                db.Update();

                moveToRightDirectory(fullName, mi, false);

                // Increments the cached count only if it is already known.
                numberOfMembers.PlusOne();
                return true;
            }
        }

        public bool UpdateMember(string originalAddress, MemberInfo mi) {
            lock (this) {
                // Both addresses are reduced to the bare address part before they are compared or
                // used to find files.
                string after = RFC2822.MailAddressOnly(mi.MAILADDRESS);
                string before = RFC2822.MailAddressOnly(originalAddress);

                if (!IsMember(before))
                    return false; // 元が存在しない
                // A change that only alters letter case is allowed; any other new address must not
                // already belong to a member.
                if(after.ToLower() != before.ToLower() && IsMember(after))
                    return false; // すでに存在する

                string fullName = getMemberFileFullPath(before);
                UIDB db = new UIDB(Schema, null, fullName);
                setMemberInfo(db, mi);
                db.Update();

                // Moves the current file to a name built from the new address, so an address
                // change becomes a rename and the file lands in the directory set by
                // MAILDISTRIBUTE.
                moveToRightDirectory(getMemberFileFullPath(before), mi, false);

                return true;
            }
        }

        public void StopMailDistribute(string fullAddress) {
            lock (this) {
                // 配信停止にしておく
                string address = RFC2822.MailAddressOnly(fullAddress);

                string fullPath = getMemberFileFullPath(address);
                UIDB db = new UIDB(Schema, null, fullPath);
                MemberInfo mi = getMemberInfo(db);
                // Clears MAILDISTRIBUTE and saves it; the file is then moved into stopped whatever
                // that setting is.
                mi.MAILDISTRIBUTE = false;
                
                setMemberInfo(db, mi);
                db.Update();

                moveToRightDirectory(fullPath, mi, true);
                
            }
        }

        // パスワードを設定する。
        public void SetMemberPassword(string address, string password) {
            MemberInfo mi = GetMemberInfo(address);
            mi.PASSWORD = password;
            // Goes through UpdateMember with the address unchanged, so the file stays in the
            // directory its MAILDISTRIBUTE setting calls for.
            UpdateMember(address, mi);
        }

        void backupMemberDB(string address) {
            string deletedPath = Path.Combine(basePath, "deleted");
            if(!Directory.Exists(deletedPath)) {
                Directory.CreateDirectory(deletedPath);
            }

            // Picks the first unused suffix, e.g. with _backup_0 and _backup_1 present the file
            // goes to _backup_2, so earlier backups are not overwritten.
            string directory = null;
            int i = 0;
            while(true) {
                directory = Path.Combine(deletedPath, MailAddressEncoder.Encode(address) + "_backup_" + i.ToString());
                if (!Directory.Exists(directory)) {
                    break;
                }
                i++;
            }
            
            string oldp = getMemberFileFullPath(address);
            string newp = Path.Combine(directory, Path.GetFileName(oldp));
            Directory.CreateDirectory(directory);
            // Moving the file out of the state directories is what removes the member; IsMember
            // returns false afterwards.
            File.Move(oldp, newp);

        }

        public void RemoveMember(string address) {
            lock (this) {
                // 退会したメンバーのバックアップを取る
                backupMemberDB(address);

                // Adjusts the cached count only if it is known.
                numberOfMembers.MinusOne();
            }
        }

        public void ClearAllMembers() {
            lock (this) {
                // 退会したメンバーのバックアップを取る
                ArrayList list = GetMemberList();
                foreach (string address in list) {
                    backupMemberDB(address);
                }
                // Marks the count unknown so the next request recounts from disk.
                numberOfMembers.Clear();
            }
        }

        // パスワードの認証に成功したらtrueを返す。
        // ユーザーが見つからなかったばあいはfalseを返す
        public bool ValidateMember(string address, string password) {

            // A FileNotFoundException, meaning there is no member file, counts as a failed
            // validation.
            try {
                MemberInfo mi = GetMemberInfo(address);
                return mi.PASSWORD == password;
            } catch (FileNotFoundException) {
                return false;
            }
        }

        /// <summary>
        /// Creating the three directories up front lets Directory.GetFiles in listing and counting
        /// find each of them.
        /// </summary>
        void confirmDirectory() {
            foreach (string dirName in dirNames) {
                string t = Path.Combine(basePath, dirName);
                if (!Directory.Exists(t)) {
                    Directory.CreateDirectory(t); 
                }
            }
        }

        public MemberDataBase(string mlid, string paramDirectory, string schemaDirectory) {
            this.mlid = mlid;
            this.paramDirectory = paramDirectory;

            // Must run before GetNumberOfMembers at the end, which reads all three directories.
            confirmDirectory();

            // Schema の読み込み

            string schemaFullPath = Path.Combine(schemaDirectory, schemaFileName);

            try {
                XmlTextReader sr = new XmlTextReader(schemaFullPath);
                Schema = new UISchemaHolder(sr);
            } catch (Exception e) {
                FatalErrorManager.Report(e + ": " + schemaFullPath + "の読み込み中に例外が発生しました。");
            }

            // Fills the count cache when the object is built.
            GetNumberOfMembers();
        }

    }

}
