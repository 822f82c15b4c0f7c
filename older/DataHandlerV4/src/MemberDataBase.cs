/*
 * Stores one list's members as one UIDB file per member, named by the encoded mail address. Each
 * file sits under paramDirectory/mlid in normal.members, inactive.members or stopped.members, and
 * that folder mirrors the member's state. Each method that saves a record then calls
 * moveToRightDirectory. The member count is cached in a SimpleMemberCounter, adjusted on add and
 * remove, and dropped when an update or clear makes it uncertain. Removed members are moved into a
 * numbered backup folder rather than deleted.
 */
using System;
using System.Collections;
using System.IO;

using ListTeiPublicDatatypes;
using UISchema;
using LTUtil;
using LTSysDef;

namespace DataHandlerV4
{
	/// <summary>
	/// メンバーごとのファイルを管理する
	/// </summary>
	public class MemberDataBase
	{
		/// <summary>
		/// Sets the search and listing order to normal, inactive, stopped, naming the same folders
		/// as the three constants below.
		/// </summary>
		public string[] dirNames = new string[] {"normal.members", "inactive.members","stopped.members" };

		private SimpleMemberCounter numberOfMembers = new SimpleMemberCounter();

		/// <summary>
		/// Holds a cached count where -1 means unknown. PlusOne and MinusOne do nothing while it is
		/// unknown, and Clear makes it unknown so that the next GetNumberOfMembers recounts the
		/// files.
		/// </summary>
		private class SimpleMemberCounter {
			public bool IsAvailable { get { return count >= 0; } }
			public void Initialize (int val)
			{
				count = val;
			}
			public void PlusOne ()
			{
				if (IsAvailable)
					count ++;
			}
			public void MinusOne ()
			{
				if (IsAvailable)
					count --;
			}
			public int Count { get { return count; } }
			public void Clear ()
			{
				count = -1;
			}
			int count = -1;
		}

		public const string normalDirectoryName = "normal.members";
		/// <summary>
		/// 配送停止(No)の受信可能メンバーのための配送記録ディレクトリ
		/// </summary>
		public const string inactiveDirectoryName = "inactive.members";
		/// <summary>
		/// 配送中止メンバーのための配送記録ディレクトリ
		/// </summary>
		public const string stoppedDirectoryName = "stopped.members";

		public const string schemaFileName = "member.uischema";
		private string paramDirectory;
		public UISchema.UISchemaHolder Schema;
		
		string mlid;
		private string basePath {
			get {
				return System.IO.Path.Combine (paramDirectory,mlid);
			}
		}
		/// <summary>
		/// Addresses are recovered from file names: dropping .ml4 and decoding turns a%3Cb.ml4 back
		/// into a&lt;b.
		/// </summary>
		private void addMemberListArray (string dirName,ArrayList list)
		{
			string path = System.IO.Path.Combine (basePath,dirName);
			string[] files = System.IO.Directory.GetFiles (path,"*.ml4");
			foreach (string file in files) {
				string s = MailAddressEncoder.Decode(System.IO.Path.GetFileNameWithoutExtension(file));
				list.Add (s);
			}
	
		}
		/// <summary>
		/// 普通の受信可能メンバーメンバーリストを返します。
		/// </summary>
		/// <returns></returns>
		public System.Collections.ArrayList GetActiveMemberList ()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList ();
			addMemberListArray(normalDirectoryName,list);
			return list;
		}
		/// <summary>
		/// 配送中止でないメンバーリストを返します。
		/// </summary>
		/// <returns></returns>
		public System.Collections.ArrayList GetMemberList ()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList ();
			// Gathers addresses from all three folders, stopped ones included, in dirNames order.
			foreach (string dirName in dirNames) {
				addMemberListArray (dirName,list);
			}
			return list;
		}

		/// <summary>
		/// Counts .ml4 files in the three folders. Directory.GetFiles throws if a folder is
		/// missing, which is why the constructor runs confirmDirectory first.
		/// </summary>
		private int getNumberOfMembers ()
		{
			int sum = 0;
			foreach (string dirName in dirNames) {
				string path = System.IO.Path.Combine (basePath,dirName);
				string[] files = System.IO.Directory.GetFiles (path,"*.ml4");
				sum += files.Length;
			}
			return sum;
		}
		public int GetNumberOfMembers ()
		{
			if (! numberOfMembers.IsAvailable)
				numberOfMembers.Initialize (getNumberOfMembers());
			return numberOfMembers.Count;
		}
		/// <summary>
		/// 単純にリストを返す
		/// </summary>
		/// <returns></returns>
		public System.Collections.ArrayList GetStoppedMemberList ()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList ();
			addMemberListArray(stoppedDirectoryName,list);
			return list;
		}
		/// <summary>
		/// 指定されたメンバーファイルのフルパスを返します。
		/// </summary>
		/// <param name="mailaddress"></param>
		/// <returns></returns>
		private string getMemberFileFullPath (string mailaddress)
		{
			// 変なデータが送られてくると、nullが送られてくることがある。
			if (mailaddress == null)
				return null;
			
			// The address is encoded the same way file names are written. The first folder in
			// dirNames that holds it wins, and the result is null when none does.
			foreach (string dirName in dirNames) {
				string path = System.IO.Path.Combine (basePath,dirName);
				string filename = Path.Combine (path,MailAddressEncoder.Encode(mailaddress) + ".ml4");
				if (System.IO.File.Exists (filename))
					return filename;
			}
			return null;
		}
		public bool IsMember (string mailaddress)
		{
			foreach (string dirName in dirNames) {
				string path = System.IO.Path.Combine (basePath,dirName);
				string filename = Path.Combine (path,MailAddressEncoder.Encode(mailaddress) + ".ml4");
				if (System.IO.File.Exists (filename))
					return true;
			}
			return false;
		}
		public bool IsActiveMember (string address)
		{
			// Reads MAILDISTRIBUTE from the record rather than from the folder. A non-member makes
			// GetMemberInfo throw FileNotFoundException.
			ListTeiPublicDatatypes.MemberInfo mi = GetMemberInfo (address);
			return mi.MAILDISTRIBUTE;
		}
		public bool IsStoppedMember (string address)
		{
			// For a non-member the path is null, the folder name comes out null and the answer is
			// false.
			string full = getMemberFileFullPath (address);
			string dir = System.IO.Path.GetDirectoryName (full);			
			string dirName = System.IO.Path.GetFileName (dir);
			return dirName == stoppedDirectoryName;
		}
		private string buildInactiveMemberFileFullPath (string mailaddress)
		{
			// New members are first written here, in inactive.members, and AddMember then moves
			// the file to its proper folder.
			string path = System.IO.Path.Combine (basePath,inactiveDirectoryName); 
			return System.IO.Path.Combine (path,MailAddressEncoder.Encode(mailaddress) + ".ml4");
		}
		private void moveToRightDirectory (string targetFullPath,ListTeiPublicDatatypes.MemberInfo mi,bool forceToStop)
		{
			// Stopped wins over the flag. Without forceToStop, MAILDISTRIBUTE true goes to
			// normal.members and false goes to inactive.members.
			string dirName;
			if (forceToStop)
				dirName = stoppedDirectoryName;
			else if (mi.MAILDISTRIBUTE)
				dirName = normalDirectoryName;
			else
				dirName = inactiveDirectoryName;

			string path = System.IO.Path.Combine (basePath,dirName);
			// The target name comes from mi.MAILADDRESS, so a changed address also renames the
			// file. File.Move throws if a different file already exists there.
			string toFullPath = System.IO.Path.Combine (path,MailAddressEncoder.Encode(mi.MAILADDRESS) + ".ml4");
			System.IO.File.Move (targetFullPath,toFullPath);
		}
		/// <summary>
		/// Writes all eight member fields as typed UIDB fields. getMemberInfo reads the same keys
		/// back, so the two must stay in step.
		/// </summary>
		private static void setMemberInfo (UISchema.UIDB db,ListTeiPublicDatatypes.MemberInfo mi)
		{
			db["MAILADDRESS"] = new UISchema.UIDBFieldText(mi.MAILADDRESS);
			db["PASSWORD"] = new UISchema.UIDBFieldPassword (mi.PASSWORD);
			db["NAME"] = new UISchema.UIDBFieldText(mi.NAME);
			db["URL"] = new UISchema.UIDBFieldText(mi.URL);
			db["COMMENT"] = new UISchema.UIDBFieldText(mi.COMMENT);
			db["PUBLICPROFILE"] = new UISchema.UIDBFieldCheckBox(mi.PUBLICPROFILE);
			db["MAILDISTRIBUTE"] = new UISchema.UIDBFieldCheckBox(mi.MAILDISTRIBUTE);
			db["POSTABLE"] = new UISchema.UIDBFieldCheckBox(mi.POSTABLE);
		}
		private static ListTeiPublicDatatypes.MemberInfo getMemberInfo (UISchema.UIDB db)
		{
			MemberInfo mi;
			mi.MAILADDRESS = db["MAILADDRESS"].GetValueByString();
			mi.PASSWORD = db["PASSWORD"].GetValueByString();
			mi.NAME = db["NAME"].GetValueByString();
			mi.URL = db["URL"].GetValueByString();
			mi.COMMENT = db["COMMENT"].GetValueByString();
			mi.PUBLICPROFILE = ((UISchema.UIDBFieldCheckBox)db["PUBLICPROFILE"]).Value;
			mi.MAILDISTRIBUTE = ((UISchema.UIDBFieldCheckBox)db["MAILDISTRIBUTE"]).Value; 
			mi.POSTABLE = ((UISchema.UIDBFieldCheckBox)db["POSTABLE"]).Value;
			return	mi;
		}
		public ListTeiPublicDatatypes.MemberInfo GetMemberInfo (string address)
		{
			lock (this){
				string filename = getMemberFileFullPath (address);
				if (filename == null)
					throw new System.IO.FileNotFoundException (filename);
				UISchema.UIDB db = new UISchema.UIDB(Schema,null,filename);
				return getMemberInfo (db);
			}
		}
		public UISchema.UIDB GetDB (string mailaddress)
		{
			lock(this){
				string filename = getMemberFileFullPath (mailaddress);
				if (filename == null)
					return null;
				UISchema.UIDB db = new UISchema.UIDB(Schema,null,filename);
				// Only records handed out here get updateDone attached, so a caller's Update on
				// them clears the count cache and moves the file. The other methods build their
				// own UIDB and call moveToRightDirectory themselves.
				db.UpdateDone += new UISchema.UpdateDoneEventHandler(updateDone);
			        return db;
			}
		}
		private void updateDone (object sender, UpdateDoneEventArgs e)
		{
		  // アップデートされたのでメンバー数のキャッシュをクリアする。
		  numberOfMembers.Clear (); 
		  ListTeiPublicDatatypes.MemberInfo info = getMemberInfo((UISchema.UIDB)sender);
		  // forceToStop is false, so saving a stopped member's record through GetDB moves it back
		  // to normal or inactive according to MAILDISTRIBUTE.
		  moveToRightDirectory (e.FullPath,info,false);
		}
		public bool AddMember (ListTeiPublicDatatypes.MemberInfo mi,bool postableIsDefault)
		{
			lock(this){
				// Returns false without writing when the address already has a file in any folder.
				if (IsMember(mi.MAILADDRESS))
					return false;
				string filename = buildInactiveMemberFileFullPath (mi.MAILADDRESS);
				UISchema.UIDB db = new UISchema.UIDB(Schema,null,filename);
				setMemberInfo (db,mi);
				if (postableIsDefault)
					db.RemoveRecord ("POSTABLE");
				db.Update();
				moveToRightDirectory(filename,mi,false);
				// Adjusts the count only after the file is in place, and only if the count is
				// currently known.
				numberOfMembers.PlusOne ();
				return true;
			}
		}
		public bool UpdateMember (string originalAddress,ListTeiPublicDatatypes.MemberInfo mi)
		{
			lock(this){
				// Reduces both addresses with RFC2822.MailAddressOnly and compares them
				// case-insensitively. A change of letter case alone skips the clash check, while
				// moving to another existing member's address returns false.
				string d = LTUtil.RFC2822.MailAddressOnly(mi.MAILADDRESS);
				string s = LTUtil.RFC2822.MailAddressOnly(originalAddress);
				if (!IsMember(s))
					return false;
				if (d.ToLower() != s.ToLower()){
					if (IsMember (d))
						return false;
				}
				string filename = getMemberFileFullPath(s);
				UISchema.UIDB db = new UISchema.UIDB(Schema,null,filename);
				setMemberInfo (db,mi);
				db.Update ();
				// The file still sits under the original address here, so it is looked up again by
				// s and renamed to mi.MAILADDRESS by the move. The count is untouched because
				// membership does not change.
				moveToRightDirectory (getMemberFileFullPath(s),mi,false);
				return true;
			}
		}
		public void StopMailDistribute (string fullAddress)
		{
			lock(this){
				string address = LTUtil.RFC2822.MailAddressOnly(fullAddress);
				string filename = getMemberFileFullPath (address);
				UISchema.UIDB db = new UISchema.UIDB(Schema,null,filename);
				ListTeiPublicDatatypes.MemberInfo mi = getMemberInfo (db);
				// Clears the distribution flag in the record, and forceToStop sends the file to
				// stopped.members, keeping record and folder in agreement.
				mi.MAILDISTRIBUTE = false;
				setMemberInfo (db,mi);
				db.Update();
				moveToRightDirectory (filename,mi,true);
			}
		}
		/// <summary>
		/// Takes no lock itself; GetMemberInfo and UpdateMember each take the lock separately.
		/// </summary>
		public void SetMemberPassword (string address,string password)
		{
			ListTeiPublicDatatypes.MemberInfo mi = GetMemberInfo (address);
			mi.PASSWORD = password;
			UpdateMember (address,mi);
		}
		private void backupMemberDB (string address)
		{
			string path = System.IO.Path.Combine (paramDirectory,mlid);
			string backupDirName = System.IO.Path.Combine (path,"deleted");
			if (!System.IO.Directory.Exists (backupDirName))
				System.IO.Directory.CreateDirectory (backupDirName);
		        
			// バックアップディレクトリに空きギャップがあるとまずいので数を数えない。
			// 0から順番に調べて、ディレクトリがなかったらそれをバックアップディレクトリ名とした。
			string pathName;
			for(int i = 0;;i++){
				pathName = System.IO.Path.Combine (backupDirName,MailAddressEncoder.Encode(address) + "_backup_" + i.ToString ());
				if (!System.IO.Directory.Exists (pathName))
					break;
			}
			string fullpath = getMemberFileFullPath (address);
			// The member file keeps its own name inside the new backup folder. The folder must be
			// created first because File.Move does not create directories.
			string newFullPath = Path.Combine (pathName,Path.GetFileName(fullpath));
			System.IO.Directory.CreateDirectory (pathName);
			File.Move (fullpath,newFullPath);
		}
		public void RemoveMember (string address)
		{
			lock(this){
				backupMemberDB(address);
				numberOfMembers.MinusOne ();
			}
		}
		public void ClearAllMembers ()
		{
			lock(this){
				// Reads the address list before any file moves, then drops the count so that the
				// next query recounts.
				System.Collections.ArrayList al = GetMemberList();
				foreach (string s in al){
					backupMemberDB(s);
				}
				numberOfMembers.Clear ();
			}
		}
		public bool ValidateMember (string address,string password)
		{
			// A non-member surfaces as FileNotFoundException from GetMemberInfo and is answered
			// with false. The stored password is compared exactly.
			try {
				ListTeiPublicDatatypes.MemberInfo mi = GetMemberInfo (address);
				return mi.PASSWORD == password;
			} catch (FileNotFoundException){
				return false;
			}
		}
		private void confirmDirectory ()
		{
			foreach (string dirName in dirNames){
				string path = System.IO.Path.Combine (basePath,dirName);
				if (! Directory.Exists (path))
					Directory.CreateDirectory (path);
			}
		}
	
		public MemberDataBase (string mlid,string paramDirectory,string schemaDirectory)
		{
			this.mlid = mlid;
			this.paramDirectory = paramDirectory;

			// Must run before GetNumberOfMembers below, whose file listing needs the folders to
			// exist.
			confirmDirectory ();
			
			string schemaFullPath = System.IO.Path.Combine(schemaDirectory,schemaFileName);
		 
			try {
				System.Xml.XmlTextReader xt = new System.Xml.XmlTextReader (schemaFullPath);
				Schema = new UISchema.UISchemaHolder (xt);
			} catch (Exception e){
				FatalErrorManager.Report (e.ToString() + ": " + schemaFullPath + "の読み込み中に例外が発生しました。");
			}
			// numberOfMembersのキャッシュを汚しても構わないコードを先に走らせる。
			// UIDB.Updateと相互再帰するので、それはまずかろう。
			GetNumberOfMembers ();
		}
	}
}
