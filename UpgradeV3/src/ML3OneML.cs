/*
 * Loads the data of one list named by idName from files in paramDirectory: its basic info file,
 * member database and message counter. It also exposes file names built from the same prefix. The
 * constructor creates the basic info table, the SMTP server list and the black list, then calls
 * loadBasicInfo, loadMemberDB and loadMessageCount in that order. An IOException or
 * SyntaxErrorException stops the remaining steps and is reported to FatalErrorManager. Afterwards
 * the public tables and getters read what those loaders stored.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using LTUtil;
using LTSysDef;

namespace UpgradeV3
{
	public class ML3OneML
	{
		
		/// <summary>
		/// Left-pads the decimal form with zeros to digits characters, so fmt(42, 5) gives "00042",
		/// and values already that long are returned unchanged. Padding comes from an eight-zero
		/// string, so needing more than eight zeros makes Substring throw.
		/// </summary>
		public static System.String fmt(int val, int digits)
		{
			System.String s = System.Convert.ToString(val);
			if (s.Length < digits)
			{
				s = "00000000".Substring(0, digits - s.Length) + s;
			}
			return s;
		}
		
		public virtual System.String basicinfoFileName()
		{
			return paramDirectory + idName + ".basicinfo.ml3";
		}
		
		public virtual System.String membersFileName()
		{
			return paramDirectory + idName + ".members.ml3";
		}
		
		public virtual System.String counterFileName()
		{
			return paramDirectory + idName + ".counter.ml3";
		}
		
		public virtual System.String inboxFileName()
		{
			return paramDirectory + idName + ".inbox.ml3";
		}
		
		public virtual System.String cmdInboxFileName()
		{
			return paramDirectory + idName + ".cmdinbox.ml3";
		}
		
		public virtual System.String outboxFileName(int counter)
		{
			// Groups counters into files of 100: counter 1234 gives 1234 / 100 = 12, so the name
			// ends in ".outbox00000012.ml3", a name shared by counters 1200 to 1299.
			return paramDirectory + idName + ".outbox" + fmt(counter / 100, 8) + specialExt;
		}
		
		public System.IO.DirectoryInfo LogDBDirectory()
		{
			// Unlike the other names, this is a subdirectory, paramDirectory/idName/logs, built
			// with Path.Combine.
			return new System.IO.DirectoryInfo(System.IO.Path.Combine(System.IO.Path.Combine(paramDirectory, idName), "logs"));
		}
		
		public virtual System.String etcOutboxFileName()
		{
			return paramDirectory + idName + ".etcoutbox.ml3";
		}
		
		public virtual System.String titlesFileName()
		{
			return paramDirectory + idName + ".titles.ml3";
		}
		
		public virtual System.String titlesCacheFileName()
		{
			return paramDirectory + idName + ".ttlcache.ml3";
		}
		
		public virtual System.String niftyDBFileName()
		{
			return paramDirectory + idName + ".nifdb.ml3";
		}
		
		public virtual System.String accessLogFileName()
		{
			return paramDirectory + idName + ".accesslog.ml3";
		}
		
		public virtual System.String informationFileName()
		{
			return paramDirectory + idName + ".info.ml3";
		}

		public System.String idName;
		public System.String paramDirectory;
		
		public const System.String specialExt = ".ml3";
		internal const System.String crlf = "\r\n";
		public const System.String characterEncodeForLogs = "ISO-2022-JP";
		internal const System.String characterEncodeForMembers = "Shift_JIS";
		internal const System.String characterEncodeOfBasics = "Shift_JIS";
		internal const System.String DUMMY = "1";
		/// <summary>
		/// Filled from the [props] section and from free-text sections, keyed by lowercased names.
		/// </summary>
		private System.Collections.Hashtable basicInfo = null;
		/// <summary>
		/// Holds the trimmed, non-blank lines of [smtpservers] in file order.
		/// </summary>
		public System.Collections.ArrayList smtpServers = null;
		/// <summary>
		/// Keys are the trimmed [blacklist] lines, and each value is "1".
		/// </summary>
		public LTUtil.NoCaseHashtable blackList = null;
		private bool flagVerbose;
		
		/// <summary>
		/// Replaces each tab with one space; null gives null, and a string without tabs is returned
		/// as the same instance.
		/// </summary>
		public static System.String stripTab(System.String s)
		{
			if (s == null)
			{
				return null;
			}
			if ((s.IndexOf('\t')) == - 1)
			{
				return s;
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder("");
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\t')
				{
					sb.Append(" ");
				}
				else
				{
					sb.Append(s[i]);
				}
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// A missing key is false. Otherwise the value must parse as an integer: 0 is false and any
		/// other number is true, while a non-numeric value makes Int32.Parse throw FormatException.
		/// </summary>
		public virtual bool yesNoProperty(System.String propName)
		{
			System.String yn = (System.String) basicInfo[propName];
			if (yn == null)
			{
				return false;
			}
			if (System.Int32.Parse(yn) == 0)
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Returns an empty string instead of null for a missing key; the name must be lowercase to
		/// match the stored keys.
		/// </summary>
		public virtual System.String getProperty(System.String propName)
		{
			System.String val = (System.String) basicInfo[propName];
			if (val == null)
			{
				return "";
			}
			return val;
		}
		
		/// <summary>
		/// All member tables are keyed by the name in the first field of the members file;
		/// clearAllMembers replaces them with new tables.
		/// </summary>
		public LTUtil.NoCaseHashtable memberList = null;
		public LTUtil.NoCaseHashtable passwords = null;
		public LTUtil.NoCaseHashtable realUserNames = null;
		public LTUtil.NoCaseHashtable webPageURL = null;
		public LTUtil.NoCaseHashtable publicProfileFlags = null;
		public LTUtil.NoCaseHashtable distributionWays = null;
		public LTUtil.NoCaseHashtable postableMemberFlags = null;
		public LTUtil.NoCaseHashtable userComments = null;
		
		private void  clearAllMembers()
		{
			memberList = new LTUtil.NoCaseHashtable();
			passwords = new LTUtil.NoCaseHashtable();
			realUserNames = new LTUtil.NoCaseHashtable();
			webPageURL = new LTUtil.NoCaseHashtable();
			publicProfileFlags = new LTUtil.NoCaseHashtable();
			distributionWays = new LTUtil.NoCaseHashtable();
			postableMemberFlags = new LTUtil.NoCaseHashtable();
			userComments = new LTUtil.NoCaseHashtable();
		}
		
		/// <summary>
		/// Reads one member per line as tab-separated fields in a fixed order: name, password
		/// passed through Scanty.Decode, Base64 real name decoded as Shift_JIS, web page URL,
		/// postable flag, public profile flag, distribution way and Base64 comment. A line may stop
		/// after any field, which leaves the later tables without that member. distributionWays
		/// starts at "NORMAL", so short lines still get a value.
		/// </summary>
		private void  loadMemberDB()
		{
			// Runs before the existence check, so the tables are new and empty even when there is
			// no members file.
			clearAllMembers();
			if (!System.IO.File.Exists(membersFileName()))
			{
				return ;
			}
			System.IO.FileStream fs = new System.IO.FileStream(membersFileName(), System.IO.FileMode.Open, System.IO.FileAccess.Read);
			try
			{
                System.IO.StreamReader tr = new System.IO.StreamReader(fs, LTUtil.MyEncoding.GetEncoding(characterEncodeForMembers));
				for (; ; )
				{
					System.String tmp = tr.ReadLine();
					if (tmp == null)
					{
						break;
					}
					if (tmp.Length <= 0)
					{
						continue;
					}
					// Adjacent tabs give empty fields, so the field positions stay fixed when a
					// field is blank.
					MyStringTokenizer tokenizer = new MyStringTokenizer(tmp, "\t");
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					System.String name = tokenizer.nextToken();
					memberList.put(name, name);
					distributionWays.put(name, "NORMAL");
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					passwords.put(name, Scanty.Decode(tokenizer.nextToken()));
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					System.String base64RealName = tokenizer.nextToken();
                    System.String realName = CodeConvert.SByteToStringShiftJIS(Base64.decode(base64RealName));
					realUserNames.put(name, realName);
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					webPageURL.put(name, tokenizer.nextToken());
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					postableMemberFlags.put(name, tokenizer.nextToken());
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					publicProfileFlags.put(name, tokenizer.nextToken());
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					distributionWays.put(name, tokenizer.nextToken());
					if (tokenizer.hasMoreTokens() == false)
					{
						continue;
					}
					System.String base64Comment = tokenizer.nextToken();
                    System.String comment = CodeConvert.SByteToStringShiftJIS(Base64.decode(base64Comment));
					userComments.put(name, comment);
				}
			}
			finally
			{
				fs.Close();
			}
		}
		
		/// <summary>
		/// Collects the body of a free-text section: lines are joined with CRLF, ';' lines are
		/// dropped and blank lines are kept, until end of file or a line starting with '['. The
		/// stopping line is appended to lastLine (nothing at end of file), so the caller can
		/// examine it without rereading.
		/// </summary>
		private System.String loadSJTextSub(System.IO.StreamReader dataIn, System.Text.StringBuilder lastLine)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder("");
			System.String temp = dataIn.ReadLine();
			for (; ; )
			{
				if (temp == null)
				{
					break;
				}
				if (temp.Length >= 1 && temp.Substring(0, 1).Equals("["))
				{
					break;
				}
				if (temp.Length >= 1)
				{
					if (temp.Substring(0, 1).Equals(";"))
					{
						temp = dataIn.ReadLine();
						continue;
					}
				}
				sb.Append(temp);
				sb.Append(crlf);
				temp = dataIn.ReadLine();
				continue;
			}
			if (temp == null)
			{
				lastLine.Append("");
			}
			else
			{
				lastLine.Append(temp);
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Sections may come in any order: [props], [smtpservers] and [blacklist] are matched
		/// exactly and case-insensitively, and any other header ending in ']' is read as free text.
		/// A missing file makes FileStream throw FileNotFoundException, which the constructor
		/// catches as an IOException.
		/// </summary>
		private void  loadBasicInfo(System.String filename)
		{
			System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			try
			{
                System.IO.StreamReader dataIn = new System.IO.StreamReader(fs, LTUtil.MyEncoding.GetEncoding(characterEncodeOfBasics));
				System.String temp = dataIn.ReadLine();
				for (; ; )
				{
					if (temp == null)
					{
						break;
					}
					if (temp.Length == 0)
					{
						temp = dataIn.ReadLine();
						continue;
					}
					if (temp.Length >= 1 && temp.Substring(0, 1).Equals(";"))
					{
						temp = dataIn.ReadLine();
						continue;
					}
					if (temp.ToLower().Equals("[props]"))
					{
						for (; ; )
						{
							temp = dataIn.ReadLine();
							if (temp == null)
							{
								break;
							}
							if (temp.Length >= 1 && temp.Substring(0, 1).Equals("["))
							{
								break;
							}
							if (temp.Length >= 1)
							{
								if (temp.Substring(0, 1).Equals(";"))
								{
									continue;
								}
							}
							if (temp.Length == 0)
							{
								continue;
							}
							int ev = temp.IndexOf('=');
							if (ev <= 0)
							{
								throw new SyntaxErrorException("property requires 'nn=vv': " + temp);
							}
							System.String pn = temp.Substring(0, ev).ToLower();
							// Three password properties are passed through Scanty.Decode before
							// storing; all other values are stored as written after the first '='.
							if (pn.ToUpper().Equals("POPACCOUNTPASSWORD") || pn.ToUpper().Equals("CMDPOPACCOUNTPASSWORD") || pn.ToUpper().Equals("MLADMINPASSWORD"))
							{
								basicInfo[pn] = LTUtil.Scanty.Decode(temp.Substring(ev + 1));
							}
							else
							{
								basicInfo[pn] = temp.Substring(ev + 1);
							}
						}
						continue;
					}
					if (temp.ToLower().Equals("[smtpservers]"))
					{
						for (; ; )
						{
							temp = dataIn.ReadLine();
							if (temp == null)
							{
								break;
							}
							if (temp.Length >= 1 && temp.Substring(0, 1).Equals("["))
							{
								break;
							}
							if (temp.Length >= 1)
							{
								if (temp.Substring(0, 1).Equals(";"))
								{
									continue;
								}
							}
							if (temp.Trim().Length == 0)
							{
								continue;
							}
							smtpServers.Add(temp.Trim());
						}
						continue;
					}
					if (temp.ToLower().Equals("[blacklist]"))
					{
						for (; ; )
						{
							temp = dataIn.ReadLine();
							if (temp == null)
							{
								break;
							}
							if (temp.Length >= 1 && temp.Substring(0, 1).Equals("["))
							{
								break;
							}
							if (temp.Length >= 1)
							{
								if (temp.Substring(0, 1).Equals(";"))
								{
									continue;
								}
							}
							if (temp.Trim().Length == 0)
							{
								continue;
							}
							blackList.put(temp.Trim(), "1");
						}
						continue;
					}
					// By this point the line is not blank, not a comment and not a known header,
					// so anything not starting with '[' is an error.
					if (temp[0] != '[')
					{
						throw new SyntaxErrorException("Basic Info has unknow section:" + temp);
					}
					// A line that starts with '[' but does not end with ']' is skipped like a
					// comment.
					if (temp[temp.Length - 1] != ']')
					{
						temp = dataIn.ReadLine();
						continue;
					}
					System.Text.StringBuilder lastLine = new System.Text.StringBuilder("");
					System.String val = loadSJTextSub(dataIn, lastLine);
					// The text is stored under the lowercased name between the brackets:
					// "[Welcome]" followed by "Hi" and "there" stores "Hi\r\nthere\r\n" under
					// "welcome".
					basicInfo[temp.Substring(1, temp.Length - 2).ToLower()] = val;
					// At end of file lastLine is empty, so the next pass takes the blank-line
					// branch, reads null and ends the loop.
					temp = lastLine.ToString();
				}
			}
			finally
			{
				fs.Close();
			}
		}
		
		/// <summary>
		/// Turns every line ending, whether CR, LF or CRLF, into CRLF and ends the last line with
		/// CRLF, then trims repeated trailing blank lines down to a single line ending. For
		/// example, "a\rb\n\n" becomes "a\r\nb\r\n\r\n" and then "a\r\nb\r\n".
		/// </summary>
		private System.String cleanCRLF(System.String s)
		{
			System.Text.StringBuilder ret = new System.Text.StringBuilder();
			int s1 = 0;
			for (; ; )
			{
				if (s1 >= s.Length)
				{
					break;
				}
				int e1 = 0;
                int cri = s.IndexOf('\r', s1);
                int lfi = s.IndexOf('\n', s1);
                System.String seg;

				if (cri == - 1 && lfi == - 1)
				{
					// last line has no CRLF
					seg = s.Substring(s1);
					if (seg.Length <= 0)
					{
						break;
					}
					ret.Append(seg);
					ret.Append(crlf);
					break;
				}
				if (cri == - 1)
				{
					e1 = lfi;
				}
				else if (lfi == - 1)
				{
					e1 = cri;
				}
				else
				{
					e1 = System.Math.Min(cri, lfi);
				}
				seg = s.Substring(s1, e1 - s1);
				ret.Append(seg);
				ret.Append(crlf);
				// A CR directly followed by LF counts as one break, so both characters are
				// skipped; a lone CR or LF skips one.
				if (s[e1] == '\r' && s.Length > e1 + 1 && s[e1 + 1] == '\n')
				{
					s1 = e1 + 2;
				}
				else
				{
					s1 = e1 + 1;
				}
			}
			for (; ; )
			{
				if (!ret.ToString().EndsWith("\r\n\r\n"))
				{
					break;
				}
				ret.Length = ret.Length - 2;
			}
			return ret.ToString();
		}
		
		private int messageCount;
		/// <summary>
		/// Reads the first line of the counter file as the count. A missing file or a blank first
		/// line gives 0, while non-numeric text makes Int32.Parse throw.
		/// </summary>
		private void  loadMessageCount()
		{
			System.IO.FileStream fs = null;
			try
			{
				fs = new System.IO.FileStream(counterFileName(), System.IO.FileMode.Open, System.IO.FileAccess.Read);
			}
			catch (System.IO.FileNotFoundException ex)
			{
				messageCount = 0;
				LTUtil.Verbose.WriteLine(ex);
				return ;
			}
			try
			{
				System.IO.StreamReader tr = new System.IO.StreamReader(fs);
				System.String count = tr.ReadLine();
				if (count == null || count.Trim().Length == 0)
				{
					messageCount = 0;
				}
				else
				{
					messageCount = System.Int32.Parse(count);
				}
			}
			finally
			{
				fs.Close();
			}
		}
		
		public virtual int lastCount()
		{
			return messageCount;
		}
		
		/// <summary>
		/// The address is passed through RFC2822.MailAddressOnly before the passwords lookup.
		/// </summary>
		public virtual System.String getMemberPassword(System.String address)
		{
			address = LTUtil.RFC2822.MailAddressOnly(address);
			return (System.String) passwords.get(address);
		}
		
		/// <summary>
		/// The collections that loadBasicInfo fills must be created before it runs. Because the
		/// loaders run in order, a failure in the basic info file leaves the member tables null and
		/// the count at 0.
		/// </summary>
		public ML3OneML(System.String idName, System.String paramDirectory, bool flagVerbose):base()
		{
			lock (this)
			{
				basicInfo = new System.Collections.Hashtable();
				smtpServers = new System.Collections.ArrayList();
				blackList = new LTUtil.NoCaseHashtable();
				this.idName = idName;
				this.paramDirectory = paramDirectory;
				this.flagVerbose = flagVerbose;
				try
				{
					loadBasicInfo(basicinfoFileName());
					loadMemberDB();
					loadMessageCount();
				}
				catch (System.IO.IOException e)
				{
					FatalErrorManager.Report("IOException in " + idName + ", Delivery aborted: " + e);
				}
				catch (SyntaxErrorException e)
				{
					FatalErrorManager.Report("SyntaxErrorException in " + idName + ", Delivery aborted: " + e);
				}
			}
		}
	}
}
