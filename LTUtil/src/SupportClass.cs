/*
 * Small helpers shared by the library: an emulated unsigned right shift, sbyte/byte array
 * conversion, a directory-aware file length, a shared Random and a string tokenizer. NoCaseString
 * and NoCaseHashtable give case-insensitive string keys by comparing and hashing lower-case forms.
 * MyISO2022JPEncoding wraps the system iso-2022-jp encoding and, when encoding throws
 * NotSupportedException, replaces characters it cannot encode with '?'. MyEncoding returns that
 * wrapper for the name iso-2022-jp and the standard encoding for any other name.
 */
using System;
using System.Collections;

namespace LTUtil {
    /// <summary>
    /// Contiene clases de soporte para que el código asistente de la conversión 
    /// funcione correctamente.
    /// </summary>
    public class SupportClass {
        /// <summary>
        /// Emulates an unsigned right shift for bits 0..31: ~bits is masked to 31 - bits, so 2
        /// &lt;&lt; ~bits adds 2^(32 - bits); for example, URShift(-8, 1) gives -4 + 0x80000000,
        /// which wraps to 0x7FFFFFFC.
        /// </summary>
        public static int URShift(int number, int bits) {
            if (number >= 0) {
                return number >> bits;
            }
            return (number >> bits) + (2 << ~bits);
        }

        public static int URShift(int number, long bits) {
            return URShift(number, (int)bits);
        }

        /// <summary>
        /// Same idea for long: the shift count is masked to six bits, so 2L &lt;&lt; ~bits is 2^(64
        /// - bits).
        /// </summary>
        public static long URShift(long number, int bits) {
            if (number >= 0L) {
                return number >> bits;
            }
            return (number >> bits) + (2L << ~bits);
        }

        public static long URShift(long number, long bits) {
            return URShift(number, (int)bits);
        }

        /// <summary>
        /// Each cast keeps the bit pattern, so -1 becomes 255, and ToSByteArray turns 255 back into
        /// -1.
        /// </summary>
        public static byte[] ToByteArray(sbyte[] sbyteArray) {
            byte[] byteArray = new byte[sbyteArray.Length];
            for (int index = 0; index < sbyteArray.Length; index++) {
                byteArray[index] = (byte)sbyteArray[index];
            }
            return byteArray;
        }

        public static sbyte[] ToSByteArray(byte[] byteArray) {
            sbyte[] sbyteArray = new sbyte[byteArray.Length];
            for (int index = 0; index < byteArray.Length; index++) {
                sbyteArray[index] = (sbyte)byteArray[index];
            }
            return sbyteArray;
        }

        /// <summary>
        /// Returns 0 for a path that names a directory instead of reading FileInfo.Length.
        /// </summary>
        public static long FileLength(System.IO.FileInfo file) {
            if (System.IO.Directory.Exists(file.FullName)) {
                return 0L;
            }
            return file.Length;
        }

        /// <summary>
        /// One generator shared by all callers.
        /// </summary>
        public static System.Random Random = new System.Random();

        /// <summary>
        /// Devuelve una lista de tokens basada en la cadena especificada.
        /// </summary>
        /// <param name="source">
        /// Cadena de donde se extraen los tokens.
        /// </param>
        public class Tokenizer {
            /// Obtiene tokens individuales de la lista de tokens
            private System.Collections.ArrayList elements; // This is the list of tokens

            private string source;
            /// <summary>
            /// Index of the last token returned, which is -1 before the first call.
            /// </summary>
            private int position = -1;

            public Tokenizer(string source) {
                this.elements = new System.Collections.ArrayList();
                // Empty tokens between adjacent delimiters are removed, as in the other constructor.
                this.elements.AddRange( source.Split( new Char[] {' ', '\t', '\n', '\r'} ) );
                this.RemoveEmptyStrings();
                this.source = source;
            }

            /// Inicializa el instrumento Tokenizer con una cadena y una lista de delimitadores.
            public Tokenizer(string source, string delimiters) {
                this.elements = new System.Collections.ArrayList();
                this.elements.AddRange( source.Split( delimiters.ToCharArray() ) );
                this.RemoveEmptyStrings();
                this.source = source;
            }

            /// <summary>
            /// Number of tokens not yet returned; "a  b" splits into "a", "" and "b", the empty one
            /// is dropped, and Count is 2 before any NextToken call.
            /// </summary>
            public int Count {
                get {
                    return (this.elements.Count - this.position - 1);
                }
            }

            /// <summary>
            /// Determina si hay otro token en la cadena que se está analizando.
            /// </summary>
            public bool HasMoreTokens() {
                if (this.position < this.elements.Count - 1) {
                    return true;
                }	

                return false;
            }

            /// <summary>
            /// Devuelve el siguiente token de la cadena de análisis.
            /// ... NextTokenは最後をこえて位置を進めてはいけない
            /// </summary>
            /// <returns>El siguiente token de la cadena</returns>
            public string NextToken() {
                // Throws without moving position when no token is left.
                if (this.position + 1 < this.elements.Count) {
                    return (string) this.elements[++this.position];
                }
                else
                {
                    throw new LTSysDef.LTFatalErrorException("NextTokenは最後を超えて参照位置を進めることはできません。");
                }
            }

            /// <summary>
            /// Devuelve el siguiente token de la cadena de análisis en base al delimitador especificado.
            /// </summary>
            /// <param name="delimiters">
            /// Caracter especificado que actúa como separador.
            /// </param>
            /// <returns>
            /// El siguiente token de la cadena
            /// </returns>
            public string NextToken(string delimiters) {
                // Re-splits the whole source with the new delimiters but keeps position, so it
                // returns the next index in the new list; for source "a,b c", NextToken() gives
                // "a,b", then NextToken(",") splits into "a" and "b c" and returns "b c".
                this.elements = new System.Collections.ArrayList();
                this.elements.AddRange( this.source.Split( delimiters.ToCharArray() ) );
                this.RemoveEmptyStrings();
		
                return this.NextToken();
            }

            /// <summary>
            /// Quita las cadenas vacías de la lista del tokenizador
            /// </summary>
            private void RemoveEmptyStrings() {
                // Stepping index back after RemoveAt re-checks the element that moved into that
                // slot, so runs of empty strings are all removed.
                for(int index=0; index < this.elements.Count; index++)
                    if (((string) this.elements[index]) == "") {
                        this.elements.RemoveAt(index);
                        index--;
                    }
            }
        }
    }

    /// <summary>
    /// String wrapper used as a case-insensitive key: both equality and hashing use lower-case
    /// forms.
    /// </summary>
    public class NoCaseString
    {
        internal string target;

        /// <summary>
        /// Converts back to the stored text with its case kept.
        /// </summary>
        public static implicit operator string (NoCaseString ncs)
        {
            return ncs.target;
        }

        public NoCaseString(string s)
        {
            target = s;
        }

        public override string ToString()
        {
            return target;
        }

        /// <summary>
        /// obj must be a NoCaseString, since the cast throws for any other type.
        /// </summary>
        public override bool Equals(object obj)
        {
            NoCaseString x = (NoCaseString)obj;
            string l = x.ToString().ToLower();
            string r = this.target.ToLower();
            return l.Equals(r);
        }

        /// <summary>
        /// Sums the lower-case char codes, so strings that differ only in case hash alike; "Ab" and
        /// "aB" both give 97 + 98 = 195. Reordered letters collide too, and Equals tells them
        /// apart.
        /// </summary>
        public override int GetHashCode()
        {
            string key = this.target.ToLower();
            int hashcode = 0;
            for (int i = 0; i < key.Length; i++)
            {
                hashcode += key[i];
            }
            return hashcode;
        }
    }
    /// <summary>
    /// Encoding that passes every call to the system iso-2022-jp encoding, except that encoding
    /// calls that throw NotSupportedException are retried with the failing characters replaced by
    /// '?'.
    /// </summary>
    public class MyISO2022JPEncoding : System.Text.Encoding
    {
        // This fixes the bug in .NET framework 1994,2002,2003,2005
        // [Visual Studio開発センター - VS2005の修正候補一覧## ライブラリ]
        // http://lab.msdn.microsoft.com/ProductFeedback/viewFeedback.aspx?feedbackid=fae95532-3734-49da-8919-73f156672dfe

        private static System.Text.Encoding systemEncoding = System.Text.Encoding.GetEncoding("iso-2022-jp");

        /// <summary>
        /// Reports the name in upper case.
        /// </summary>
        public override string BodyName
        {
            get 
            {
                return "ISO-2022-JP";
            }
        }

        /// <summary>
        /// On failure, each character is tried alone and replaced by '?' if it throws, and the
        /// substituted buffer is counted; GetBytes makes the same substitution so that the count
        /// matches the bytes it writes.
        /// </summary>
        public override int GetByteCount(char[] chars, int index, int count)
        {
            try
            {
                return systemEncoding.GetByteCount(chars, index, count);
            }
            catch (System.NotSupportedException)
            {
                char [] buf = new char [count];
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        systemEncoding.GetByteCount(chars, index + i, 1);
                        buf[i] = chars[index + i];
                    }
                    catch (System.NotSupportedException)
                    {
                        buf[i] = '?';
                    }
                }
                return systemEncoding.GetByteCount(buf, 0, count);
            }
        }
      
        /// <summary>
        /// Same substitution as GetByteCount; bytes are written from byteIndex on, and the return
        /// value is the number written.
        /// </summary>
        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            try
            {
                return systemEncoding.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
            }
            catch (System.NotSupportedException)
            {
                char [] buf = new char [charCount];
                for (int i = 0; i < charCount; i++)
                {
                    try
                    {
                        systemEncoding.GetByteCount(chars, charIndex + i, 1);
                        buf[i] = chars[charIndex + i];
                    }
                    catch (System.NotSupportedException)
                    {
                        buf[i] = '?';
                    }
                }
                return systemEncoding.GetBytes(buf, 0, charCount, bytes, byteIndex);
            }
        }

        public override int GetMaxByteCount(int charCount)
        {
		    return systemEncoding.GetMaxByteCount(charCount);
	    }

        /******** 以下は単なるラッパー ********/

        public override string GetString(byte[] bytes, int index, int count)
        {
		    return systemEncoding.GetString(bytes, index, count);
	    }
        public override string GetString(byte[] bytes)
        {
		    return systemEncoding.GetString(bytes);
	    }
        public override int GetCharCount(byte[] bytes, int index, int count)
        {
		    return systemEncoding.GetCharCount(bytes, index, count);
	    }
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
		    return systemEncoding.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
	    }
        public override int GetMaxCharCount(int byteCount)
        {
		    return systemEncoding.GetMaxCharCount(byteCount);
	    }
    }

    /// <summary>
    /// Returns encodings by name, substituting the one shared MyISO2022JPEncoding instance for
    /// "iso-2022-jp" in any letter case.
    /// </summary>
    public class MyEncoding
    {
        private static readonly MyISO2022JPEncoding singletonMyISO2022JPEncoding = new MyISO2022JPEncoding();
        public static System.Text.Encoding GetEncoding(String name) {
            // This fixes the bug in .NET frameworks 1994,2002,2003:[iso-2022-jpでビルトインされているencodingが上手く動作しない]
            if (name.ToLower() == "iso-2022-jp") {
                return singletonMyISO2022JPEncoding;
            }
            // Other names go to Encoding.GetEncoding, which throws ArgumentException for an
            // unknown name.
            return System.Text.Encoding.GetEncoding(name);
        }
    }

    /// <summary>
    /// Hashtable whose string keys match regardless of case, because each key is stored as a
    /// NoCaseString.
    /// </summary>
    public class NoCaseHashtable : System.ICloneable {
        internal Hashtable target;

        public NoCaseHashtable() {
            this.target = new Hashtable();
        }

        public int Count {
            get {
                return this.target.Count;
            }
        }

        /// <summary>
        /// Returns a snapshot array, so the table can be changed while the result is being
        /// iterated.
        /// </summary>
        public System.Collections.IEnumerable keys() {
            NoCaseString[] ncss = new NoCaseString[this.target.Count];
            int count = 0;
            foreach (NoCaseString ncs in this.target.Keys) {
                ncss[count++] = ncs;
            }
            return ncss;
        }

        public void clear() {
            this.target.Clear();
        }

        /// <summary>
        /// Hashtable.Clone is shallow: the copy has its own table but shares the key and value
        /// objects.
        /// </summary>
        public Object Clone() {
            NoCaseHashtable obj = new NoCaseHashtable();
            obj.target = (Hashtable)this.target.Clone();
            return obj;
        }

        /// <summary>
        /// Tests the stored value, so a key mapped to null reports false.
        /// </summary>
        public bool containsKey(String key) {
            return (this.target[new NoCaseString(key)] != null);
        }

        public object this[string key]
        {
            get {
                return this.target[new NoCaseString(key)];
            }
            set {
                this.target[new NoCaseString(key)] = value;
            }
        }

        public object get(string key) {
            return this.target[new NoCaseString(key)];
        }

        /// <summary>
        /// Returns the value just stored, not the previous one.
        /// </summary>
        public object put(string key, object value) {
            return this.target[new NoCaseString(key)] = value;
        }

        /// <summary>
        /// Unlike Hashtable.Add, an existing key is overwritten and no error is raised.
        /// </summary>
        public object Add(string key, object value) {
            return this.put(key, value);
        }

        public void Remove(String key) {
            this.target.Remove(new NoCaseString(key));
        }
    }
}
