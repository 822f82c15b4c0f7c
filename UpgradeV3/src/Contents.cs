/*
 * Reads the contents.ml3 index in a parameter directory into a property table and a list of names,
 * then turns each name into an ML3OneML when the list is first requested. The constructor
 * normalizes the directory, creates the empty tables and calls load, reporting IO and syntax
 * errors to FatalErrorManager instead of throwing. getContents builds the ML3OneML list through
 * loadAllContents on first use and hands out copies. The property getters read the table filled by
 * load and fall back to defaults when a key is missing or cannot be parsed.
 */
using System;
using System.Collections;
using System.IO;
using LTSysDef;
using LTUtil;

namespace UpgradeV3
{
	public class Contents
	{
		public string ParamDirectory
		{
			get
			{
				return paramDirectory;
			}
			
		}
		
		public const System.String contentsFileName = "contents.ml3";
		public const System.String characterEncodeOfContents = "Shift_JIS";
		
		internal const System.String limitFileName = "system.ml3";
		
		/// <summary>
		/// Ends in the platform separator unless it is empty, because file names are built from it
		/// by plain concatenation.
		/// </summary>
		private System.String paramDirectory;
		
		private System.String filenameContents;
		/// <summary>
		/// Names from the [list] section in file order; each one becomes the idName of an ML3OneML.
		/// </summary>
		private System.Collections.ArrayList contentsByName;
		/// <summary>
		/// Stays null until the first loadAllContents call; getContents uses that null to trigger
		/// loading.
		/// </summary>
		private System.Collections.ArrayList contentsByML3OneML;
		
		/// <summary>
		/// Keys are stored lowercased by load, so lookups must use lowercase names.
		/// </summary>
		private System.Collections.Hashtable props;
		
		public System.String GetProperty(System.String name)
		{
			// Returns null for an absent key, as Hashtable does; unlike the typed getters below,
			// no default is applied.
			return (System.String) props[name];
		}
		
		/// <summary>
		/// Uses the byte length of the named path as a number, capped at 9999, and a missing path
		/// also yields 9999; for example, a 120-byte file gives 120 and a 20000-byte file gives
		/// 9999.
		/// </summary>
		internal static int getLicenseLimit(System.String fileName)
		{
			int num = 9999;
			System.IO.FileInfo fi = new System.IO.FileInfo(fileName);
			if (System.IO.File.Exists(fi.FullName) || System.IO.Directory.Exists(fi.FullName))
			{
				long flen = LTUtil.SupportClass.FileLength(fi);
				if (flen > 9999)
				{
					flen = 9999;
				}
				num = (int) flen;
			}
			return num;
		}
		
		private const int defaultPollingInterval = 3;
		private const int defaultMaxSessions = 32;
		
		/// <summary>
		/// A missing interval property gives 3, and so does a value that Int32.Parse rejects with
		/// FormatException, such as "abc".
		/// </summary>
		public virtual int pollingInterval()
		{
			System.Object intvl = props["interval"];
			if (intvl == null)
			{
				return defaultPollingInterval;
			}
			int i;
			try
			{
				i = System.Int32.Parse((System.String) intvl);
			}
			catch (System.FormatException ex)
			{
				LTUtil.Verbose.WriteLine(ex);
				return defaultPollingInterval;
			}
			return i;
		}
		
		/// <summary>
		/// Follows the same pattern as pollingInterval for maxsessions, defaulting to 32.
		/// </summary>
		public virtual int maxSessions()
		{
			System.Object maxSessions = props["maxsessions"];
			if (maxSessions == null)
			{
				return defaultMaxSessions;
			}
			int i;
			try
			{
				i = System.Int32.Parse((System.String) maxSessions);
			}
			catch (System.FormatException ex)
			{
				LTUtil.Verbose.WriteLine(ex);
				return defaultMaxSessions;
			}
			return i;
		}
		
		/// <summary>
		/// This and getSuperAdminPassword return an empty string rather than null when the key is
		/// absent; the password has already been passed through Scanty.Decode by load.
		/// </summary>
		public virtual System.String getSuperAdminAddress()
		{
			System.Object adrs = props["address"];
			if (adrs == null)
			{
				return "";
			}
			return (System.String) adrs;
		}
		
		public virtual System.String getSuperAdminPassword()
		{
			System.Object password = props["password"];
			if (password == null)
			{
				return "";
			}
			return (System.String) password;
		}
		
		/// <summary>
		/// At top level, blank and ';' lines are skipped, and only [props] and [list] headers are
		/// allowed, matched exactly and case-insensitively; any other line throws
		/// SyntaxErrorException. A missing file leaves both tables empty without an error.
		/// </summary>
		private void  load()
		{
			lock (this)
			{
				System.IO.FileInfo dirinfo = new System.IO.FileInfo(filenameContents);
				if (!System.IO.File.Exists(dirinfo.FullName) && !System.IO.Directory.Exists(dirinfo.FullName))
				{
					return ;
				}
				// The finally block closes the stream even when parsing throws.
				System.IO.FileStream fs = new System.IO.FileStream(filenameContents, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				try
				{
                    System.IO.StreamReader dataIn = new System.IO.StreamReader(fs, LTUtil.MyEncoding.GetEncoding(characterEncodeOfContents));
					System.String temp = dataIn.ReadLine();
					while (true)
					{
						if (temp == null)
						{
							break;
						}
						if (temp.Length == 0)
						{
						}
						else
						{
							/* OK */
							if (temp.Length >= 1 && temp.Substring(0, 1).Equals(";"))
							{
							}
							else
							{
								/* OK */
								if (temp.ToLower().Equals("[props]"))
								{
									// Each section loop stops at end of file or at the next line
									// starting with '['. The continue after it re-examines that
									// stopping line as a header without reading another line.
									while (true)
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
										// The key is the text before the first '=', lowercased,
										// and the value is the untrimmed rest. "Interval=5" stores
										// "5" under "interval", while "=5" or a line without '='
										// throws.
										int ev = temp.IndexOf('=');
										if (ev <= 0)
										{
											throw new SyntaxErrorException("property requires 'nn=vv': " + temp);
										}
										System.String pn = temp.Substring(0, ev).ToLower();
										if (pn.ToUpper().Equals("PASSWORD"))
										{
											// Only the password value is passed through
											// Scanty.Decode before it is stored.
											props[pn] = LTUtil.Scanty.Decode(temp.Substring(ev + 1));
										}
										else
										{
											props[pn] = temp.Substring(ev + 1);
										}
									}
									continue;
								}
								if (temp.ToLower().Equals("[list]"))
								{
									while (true)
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
										// Entries are trimmed, and whitespace-only lines are
										// skipped.
										contentsByName.Add(temp.Trim());
									}
									continue;
								}
								throw new SyntaxErrorException("Basic Info has unknow section:" + temp);
							}
						}

						// Only blank and comment lines reach this read; the section branches
						// continue earlier.
						temp = dataIn.ReadLine();
					}
				}
				finally
				{
					fs.Close();
				}
			}
		}
		
		/// <summary>
		/// Rebuilds the list from scratch on each call. A name whose ML3OneML construction throws a
		/// syntax or IO exception is reported and left out, so the list can be shorter than
		/// contentsByName.
		/// </summary>
		public virtual void  loadAllContents()
		{
			lock (this)
			{
				contentsByML3OneML = new System.Collections.ArrayList();
				System.Collections.IEnumerator itr = contentsByName.GetEnumerator();
				while (itr.MoveNext())
				{
					System.String name = (System.String) itr.Current;
					try
					{
						ML3OneML c = new ML3OneML(name, paramDirectory, false);
						contentsByML3OneML.Add(c);
					}
					catch (SyntaxErrorException e)
					{
						LTSysDef.FatalErrorManager.Report("SyntaxErrorException in " + name + ", " + e.ToString());
					}
					catch (System.IO.IOException e)
					{
						LTSysDef.FatalErrorManager.Report("IOExeption in " + name + ", " + e.ToString());
					}
				}
			}
		}
		
		public virtual System.Collections.ArrayList getContents()
		{
			if (contentsByML3OneML == null)
			{
				loadAllContents();
			}
			// ArrayList.Clone is a shallow copy: callers can reorder or drop entries without
			// changing this list, but they share the ML3OneML objects.
			return (System.Collections.ArrayList) contentsByML3OneML.Clone();
		}
		
		public Contents(System.String paramDirectory):base()
		{
			// An empty directory stays empty, so the index is then opened as a relative
			// contents.ml3.
			if (paramDirectory.Length > 0 && paramDirectory[paramDirectory.Length - 1] != System.IO.Path.DirectorySeparatorChar)
			{
				paramDirectory = paramDirectory + System.IO.Path.DirectorySeparatorChar;
			}
			this.paramDirectory = paramDirectory;
			filenameContents = paramDirectory + contentsFileName;
			// The tables must exist before load runs, because load writes into them.
			props = new System.Collections.Hashtable();
			contentsByName = new System.Collections.ArrayList();
			try
			{
				load();
			}
			catch (System.IO.IOException e)
			{
				LTSysDef.FatalErrorManager.Report("IOException in " + filenameContents + ", " + e.ToString());
			}
			catch (SyntaxErrorException e)
			{
				LTSysDef.FatalErrorManager.Report("SyntaxErrorException in " + filenameContents + ", " + e.ToString());
			}
		}
	}
}
