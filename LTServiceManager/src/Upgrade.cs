/*
 * Converts the data of a V3 mailing-list installation into V4 files in a target directory. Convert
 * stores srcDir, dstDir, schemaDirectory and contentsObj in fields, loads every V3 list and, for
 * each one, copies the raw log and inbox files under a .ml4 extension, then converts basic info,
 * members, the message counter and the outbox mail log. It then copies a shared access log and
 * writes the port-level settings. The helpers read those fields, so they only work when called
 * from within Convert. Progress text goes to the UpdateStatus callback, and any exception deletes
 * the whole target directory before being rethrown.
 */
using System;
using System.IO;
using System.Text;
using LTUtil;

namespace LTServiceManager {
	/// <summary>
	/// Receives the progress text that Convert reports.
	/// </summary>
	public delegate void UpdateStatus(string msg);

	public class Upgrade {

		private UpdateStatus updateStatus;

		//clear message fields when converting.
		//Note that the guide response mail is kept.
		public bool MessageClear = false;

		/// <summary>
		/// The updater must not be null, because Convert calls it without a check.
		/// </summary>
		internal Upgrade(UpdateStatus updater) {
			updateStatus = updater;
		}

		/// <summary>
		/// Strips only leading and trailing CR and LF characters and keeps inner ones and other
		/// whitespace, e.g. "\r\nab\r\n" gives "ab".
		/// </summary>
		private string trimCRLF(string s) {
			int i;
			for(i=0;i<s.Length;i++) {
				char c = s[i];
				if(c=='\n' || c=='\r') {
					continue;
				}else{
					break;
				}
			}
			// A string made only of CR and LF characters, or an empty one, returns "" here, which
			// keeps j at or above i below.
			if(i>=s.Length) {
				return "";
			}
			int j;
			for(j=s.Length-1;0<=j;j--) {
				char c = s[j];
				if(c=='\n' || c=='\r') {
					continue;
				}else{
					break;
				}
			}
			// j is the last index that is not CR or LF, so the kept length is j+1-i.
			return s.Substring(i,j+1-i);
		}

		/// <summary>
		/// Produces Base64 text in lines of at most 72 characters, using the transparent encoding
		/// for the string's bytes.
		/// </summary>
		private string toLimitedLengthBase64Text(string s) {
			return Base64.ToLimitedLengthBase64Text(
				s , CodeConvert.EncodingTransparent , 72 );
		}

		/// <summary>
		/// Copies srcDir/filename to dstDir with its extension changed, e.g. "abc.inbox.ml3"
		/// becomes "abc.inbox.ml4"; a missing source is skipped and an existing target is
		/// overwritten.
		/// </summary>
		private void simpleCopy(string filename) {
			string src = Path.Combine(srcDir,filename);
			string dst = Path.Combine(dstDir,filename);
			dst = Path.ChangeExtension(dst,".ml4");
			if(!File.Exists(src)) {
				return;
			}
			File.Copy(src,dst,true);
		}

		/// <summary>
		/// Builds the V4 basic-info database for one list from its V3 properties, greetings file,
		/// SMTP servers and black list, saves it, and returns it for convertCounter.
		/// </summary>
		private DataHandlerV4.BasicInfoDataBase convertBasicInfo(UpgradeV3.ML3OneML mldb) {
			string greetings;
			{
				//read greetings file
				string grt = Path.Combine(srcDir,mldb.idName+".info.ml3");
				StreamReader sr;
				// Only a missing greetings file is tolerated and read as empty; any other I/O
				// error propagates to Convert's rollback.
				try {
					sr = new StreamReader(grt,MyEncoding.GetEncoding("Shift_JIS"));
					try {
						greetings = sr.ReadToEnd();
					}finally{
						sr.Close();
					}
				}catch(FileNotFoundException) {
					//Greetings file not found... it may be empty.
					greetings = "";
				}
			}
			string basicInfoFile;
			DataHandlerV4.BasicInfoDataBase v4db;
			basicInfoFile = Path.Combine(dstDir , mldb.idName+".basicinfo.ml4");
			v4db = new DataHandlerV4.BasicInfoDataBase(basicInfoFile,dstDir,schemaDirectory);
			// Each schema field is filled from the V3 property with the lowercased name.
			foreach(UISchema.PropertyEntry e in v4db.Schema) {
				// With MessageClear set, TextArea fields other than GUIDERESPONCEMAIL are not
				// copied.
				if(MessageClear) {
					if(e.Type == UISchema.EUIDataType.TextArea
						&& e.Name != "GUIDERESPONCEMAIL") {
						continue;
					}
				}
				simpleFieldCopy(v4db , mldb , e.Name);
			}

			//greeting is different.
			if(greetings.Trim().Length>0) {
				// Greetings from the separate file override TITLEMESSAGE, but only when they are
				// not blank.
				v4db.UpdateField("TITLEMESSAGE",
					UISchema.UIDBField.CreateUIDBField(
						v4db.Schema , "TITLEMESSAGE" , greetings));
			}

			//SMTP servers
			StringBuilder sb;
			// Joins the servers one per line with a trailing CRLF, e.g. a and b give "a\r\nb\r\n";
			// the field is written even when there are no servers.
			sb = new StringBuilder();
			foreach(string smtp in mldb.smtpServers) {
				sb.Append(smtp);
				sb.Append("\r\n");
			}
			v4db.UpdateField("SMTPSERVERS" ,
				UISchema.UIDBField.CreateUIDBField(v4db.Schema , "SMTPSERVERS" , sb.ToString()));

			//black list
			if(mldb.blackList.Count > 0) {
				// The black list is written only when it has entries, one address per line.
				sb = new StringBuilder();
				foreach(NoCaseString mail in mldb.blackList.keys()) {
					string m = mail.ToString();
					sb.Append(m);
					sb.Append("\r\n");
				}
				v4db.UpdateField("BLACKLIST" ,
					UISchema.UIDBField.CreateUIDBField(v4db.Schema , "BLACKLIST" , sb.ToString()));
			}

			// Persists all the UpdateField changes made above.
			v4db.Update();
			return v4db;
		}

		/// <summary>
		/// A missing or blank V3 property leaves the V4 field untouched.
		/// </summary>
		private void simpleFieldCopy(
			DataHandlerV4.BasicInfoDataBase v4db ,
			UpgradeV3.ML3OneML mldb , string name) {
			string p = mldb.getProperty(name.ToLower());
			if(p==null || p.Trim().Length==0) {
				return;
			}
			v4db.UpdateField(name , UISchema.UIDBField.CreateUIDBField(v4db.Schema , name , p));
		}

		/// <summary>
		/// Table lookups for members without an entry yield null, which becomes "" here.
		/// </summary>
		private static string forceNonNullString(string s) {
			if(s==null) {
				return "";
			}else{
				return s;
			}
		}

		/// <summary>
		/// Creates one V4 member per key of the V3 member list and looks up its other attributes by
		/// the address string.
		/// </summary>
		private void convertMemberList(UpgradeV3.ML3OneML mldb) {
			DataHandlerV4.MemberDataBase v4db;
			v4db = new DataHandlerV4.MemberDataBase(mldb.idName,dstDir,schemaDirectory);
			foreach(NoCaseString no in mldb.memberList.keys()) {
				string name = no.ToString();
				ListTeiPublicDatatypes.MemberInfo memberInfo;
				memberInfo.MAILADDRESS = name;
				memberInfo.PASSWORD = forceNonNullString((string)mldb.passwords[name]);
				memberInfo.NAME = forceNonNullString((string)mldb.realUserNames[name]);
				memberInfo.URL = forceNonNullString((string)mldb.webPageURL[name]);
				memberInfo.COMMENT = forceNonNullString((string)mldb.userComments[name]);
				// Public profile and posting are true only for "true" in any case, while
				// distribution is on unless the value is "inactive", so a member with no entry is
				// still sent mail.
				memberInfo.PUBLICPROFILE =
					forceNonNullString((string)mldb.publicProfileFlags[name]).ToUpper()=="TRUE";
				memberInfo.MAILDISTRIBUTE =
					forceNonNullString((string)mldb.distributionWays[name]).ToUpper()!="INACTIVE";
				memberInfo.POSTABLE =
					forceNonNullString((string)mldb.postableMemberFlags[name]).ToUpper()=="TRUE";
				v4db.AddMember(memberInfo,false);
			}
		}

		private void convertCounter(UpgradeV3.ML3OneML mldb , DataHandlerV4.BasicInfoDataBase v4db) {
			string counterFile;
			{
				//read counter file
				string counterPath = Path.Combine(srcDir,mldb.idName+".counter.ml3");
				StreamReader sr;
				try {
					// A missing counter file counts as "0"; other read errors propagate.
					sr = new StreamReader(counterPath,MyEncoding.GetEncoding("Shift_JIS"));
					try {
						counterFile = sr.ReadToEnd();
					}finally{
						sr.Close();
					}
				}catch(FileNotFoundException) {
					//Counter file not found... it may be empty.
					counterFile = "0";
				}
			}
			DataHandlerV4.FileLayoutManagerForPort portLayout =
				new DataHandlerV4.FileLayoutManagerForPort(dstDir);
			DataHandlerV4.FileLayoutManagerForML flm =
				new DataHandlerV4.FileLayoutManagerForML(portLayout,v4db.IDName);
			DataHandlerV4.MessageCountDataBase countDB;
			// The count database is keyed by the V3 list name, while the file layout uses
			// v4db.IDName.
			countDB = new DataHandlerV4.MessageCountDataBase(mldb.idName,flm,schemaDirectory);

			// An empty counter file means no messages yet.
			int count = counterFile.Trim().Length == 0 ? 0 : int.Parse(counterFile);
			// int.Parse accepts surrounding whitespace, so "42\r\n" yields 42, but non-numeric
			// text throws and makes Convert roll back.
			countDB.SetMessageCount(count);
		}

		//this is a dummy.
		public bool CheckFlagDontCreateLogDirectory() {
			// Always answers false when LogManager calls it as its CheckFlag callback.
			return false;
		}

		/// <summary>
		/// Rebuilds the V4 outbox log for one list by splitting each V3 outbox file into mails,
		/// which end at a line holding only ".".
		/// </summary>
		private void convertLogDB(UpgradeV3.ML3OneML mldb) {
			DataHandlerV4.FileLayoutManagerForPort portLayout =
				new DataHandlerV4.FileLayoutManagerForPort(dstDir);
			DataHandlerV4.FileLayoutManagerForML flm =
				new DataHandlerV4.FileLayoutManagerForML(portLayout,mldb.idName);
			DataHandlerV4.LogManager logm =
				new DataHandlerV4.LogManager(flm,
				new DataHandlerV4.CheckFlag(CheckFlagDontCreateLogDirectory));

			// Sorted by file name so that the mails are appended in a fixed order.
			string[] outboxs = Directory.GetFiles(srcDir , mldb.idName+".outbox*.ml3");
			Array.Sort(outboxs);

			foreach(string outbox in outboxs) {
				StringBuilder sb;
				sb = new StringBuilder();
				StreamReader sr = new StreamReader(outbox , MyEncoding.GetEncoding("ISO-2022-JP"));
				try {
				while(true) {
					string line = sr.ReadLine();
					if(line==null) {
						break;
					}
					line = trimCRLF(line);
					if(line.Equals(".")) {
						//embed
						byte[] b = MyEncoding.GetEncoding("ISO-2022-JP").GetBytes(sb.ToString());
						MemoryStream ms = new MemoryStream(b);
						TransferSafeInetMail tsim;
						try {
							tsim = TransferSafeInetMail.Parse(ms,true);
						}finally{
							ms.Close();
						}
						InetMail im;
						try {
							im = tsim.ToInetMail();
						}catch(ListTeiPublicExceptions.NotSupportedContentTransferEncodingException ex) {
							// A mail with an unsupported transfer encoding keeps its headers as
							// 7-bit plain text, and its body holds a note, the exception text and
							// the raw mail as Base64 lines.
							im = new InetMail();
							im.Headers = (MailHeaders)tsim.Headers.Clone();
							//just set Content-Transfer-Encoding to 7bit
							im.Headers["Content-Transfer-Encoding"] = "7bit";
							//set Content-Type to text/plain; charset=iso-2022-jp
							im.Headers["Content-Type"] = "text/plain; charset=iso-2022-jp";
							//embed unconvertable mail image as a Base64 text file
							StringBuilder sb2;
							sb2 = new StringBuilder();
							sb2.Append("　りすと亭V3よりV4への変換の際、このメールは変換できませんでした。\r\n");
							sb2.Append("\r\n");
							sb2.Append(ex.ToString());
							sb2.Append("\r\n\r\n");
							sb2.Append(toLimitedLengthBase64Text(tsim.ToString()));
							im.Body = sb2.ToString();
						}
						// Only mails with a non-empty X-Mail-Count are logged, under that number,
						// and a non-numeric value throws.
						string sx = im.Headers["X-Mail-Count"];
						if(sx!=null && sx.Trim().Length>0) {
							logm.AppendOutbox(im,int.Parse(sx),mldb.idName);
						}
						// Starts an empty buffer for the next mail.
						sb = new StringBuilder();
						continue;
					}
					sb.Append(line);
					sb.Append("\r\n");
				}
				}finally{
					sr.Close();
				}
			}
		}

		/// <summary>
		/// Uses the same file pattern as convertLogDB, so the raw outbox files are also kept next
		/// to the converted log.
		/// </summary>
		private void copyOutboxs(UpgradeV3.ML3OneML mldb) {
			string[] outboxs = Directory.GetFiles(srcDir , mldb.idName+".outbox*.ml3");
			foreach(string outbox in outboxs) {
				simpleCopy(Path.GetFileName(outbox));
			}
		}


		/// <summary>
		/// Raw copies come first, and convertCounter needs the database returned by
		/// convertBasicInfo.
		/// </summary>
		private void generateOneML(UpgradeV3.ML3OneML mldb) {
			simpleCopy(mldb.idName+".accesslog.ml3");
			simpleCopy(mldb.idName+".cmdinbox.ml3");
			simpleCopy(mldb.idName+".etcoutbox.ml3");
			simpleCopy(mldb.idName+".inbox.ml3");
			copyOutboxs(mldb);

			DataHandlerV4.BasicInfoDataBase basicInfoDB = convertBasicInfo(mldb);
			convertMemberList(mldb);
			convertCounter(mldb,basicInfoDB);
			convertLogDB(mldb);
		}

		private string srcDir;
		private string dstDir;
		private string schemaDirectory;
		private UpgradeV3.Contents contentsObj;
		/// <summary>
		/// Writes the port-level settings, taking REGIST from registID and every other field from
		/// the V3 contents under its lowercased name.
		/// </summary>
		private void generateContent(int port,string registID) {
			DataHandlerV4.OnePortDataBase db =
				new DataHandlerV4.OnePortDataBase(port,
				new DataHandlerV4.FileLayoutManagerForPort(dstDir),schemaDirectory);
			foreach(UISchema.PropertyEntry e in db.Schema) {
				string val;
				if(e.Name.ToLower()=="regist") {
					// A null registID removes the REGIST record instead of writing it.
					if(registID==null) {
						db.GetDB().RemoveRecord("REGIST");
						continue;
					}else{
						val = registID;
					}
				}else{
					val = contentsObj.GetProperty(e.Name.ToLower());
				}
				// Blank values are skipped, which leaves those fields as they are.
				if(val==null || val.Trim().Length==0) {
					continue;
				}
				db.UpdateField(e.Name , UISchema.UIDBField.CreateUIDBField(db.Schema , e.Name , val));
			}
			db.Update();
		}

		//create v3 contents object.
		//the directory owns the v3 contents.ml will not be changed.
		internal UpgradeV3.Contents CreateV3ContentsObject(string contentsFullPath) {
			// The V3 loader is given the directory of the contents file with a trailing separator,
			// e.g. C:\v3\contents.ml3 gives C:\v3\.
			string dir = Path.GetDirectoryName(contentsFullPath);
			if(dir.Length>0 && dir[dir.Length-1]!=Path.DirectorySeparatorChar) {
				dir = dir + Path.DirectorySeparatorChar;
			}
			return new UpgradeV3.Contents(dir);
		}

		/// <summary>
		/// Runs the whole conversion and reports progress at its start and end.
		/// </summary>
		internal void Convert(
			int port ,
			UpgradeV3.Contents sourceContents ,
			string targetFullPath ,
			string schemaDirectory ,
			string registID
			) {
			try {
				srcDir = sourceContents.ParamDirectory;
				dstDir = targetFullPath;
				this.schemaDirectory = schemaDirectory;
				updateStatus("作業中……");
				contentsObj = sourceContents;
				// All contents must be loaded before getContents lists the mailing lists.
				contentsObj.loadAllContents();
				foreach(UpgradeV3.ML3OneML mldb in contentsObj.getContents()) {
					generateOneML(mldb);
				}
				// This access log is shared by all lists, so it is copied once after the loop.
				simpleCopy("other_accesslog.ml3");
				updateStatus("Converting contents.ml3");
				generateContent(port,registID);
				updateStatus("完了");
			}catch(Exception) {
				//rollback
				Directory.Delete(targetFullPath,true);
				throw;
			}
		}
	}
}
