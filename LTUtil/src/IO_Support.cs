/*
 * Provides the file and network plumbing for mail processing. MyInputQueue keeps each item as a
 * file in one directory, named by an integer id plus a suffix built from a list id and a command
 * string. Its adds, moves, reads and removals take a lock shared by every queue in the process.
 * DelayedRequest builds on it to store notification records under random ids and to drop records
 * older than three days when PollItems runs. Pop speaks POP3 over a TcpClient through ISO-8859-1
 * streams, so message bytes pass through one for one as characters, and it expects connect, then
 * authenticate, then the mailbox commands. QuotedPrintable converts bytes to and from
 * quoted-printable text, EncodingChangeableStreamReader decodes a stream line by line in an
 * encoding that can be switched, and OffsetFileReader reads lines from a chosen byte offset.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LTSysDef;
using SimpleCharTestLib;

namespace LTUtil
{	
	/// <summary>
	/// Decodes the stream one byte line at a time with whatever CurrentEncoding holds when that
	/// line is fetched, so a caller can read some lines in one encoding and switch before the next.
	/// CurrentEncoding must be set before the first read, because readNextUnit decodes with it.
	/// </summary>
	public class EncodingChangeableStreamReader: TextReader
	{
		/// <summary>
		/// Starts empty so that the first Read, Read(char[]) or ReadLine call triggers
		/// readNextUnit.
		/// </summary>
		private System.String currentLine = "";
		private int pointerInLine = 0;
		private System.IO.Stream stream;
		private System.Text.Encoding encoding;
		private bool firstTime = true;
		
		public EncodingChangeableStreamReader(System.IO.Stream stream)
		{
			this.stream = stream;
		}
		
		/// <summary>
		/// Collects raw bytes up to and including the next LF, or up to end of stream, and decodes
		/// them as one unit. At end of stream this yields an empty string, which every read method
		/// takes as end of input.
		/// </summary>
		private void  readNextUnit()
		{
			byte[] ar = new byte[2048];
			int offset = 0;
			while (true)
			{
				int read = stream.ReadByte();
				if (read == - 1)
				{
					break;
				}

				// Grows the buffer before it fills. For example, at offset 2047 the 2048-byte
				// buffer is copied into one of 4094 bytes, so long lines stay whole.
				if (offset >= ar.GetUpperBound(0))
				{
					byte[] v = new byte[ar.GetUpperBound(0) * 2];
					ar.CopyTo(v, 0);
					ar = v;
				}
				
				ar[offset++] = (byte) read;
				
				if (read == '\n')
				{
					break;
				}
			}			
			
			currentLine = encoding.GetString(ar, 0, offset);
			pointerInLine = 0;

			// Only the first decoded unit of the stream is checked for the byte-order mark.
			if (firstTime)
			{
				if (currentLine.StartsWith("\uFEFF", StringComparison.Ordinal)) // Byte-order mark at file head, as decoded.
				{
					pointerInLine++; // skip
				}
				firstTime = false;
			}
		}

		public virtual System.IO.Stream BaseStream
		{
			get
			{
				return this.stream;
			}			
		}

		public System.Text.Encoding CurrentEncoding
		{
			get
			{
				return this.encoding;
			}
			
			set
			{
				this.encoding = value;
			}			
		}

		/// <summary>
		/// Returns the next character of the current unit and refills at its end; -1 means the
		/// stream is exhausted.
		/// </summary>
		public override int Read()
		{
			if (pointerInLine >= currentLine.Length)
			{
				readNextUnit();
				if (currentLine.Length == 0)
					return - 1;
			}
			
			return currentLine[pointerInLine++];
		}
		
		/// <summary>
		/// Copies up to len characters, crossing unit boundaries. It returns fewer, possibly 0,
		/// once the stream ends.
		/// </summary>
		public override int Read(char[] array, int from, int len)
		{
			int actual;
			for (actual = 0; actual < len; actual++)
			{
				if (pointerInLine >= currentLine.Length)
				{
					readNextUnit();
					if (currentLine.Length == 0)
						break;
				}
				array[from+actual] = currentLine[pointerInLine++];
			}
			return actual;
		}
		
		/// <summary>
		/// Returns whatever remains of the current unit minus its line break, so characters already
		/// taken by Read are not repeated; for example, "abc\r\n" gives "abc". A unit always ends
		/// at LF, so a trailing lone CR is only seen on a last line that has no LF.
		/// </summary>
		public override System.String ReadLine()
		{
			if(pointerInLine >= currentLine.Length)
			{
				readNextUnit();
				if (currentLine.Length == 0)
					return null;
			}
			int linebreakLength = 0;
			if (currentLine.EndsWith("\r\n")) 
				linebreakLength = 2;
			else if (currentLine.EndsWith("\r"))
				linebreakLength = 1;
			else if (currentLine.EndsWith("\n"))
				linebreakLength = 1;
			System.String rest = currentLine.Substring(pointerInLine, (currentLine.Length - pointerInLine) - linebreakLength);
	
			// Marks the unit as consumed so the next call fetches a fresh one.
			pointerInLine = currentLine.Length;	
			return rest;
		}
		
		/// <summary>
		/// Builds the text one character at a time through Read, so it sees encoding changes made
		/// before the call.
		/// </summary>
		public override System.String ReadToEnd()
		{
			System.Text.StringBuilder text = new System.Text.StringBuilder();
				
			while (true)
			{
				int read = this.Read();
				if (read == - 1)
				{
					break;
				}
				text.Append((char) read);
			}
			return text.ToString();
		}
		
		public override void  Close()
		{
			stream.Close();
		}
	}
	
	/// <summary>
	/// Each item is a file named paramDirectory + id + "." + mlid + cmdString; for example, id 7
	/// with mlid "ml" and cmdString "x" gives "7.mlx". paramDirectory is concatenated directly, so
	/// it needs a trailing separator for the files to land inside it.
	/// </summary>
	public class MyInputQueue
	{	
		private System.String endString = null;
		private System.String paramDirectory = null;
		
		/// <summary>
		/// Always returns the Type of MyInputQueue itself, even for subclasses. All queue and
		/// DelayedRequest instances therefore lock on one object, which serialises them within the
		/// process but not across processes.
		/// </summary>
		protected System.Type getMyType()
		{
			return System.Type.GetType("LTUtil.MyInputQueue");
		}

		/// <summary>
		/// Glob pattern for Directory.GetFiles that matches every item of this queue.
		/// </summary>
		private System.String mask
		{
			get
			{
				return "*" + endString;
			}
		}
		
		/// <summary>
		/// Strips the suffix and parses what remains. A name whose prefix is not an integer is
		/// logged and yields -1, and that -1 still appears in the ID lists.
		/// </summary>
		private int getID(System.String fullname)
		{
			System.IO.FileInfo f = new System.IO.FileInfo(fullname);
			System.String name = f.Name;
			System.String idString = name.Substring(0, name.Length - endString.Length);
			
			try
			{
				return System.Int32.Parse(idString);
			}
			catch (System.FormatException e)
			{
				Verbose.WriteLine(e);
				return - 1;
			}
		}

		private System.String makeFileName(int id)
		{
			return paramDirectory + id + endString;
		}
		
		public MyInputQueueTempFile CreateTempFile()
		{
			return new MyInputQueueTempFile(paramDirectory);
		}
		
		/// <summary>
		/// Returns ids in the order the directory lists the files, without sorting and without
		/// taking the lock.
		/// </summary>
		public System.Collections.ArrayList GetIDList()
		{
			System.String[] strings = System.IO.Directory.GetFiles(paramDirectory, mask);
			System.Collections.ArrayList returnValue = new System.Collections.ArrayList();
			for (int i = 0, count = strings.Length; i < count; i++)
			{
				int id = getID(strings[i]);
				returnValue.Add(id);
			}
			return returnValue;
		}
		
		private System.Collections.ArrayList getSortedIDList()
		{
			System.String[] strings = System.IO.Directory.GetFiles(paramDirectory, mask);
			System.Collections.ArrayList returnValue = new System.Collections.ArrayList();
			for (int i = 0, count = strings.Length; i < count; i++)
			{
				int id = getID(strings[i]);
				returnValue.Add(id);
			}
			returnValue.Sort();
			return returnValue;
		}
		
		/// <summary>
		/// Returns -1 when the queue holds no items.
		/// </summary>
		public int GetMinID()
		{
			System.Collections.ArrayList minlist = getSortedIDList();
			if (minlist.Count == 0)
				return - 1;
			return (System.Int32) minlist[0];
		}
		
		public int GetMaxID()
		{
			System.Collections.ArrayList maxlist = getSortedIDList();
			if (maxlist.Count == 0)
				return - 1;
			return (System.Int32) maxlist[maxlist.Count - 1];
		}
		
		/// <summary>
		/// Starts one past the highest id and skips ids whose files exist: an empty queue gives 0,
		/// and ids {3, 5} give 6. Callers hold the lock, so two adders in this process cannot pick
		/// the same id.
		/// </summary>
		private int seekNewID()
		{
			int id = GetMaxID() + 1;
			while (true)
			{
				if (!CheckID(id))
				{
					break;
				}
				id++;
			}
			return id;
		}
		
		private void  rawAddItem(int id, byte[] ar, int offset, int count)
		{
			System.String name = makeFileName(id);
			// FileMode.CreateNew throws if the file already exists instead of overwriting it.
			System.IO.FileStream os = new FileStreamWithWait(name, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None).BaseStream;
			try
			{
				os.Write(ar, offset, count);
			}
			finally
			{
				os.Close();
			}
		}

		/// <summary>
		/// Unlike the byte overload, this overwrites an existing file, so callers pick an id that
		/// CheckID reported free. The encoding name is resolved through MyEncoding.GetEncoding.
		/// </summary>
		protected void rawAddItem(int id, System.String s, System.String encoding)
		{
			System.String name = makeFileName(id);
			System.IO.StreamWriter writer = new System.IO.StreamWriter(name, false, MyEncoding.GetEncoding(encoding));
			try
			{
				writer.Write(s);
			}
			finally
			{
				writer.Close();
			}

		}

	  /// <summary>
	  /// Id allocation and the write happen under one lock acquisition; releasing the lock between
	  /// them could let another adder claim the same id.
	  /// </summary>
	  public void AddItem(System.String s, string encoding)
		{
      lock (getMyType())
			{
		    int id = seekNewID();
		    rawAddItem(id, s, encoding);
			}
		}

		public void AddItem(byte[] ar, int offset, int count)
		{
      lock (getMyType())
			{
				int id = seekNewID();
				rawAddItem(id, ar, offset, count);
			}
		}
		
		/// <summary>
		/// Renames the temporary file into the queue, so afterwards nothing remains at its old
		/// path.
		/// </summary>
		public void  AddItem(MyInputQueueTempFile tempFile)
		{
      lock (getMyType())
			{
				System.IO.File.Move(tempFile.FullPath, makeFileName(seekNewID()));
			}			
		}
		
		private void  removeItem(int id)
		{
			System.String name = makeFileName(id);
			System.IO.File.Delete(name);
		}

		public void  RemoveItem(int id)
		{
      lock (getMyType())
			{
				removeItem(id);
			}
		}
		
		/// <summary>
		/// Reads the item and applies the predicate under one lock, so the item cannot be replaced
		/// between the test and the delete. The nested lock taken by GetItem is re-entered by the
		/// same thread. A missing item is ignored.
		/// </summary>
		public void  ConditionalRemoveItem(int id, IsRemoveRequired isRemoveRequired, System.String encodingName)
		{
			lock (getMyType())
			{
				System.String s = GetItem(id, encodingName);
				if (s == null)
					return ;
				if (isRemoveRequired(s))
				{
					removeItem(id);
				}
			}
		}
		
		/// <summary>
		/// Only tests whether the file exists and takes no lock, so the answer can change before
		/// the caller acts on it.
		/// </summary>
		public bool CheckID(int id)
		{
			return System.IO.File.Exists(makeFileName(id));
		}

		/// <summary>
		/// Returns null when the item file does not exist; otherwise returns the whole file decoded
		/// with the named encoding.
		/// </summary>
		public System.String GetItem(int id, string encoding)
		{
			System.String name = makeFileName(id);
			lock (getMyType())
			{
				if (!System.IO.File.Exists(name))
					return null;
				System.IO.StreamReader f = new System.IO.StreamReader(new FileStreamWithWait(name, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None).BaseStream, MyEncoding.GetEncoding(encoding));
				try
				{
					return f.ReadToEnd();
				}
				finally
				{
					f.Close();
				}
			}
		}
		
		/// <summary>
		/// Reads the whole file with a single Read call into an array sized to the file length.
		/// </summary>
		public byte[] getItem(int id)
		{
			System.String name = makeFileName(id);
			lock (getMyType())
			{
				if (!System.IO.File.Exists(name))
					return null;
				System.IO.FileStream stream = new FileStreamWithWait(name, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None).BaseStream;
				try
				{
					byte[] ar = new byte[stream.Length];
					stream.Read(ar, 0, (int) stream.Length);
					return ar;
				}
				finally
				{
					stream.Close();
				}
			}
		}
		
		/// <summary>
		/// Moves item id out of srcQ and gives it the next free id in this queue, so its id may
		/// change.
		/// </summary>
		public void  MoveFrom(MyInputQueue srcQ, int id)
		{
      lock (getMyType())
			{
				System.IO.File.Move(srcQ.makeFileName(id), makeFileName(seekNewID()));
			}
		}
		
		public MyInputQueue(System.String paramDirectory, System.String mlid, System.String cmdString)
		{
			this.paramDirectory = paramDirectory;
			// The leading dot separates the numeric id from the list id in every file name.
			this.endString = "." + mlid + cmdString;
		}
	}
	
	/// <summary>
	/// Records are UTF-8 text, one field per CRLF-terminated line: a kind marker, a yyyyMMddHHmmss
	/// local timestamp, then the request fields. Ids are random rather than sequential.
	/// </summary>
	public class DelayedRequest:MyInputQueue
	{
		internal const System.String crlf = "\r\n";

		public const System.String magicPasswordNotify = "magicPasswordNotify";
		public const System.String magicJoinNotify = "magicJoinNotify";
		
		internal const System.String dateFormat = "yyyyMMddHHmmss";
		
		/// <summary>
		/// These delimiters surround idName.id in a notify code; ExtractNotifyCode searches for
		/// these exact strings.
		/// </summary>
		internal const System.String specialMagicNotifyCodeOpen = "!#%&=ABc01";
		internal const System.String specialMagicNotifyCodeClose = "21hFE=&$#!";

		private static readonly RandomNumberGenerator randomGenerator = new RNGCryptoServiceProvider();
		
		public System.String MakeNotifyCode(System.String idName, int id)
		{
			return specialMagicNotifyCodeOpen + idName + "." + id + specialMagicNotifyCodeClose;
		}

		/// <summary>
		/// Takes the first open marker for idName and the first close marker anywhere in target,
		/// and parses the digits between them. For idName "join" and id 42, text containing the
		/// code gives 42. A close marker that comes first, a missing marker or non-numeric content
		/// gives -1.
		/// </summary>
		public int ExtractNotifyCode(System.String target, System.String idName)
		{
			if (target == null || idName == null)
				return - 1;
			System.String startString = specialMagicNotifyCodeOpen + idName + ".";
			int codePlace = target.IndexOf(startString);
			int endPlace = target.IndexOf(specialMagicNotifyCodeClose);
			if (codePlace < 0)
				return - 1;
			if (endPlace < 0)
				return - 1;
			if (codePlace >= endPlace)
				return - 1;
			System.String id = target.Substring(codePlace + startString.Length, endPlace - (codePlace + startString.Length));
			try
			{
				return System.Int32.Parse(id);
			}
			catch (System.FormatException e)
			{
				Verbose.WriteLine(e);
				return - 1;
			}
		}

		/// <summary>
		/// Scales 32 random bits into the range [0, 1000000000). For example, 2147483648 becomes
		/// 0.5 × 1e9 = 500000000, so the result is never negative and always fits an int.
		/// </summary>
		private int rawGenerateRandomID()
		{
			byte[] bytes = new byte[4];
			randomGenerator.GetBytes(bytes);
			double d = (BitConverter.ToUInt32(bytes, 0) / 4294967296.0) * 1000000000;
			return (int) d;
		}
		
		/// <summary>
		/// Draws again until no item file has the id. Callers hold the lock, so the check and the
		/// following write are not interleaved with another registration in this process.
		/// </summary>
		private int generateRandomID()
		{
			int id;
			do 
			{
				id = rawGenerateRandomID();
			}
			while (CheckID(id));
			return id;
		}

		private System.String makeDateString(System.DateTime d)
		{
			return d.ToString(dateFormat);
		}

		/// <summary>
		/// Parses fixed positions of the 14-digit form. A shorter string makes Substring throw, and
		/// non-digits make Int32.Parse throw; PollItems does not catch either.
		/// </summary>
		private System.DateTime parseDateString(System.String s)
		{
			int yy = System.Int32.Parse(s.Substring(0, 4));
			int MM = System.Int32.Parse(s.Substring(4, 2));
			int dd = System.Int32.Parse(s.Substring(6, 2));
			int HH = System.Int32.Parse(s.Substring(8, 2));
			int mm = System.Int32.Parse(s.Substring(10, 2));
			int ss = System.Int32.Parse(s.Substring(12, 2));
			return new System.DateTime(yy, MM, dd, HH, mm, ss, 0);
		}

		/// <summary>
		/// Skips the kind line and reads the timestamp line. It compares that timestamp with the
		/// local time in milliseconds (ticks / 10000) and expires the record after 3 × 24 × 60 × 60
		/// × 1000 = 259200000 ms. A record with no second line is kept.
		/// </summary>
		private bool isRemoveRequired(System.String dataBody)
		{
			System.IO.StringReader reader = new System.IO.StringReader(dataBody);
			reader.ReadLine();
			System.String dateString = reader.ReadLine();
			if (dateString != null)
			{
				System.DateTime d = parseDateString(dateString);
				long t1 = d.Ticks / 10000;
				long t2 = System.DateTime.Now.Ticks / 10000;
				long diff = t2 - t1;
				// 3 days 
				if (diff > 3 * 24 * 60 * 60 * 1000)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Works on a snapshot of ids. An item removed after the snapshot reads as null and is
		/// skipped.
		/// </summary>
		public void PollItems()
		{
			System.Collections.ArrayList list = GetIDList();
			for (int i = 0, count = list.Count; i < count; i++)
			{
				int id = (System.Int32) list[i];
				ConditionalRemoveItem(id, new IsRemoveRequired(isRemoveRequired), "UTF-8");
			}
		}

		/// <summary>
		/// Writes three lines (marker, timestamp, address) and returns the random id, which callers
		/// can embed with MakeNotifyCode.
		/// </summary>
		public int RegisterPasswordNotify(System.String mailAddress)
		{
			int id;
			System.Text.StringBuilder b;
			lock (getMyType())
			{
				id = generateRandomID();
				b = new System.Text.StringBuilder();
				b.Append(magicPasswordNotify);
				b.Append(crlf);
				b.Append(makeDateString(System.DateTime.Now));
				b.Append(crlf);
				b.Append(mailAddress);
				b.Append(crlf);
				rawAddItem(id, b.ToString(), "UTF-8");
			}
			return id;
		}

		/// <summary>
		/// Writes ten lines in a fixed order that readers of the record depend on. The password
		/// passes through Scanty.Encode before storage, the booleans are written as "True" or
		/// "False", and a null string leaves its line empty.
		/// </summary>
		public int RegisterJoinNotify(System.String address, System.String password, System.String realUserNames, System.String webPageURL, bool publicProfileFlags, System.String distributionWays, bool postableMemberFlags, System.String userComments)
		{
			int id;
			System.Text.StringBuilder b;
			lock (getMyType())
			{
				id = generateRandomID();
				b = new System.Text.StringBuilder();
				b.Append(magicJoinNotify);
				b.Append(crlf);
				b.Append(makeDateString(System.DateTime.Now));
				b.Append(crlf);
				b.Append(address);
				b.Append(crlf);
				b.Append(Scanty.Encode(password));
				b.Append(crlf);
				b.Append(realUserNames);
				b.Append(crlf);
				b.Append(webPageURL);
				b.Append(crlf);
				b.Append(publicProfileFlags);
				b.Append(crlf);
				b.Append(distributionWays);
				b.Append(crlf);
				b.Append(postableMemberFlags);
				b.Append(crlf);
				b.Append(userComments);
				b.Append(crlf);
				rawAddItem(id, b.ToString(), "UTF-8");
			}
			return id;
		}

		/// <summary>
		/// Returns the raw record text, or null once the record has been removed.
		/// </summary>
		public System.String GetRegisteredItem(int id)
		{
			return GetItem(id, "UTF-8");
		}

		public DelayedRequest(System.String paramDirectory, System.String mlid, System.String cmdString):base(paramDirectory, mlid, cmdString)
		{
		}
	}
	
	
	public class QuotedPrintable
	{
		private const int lineLengthLimit = 76;
		
		#region QP Decode

		/// <summary>
		/// Pass 1 only counts output bytes, with array null; pass 2 fills array. A soft break
		/// "=\r\n" is dropped, "=XY" becomes one byte through MIME.Hex2value, and any other
		/// character is cast to a byte. For example, "a=3Db=\r\nc" counts 4 bytes.
		/// </summary>
		private static int decodePass(System.String s, int pass, byte[] array)
		{
			int j = 0;
			for (int i = 0, length = s.Length; i < length; ++i)
			{
				if (i + 2 < s.Length && s[i] == '=' && s[i + 1] == '\r' && s[i + 2] == '\n')
					i += 3 - 1;
				else if (s[i] == '=')
				{
					if (pass == 2)
						array[j] = (byte) (MIME.Hex2value(s.Substring(i + 1, 2)));
					i+= 3 - 1;
					j++;
				}
				else
				{
					if (pass == 2)
						array[j] = (byte) s[i];
					j++;
				}
			}
			return j;
		}
		
		/// <summary>
		/// Decodes in two passes so the result array is allocated at its exact size.
		/// </summary>
		public static byte[] Decode(System.String src)
		{
			int length = decodePass(src, 1, null);
			byte[] array = new byte[length];
			decodePass(src, 2, array);
			return array;
		}

		#endregion
		
		#region QP Encode

		/// <summary>
		/// Keeps printable ASCII 0x21–0x7E except '=' as is and writes every other byte, including
		/// space, tab, CR and LF, as '=' plus two uppercase hex digits; for example, 0xE3 gives
		/// "=E3". In multiLine mode a soft break "=\r\n" is inserted before an addition would pass
		/// 76 characters, and the output always ends with a soft break.
		/// </summary>
		public static System.String Encode(byte[] s, int offset, int length, bool multiLine)
		{
			StringBuilder outQueue = new System.Text.StringBuilder();
			StringBuilder line = new System.Text.StringBuilder();
			for (int i = offset; i < offset + length; i++)
			{
                                if (s[i] >= 0x21 && s[i] <= 0x3c || s[i] >= 0x3e && s[i] < 0x7f)
				{
					if (multiLine && (line.Length + 1 > lineLengthLimit))
					{
						line.Append("=\r\n");
						outQueue.Append(line.ToString());
						line.Length = 0;
					}
					line.Append((System.Char) s[i]);
				}
				else
				{
					if (multiLine && (line.Length + 3 > lineLengthLimit))
					{
						line.Append("=\r\n");
						outQueue.Append(line.ToString());
						line.Length = 0;
					}
					line.Append('=');
					line.Append(((s[i]/16).ToString("X")));
					line.Append(((s[i] & 0xf).ToString("X")));
				}
			}
			if (line.Length > 0)
			{
				outQueue.Append(line.ToString());
				if (multiLine)
					outQueue.Append("=\r\n");
			}
			return outQueue.ToString();
		}
		
		public static System.String Encode(byte[] s, bool multiLine)
		{
			return Encode(s, 0, s.Length, multiLine);
		}
		
		#endregion
	}
	
		
	/// <summary>
	/// Callers pass zero-based message indexes, which are sent as index + 1.
	/// </summary>
	public class Pop
	{
		protected internal TcpClient socket;
		protected internal StreamWriter output;
		protected internal StreamReader input;
		
		protected internal bool flagConnected;
		protected internal bool flagAuthenticated;
		
		protected internal bool flagVerbose;

		public const string crlf = "\r\n";

		internal const string characterEncode = "ISO-2022-JP";
		internal const string transparentEncode = "ISO-8859-1";
		
		public Pop()
		{
			flagConnected = false;
			flagAuthenticated = false;
			flagVerbose = false;
		}

		public void  setVerbose(bool f)
		{
			flagVerbose = f;
		}
		
		/// <summary>
		/// Skips lines that start with neither +OK nor -ERR and returns null when the server closes
		/// the stream.
		/// </summary>
		private string readReplyLine(StreamReader input)
		{
			string s;
			while (true)
			{
				s = input.ReadLine();
				if (s == null)
					break;
				if (string.Compare(s, 0, "+OK", 0, 3) == 0)
					break;
				if (string.Compare(s, 0, "-ERR", 0, 4) == 0)
					break;
			}
			return s;
		}
		
		/// <summary>
		/// Drops any earlier socket first and converts the timeout to milliseconds (30 gives
		/// 30000). The server's greeting must start with +OK, or CommunicateException carries the
		/// greeting; a null greeting raises the fixed message instead.
		/// </summary>
		public void  connect(string hostname, int port, int timeoutSecond)
		{
			if (socket != null)
				socket.Close();			

			socket = new TcpClient(hostname, port);
			socket.SendTimeout = socket.ReceiveTimeout = timeoutSecond * 1000;
			output = new StreamWriter(socket.GetStream(), MyEncoding.GetEncoding(transparentEncode));
			input = new StreamReader(socket.GetStream(), MyEncoding.GetEncoding(transparentEncode));
			string s = readReplyLine(input);
			if (flagVerbose)
				Console.Out.WriteLine("POP: CONNECT: " + s);
			if (s == null)
				throw new ListTeiPublicExceptions.CommunicateException("POPサーバから接続直後に切断されました。");
			if (string.Compare(s, 0, "+OK", 0, 3) != 0)
				throw new ListTeiPublicExceptions.CommunicateException(s);
			flagConnected = true;
		}

		/// <summary>
		/// Sends USER then PASS. A -ERR to either starts over from USER, with three attempts in all
		/// (retryLeft 3, 2, 1), after which AuthenticateException is thrown.
		/// </summary>
		public void  authenticate(string userid, string password)
		{
			for (int retryLeft = 3; ; retryLeft--)
			{
				if (retryLeft <= 0)
					throw new ListTeiPublicExceptions.AuthenticateException();
				
				output.Write("USER ");
				output.Write(userid);
				output.Write(crlf);
				output.Flush();
				string r = readReplyLine(input);
				if (flagVerbose)
					Console.Out.WriteLine("POP: USER: " + r);
				if (r == null)
					throw new ListTeiPublicExceptions.AuthenticateException();
				if (string.Compare(r, 0, "+OK", 0, 3) != 0)
				{
					if (string.Compare(r, 0, "-ERR", 0, 4) == 0)
						continue;
					throw new ListTeiPublicExceptions.CommunicateException(r);
				}

				output.Write("PASS ");
				output.Write(password);
				output.Write(crlf);
				output.Flush();
				r = readReplyLine(input);
				if (flagVerbose)
					Console.Out.WriteLine("POP: PASS: " + r);
				if (r == null)
					throw new ListTeiPublicExceptions.AuthenticateException();
				if (string.Compare(r, 0, "+OK", 0, 3) != 0)
				{
					if (string.Compare(r, 0, "-ERR", 0, 4) == 0)
						continue;
					throw new ListTeiPublicExceptions.CommunicateException(r);
				}
				break;
			}
			flagAuthenticated = true;
		}
		
		/// <summary>
		/// Closes the socket without sending QUIT and resets both flags.
		/// </summary>
		public void  close()
		{
			if (socket != null)
				socket.Close();
			socket = null;
			flagConnected = false;
			flagAuthenticated = false;
		}

		/// <summary>
		/// Requires +OK to QUIT before closing; otherwise it throws and the connection stays open.
		/// </summary>
		public void  quit()
		{
			output.Write("QUIT");
			output.Write(crlf);
			output.Flush();
			string r = readReplyLine(input);
			if (flagVerbose)
				Console.Out.WriteLine("POP: QUIT: " + r);
			if (string.Compare(r, 0, "+OK", 0, 3) != 0)
				throw new ListTeiPublicExceptions.CommunicateException(r);
			close();
		}
		
		public bool isConnected()
		{
			return flagConnected;
		}
		
		public bool isAuthenticated()
		{
			return flagAuthenticated;
		}

		/// <summary>
		/// Returns the first run of digits after "+OK" in the STAT reply, so "+OK 12 3456" gives
		/// 12. It throws if there is no digit or if the digits run to the end of the line, so the
		/// count must be followed by more text.
		/// </summary>
		public int numberOfMails() // message no.
		{
			output.Write("STAT");
			output.Write(crlf);
			output.Flush();
			string r_stat = readReplyLine(input);
			if (flagVerbose)
				Console.Out.WriteLine("POP: STAT: " + r_stat);
			if (string.Compare(r_stat, 0, "+OK", 0, 3) != 0)
				throw new ListTeiPublicExceptions.CommunicateException(r_stat);
			
			// +OK xxx yyy
			//        ^- byte for mailbox
			//     ^-  index for mail
			//   ^- start at 4 letter
			
			int i;
			for (i = 3; i < r_stat.Length; i++)
			{
				if (SimpleCharTest.IsDigit(r_stat[i]))
					break;
			}
			
			if (i >= r_stat.Length)
				throw new ListTeiPublicExceptions.CommunicateException();

			int start_number = i;
			
			for (; i < r_stat.Length; i++)
			{
				if (!SimpleCharTest.IsDigit(r_stat[i]))
					break;
			}

			if (i >= r_stat.Length)
				throw new ListTeiPublicExceptions.CommunicateException();

			return System.Int32.Parse(r_stat.Substring(start_number, i - start_number));
		}

		/// <summary>
		/// Returns false on -ERR. The message is written line by line to stream in ISO-8859-1 until
		/// the lone "." terminator, and lines longer than five characters that start with "From "
		/// are dropped until the first empty line ends the header. Lines keep the server's
		/// byte-stuffing, which TransferSafeInetMail.Parse removes when the queue is read.
		/// </summary>
		public bool getMail(int index, System.IO.Stream stream)
		{
			output.Write("RETR ");
			output.Write(index + 1);
			output.Write(crlf);
			output.Flush();
			string r = readReplyLine(input);
			if (flagVerbose)
				Console.Out.WriteLine("POP: RETR: " + r);
			if (string.Compare(r, 0, "+OK", 0, 3) != 0)
			{
				if (string.Compare(r, 0, "-ERR", 0, 4) == 0)
					return false;
				throw new ListTeiPublicExceptions.CommunicateException(r);
			}

			// The writer is flushed but never closed, so stream stays open for the caller.
			StreamWriter writer = new StreamWriter(stream, MyEncoding.GetEncoding(transparentEncode));
			
			bool flagFirstmailline = true;
			while (true)
			{
				r = this.input.ReadLine();
				if (flagFirstmailline && r.Length > 5)
				{
					if (r.Substring(0, 5).ToLower().Equals("from "))
						continue;
				}
				if (r == ".")
					break;
				if (r == "")
					flagFirstmailline = false;
				writer.WriteLine(r);
			}

			// Formerly,OutputStreamReader.flush() Bug. flush the buffer forcibly.
			writer.Flush();

			return true;
		}

		/// <summary>
		/// Returns the message as one string with CRLF line ends, or null on -ERR. "From " lines
		/// are dropped only in the header, and a message that ends before a blank line returns its
		/// header alone.
		/// </summary>
		public string getMailbyRaw8859_1String(int index)
		{
			System.Text.StringBuilder	ret_str = new StringBuilder("");
			output.Write("RETR ");
			output.Write(index + 1);
			output.Write(crlf);
			output.Flush();
			string ins = readReplyLine(input);
			if (flagVerbose)
				Console.Out.WriteLine("POP: RETR: " + ins);
			if (string.Compare(ins, 0, "+OK", 0, 3) != 0)
			{
				if (string.Compare(ins, 0, "-ERR", 0, 4) == 0)
					return null;
				throw new ListTeiPublicExceptions.CommunicateException(ins);
			}

			/*
			 * ヘッダーの読み込みと抜けるタイミング
			*/
			while (true)
			{
				ins = this.input.ReadLine();
				if (ins.Length > 5)
				{
					if (ins.Substring(0, 5).ToLower().Equals("from "))
						continue;
				}
				if (ins.CompareTo(".") == 0)
					return ret_str.ToString();
				if (ins.CompareTo("") == 0)
					break;
				ret_str.Append(ins);
				ret_str.Append('\r');
				ret_str.Append('\n');
			}
			// Restores the blank line that separates the header from the body.
			ret_str.Append('\r');
			ret_str.Append('\n');
			/*
			 *body
			*/
			while (true)
			{
				ins = this.input.ReadLine();
				if (ins.CompareTo(".") == 0)
					break;
				ret_str.Append(ins);
				ret_str.Append('\r');
				ret_str.Append('\n');
			}
			return (ret_str.ToString());
		}
		/// <summary>
		/// DELE only marks the message; true on +OK, false on -ERR.
		/// </summary>
		public bool deleteMail(int index)
		{
			output.Write("DELE ");
			output.Write(index + 1);
			output.Write(crlf);
			output.Flush();
			string r = readReplyLine(input);
			if (string.Compare(r, 0, "+OK", 0, 3) != 0)
			{
				if (string.Compare(r, 0, "-ERR", 0, 4) == 0)
					return false;
				throw new ListTeiPublicExceptions.CommunicateException(r);
			}
			return true;
		}

		/// <summary>
		/// Sends QUIT only while connected and waits for its reply. An IOException such as a
		/// timeout is logged and swallowed. A non-+OK reply still throws, but only after the
		/// finally block has cleared the state and closed the socket.
		/// </summary>
		public virtual void  disconnect()
		{
			if (this.socket == null)
				return ;
			try
			{
				if (flagConnected && this.output != null && this.input != null)
				{
					// QUIT は　RFC 1939, 3.はquitCommand で定義されている。
					output.Write("QUIT");
					output.Write(crlf);
					output.Flush();
					// QUIT の返事は、RFC 1939, 3.4. quitCommand にしたがって待つ。
					string r = readReplyLine(input);
					if (r != null && string.Compare(r, 0, "+OK", 0, 3) != 0)
						throw new ListTeiPublicExceptions.CommunicateException(r);
				}
			}
			catch (System.IO.IOException e)
			{
				Verbose.WriteLine(e);
			}
			finally
			{
                                TcpClient closingSocket = this.socket;
				this.socket = null;
                                flagConnected = false;
                                flagAuthenticated = false;
                                closingSocket.Close();
			}
		}
		
		//------begin : destructor----------
		~Pop()
		{
			// Runs disconnect when the object is collected. After close, quit or disconnect the
			// socket is null, so this then does nothing.
			disconnect();
		}
		//------ end : destructor----------
	}

/// <summary>
/// Reads lines from a byte offset. It drops every CR byte, ends a line at LF and decodes each
/// line's bytes on their own, so it suits only encodings in which bytes 10 and 13 never occur
/// inside other characters.
/// </summary>
public class OffsetFileReader
{
  private const int BUFFER_SIZE = 4096;

  private FileStream stream;
  private string encoding;
  private bool eof;
  private byte[] buffer = new byte[BUFFER_SIZE];

  public OffsetFileReader(string filename, string encoding, int offsetFrom)
  {
    this.encoding = encoding;
    stream = new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.None).BaseStream;
    stream.Seek(offsetFrom, SeekOrigin.Begin);
    eof = false;
  }
  /// <summary>
  /// Returns a final line even without a trailing LF and returns null after that. Position then
  /// sits just past the consumed LF, so it can be stored and passed back as offsetFrom to resume.
  /// </summary>
  public string ReadLine()
  {
    if (eof) return null;
    int idx = 0;
    while (true)
    {
      int r = stream.ReadByte();
      if (r == -1)
      {
        eof = true;
        break;
      }
      if (r == 13) { continue; }
      if (r == 10) { break; } // Unix. MIZIKANN HENSYUU.
      if (idx >= buffer.Length)
      {
        byte[] v = new byte[buffer.Length * 2];
        buffer.CopyTo(v, 0);
        buffer = v;
      }
      buffer[idx++] = (byte) r;
	  }
    char[] ch = MyEncoding.GetEncoding(encoding).GetChars(buffer, 0, idx);
    // An empty segment after the last LF gives null, while an empty line in the middle gives "".
    if (eof && ch.Length == 0) { return null; }
	  return new String(ch);
  }

  public long Position { get { return stream.Position; } }
  public void Close() { stream.Close(); }
}
}
