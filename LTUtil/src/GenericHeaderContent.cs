/*
 * Parses a MIME-style header value of the form type[/subtype] followed by ";name=value" pairs into
 * a type, an optional subtype and a parameter table, and can write the value back out. ContentType
 * and ContentDisposition differ only in whether a subtype is expected. Their static Parse removes
 * header comments, stores the text and runs parse, which moves one cursor, p, through the small
 * token helpers. Any syntax problem sets a lasting error flag that drops later parameters and
 * makes ToString return the stored text unchanged.
 */
using System;
using System.Text;

namespace LTUtil
{
	public class GenericHeaderContent
	{
        private NoCaseHashtable _parameters = new NoCaseHashtable();

        protected bool hasSubtype = false;
        protected string sourceText = null;
        /// <summary>
        /// Once set, this flag is never cleared, so every parameter parsed after the first error is
        /// dropped and ToString falls back to sourceText.
        /// </summary>
        private bool _parseError = false;

        public string Type { get { return _type; } }
        public string SubType { get { return _subtype; } }

        public NoCaseHashtable Parameters { get { return _parameters; } }

        private string _type = null;
        private string _subtype = null;
        public string Charset
        {
            // Returns the stored charset parameter, or us-ascii when none was parsed or set;
            // HasCharset tells an absent value from an explicit one.
            get
            {
                string cs = (string)_parameters["charset"];
                if (cs == null)
                    return "us-ascii";
                return cs;
            }
            set
            {
                _parameters["charset"] = value;
            }
        }
        /// <summary>
        /// charset属性がセットされているかどうかを調べる
        /// </summary>
        public bool HasCharset()
        {
            return _parameters["charset"] != null;
        }
        /// <summary>
        /// Read position in sourceText, shared by all parsing helpers; it is never reset, so parse
        /// can run on an instance only once.
        /// </summary>
        private int p = 0;

        private void skipSpaceOrControlCodes()
        {
            while (true)
            {
                if (p >= sourceText.Length)
                    break;
                if (sourceText[p] > ' ')
                    break;
                p++;
            }
        }

        /// <summary>
        /// Matches target case-insensitively at the next non-blank position and moves past it; on a
        /// mismatch p stays put and the error flag is set.
        /// </summary>
        private bool skipNext(String target)
        {
            skipSpaceOrControlCodes();
            if (sourceText.Substring(p).ToUpper().StartsWith(target.ToUpper()))
            {
                p += target.Length;
                return true;
            }
            _parseError = true;
            return false;
        }

        /// <summary>
        /// Reads up to a blank or control code, '/', '=' or ';': for text/plain it returns text and
        /// leaves p on the slash; an empty run, such as at the end of the text, sets the error
        /// flag.
        /// </summary>
        private String getNextToken()
        {
            skipSpaceOrControlCodes();
            int begin = p;
            while (true)
            {
                if (p >= sourceText.Length)
                    break;
                if (sourceText[p] <= ' '
                    || sourceText[p] == '/'
                    || sourceText[p] == '='
                    || sourceText[p] == ';'
                    )
                    break;
                p++;
            }
            if (p == begin)
            {
                _parseError = true;
            }
            return sourceText.Substring(begin, p - begin);
        }

        private void parseType()
        {
            _type = getNextToken();
        }

        private void parseSubType()
        {
            _subtype = getNextToken();
        }

        private bool isTSpecial(char ch)
        {
            return "()<>@,;:\\\"/[]?=".IndexOf(ch) != -1;
        }

        /// <summary>
        /// Reads one name=value pair. A value may be wrapped in matching double or single quotes,
        /// with no escape handling; an unterminated quote sets the error flag, and '=' at the very
        /// end stores an empty value.
        /// </summary>
        private void parseParameter()
        {
            string name;
            string value;
            name = getNextToken();
            skipNext("=");
            skipSpaceOrControlCodes();
            if (p >= sourceText.Length)
            {
                if (!_parseError)
                    _parameters.Add(name, "");
                return;
            }
            if (sourceText[p] == '\"' || sourceText[p] == '\'')
            {
                char e = sourceText[p];
                p++;
                int begin = p;
                while (true)
                {
                    if (p >= sourceText.Length)
                    {
                        _parseError = true;
                        break;
                    }
                    if (sourceText[p] == e)
                        break;
                    p++;
                }
                value = sourceText.Substring(begin, p - begin);
                p++;
            }
            else
            {
                value = getNextToken();
            }
            if (!_parseError)
            {
                _parameters.Add(name, value);
            }
        }

        /// <summary>
        /// After the type (and the slash and subtype when expected), each remaining segment must
        /// start with ';'. For text/plain; charset=utf-8 this yields type text, subtype plain and
        /// one charset parameter; any other character ends parsing with an error, and a trailing
        /// ';' fails on its empty name.
        /// </summary>
        protected void parse()
        {
            parseType();
            if (hasSubtype)
            {
                skipNext("/");
                parseSubType();
            }
            while (true)
            {
                skipSpaceOrControlCodes();
                if (p >= sourceText.Length)
                    break;
                if (sourceText[p] != ';')
                {
                    _parseError = true;
                    break;
                }
                if (!skipNext(";"))
                    break;
                parseParameter();
            }
        }

        public override String ToString()
        {
            // When the parse has not failed, the value is rebuilt with every parameter value
            // quoted, for example text/plain; charset="utf-8".
            if (_parseError && sourceText != null) return sourceText;
            StringBuilder ret = new StringBuilder();
            ret.Append(_type);
            if (hasSubtype)
            {
                ret.Append('/');
                ret.Append(_subtype);
            }
            foreach ( NoCaseString key in _parameters.keys() )
            {
                ret.Append("; ");
                ret.Append(key.ToString());
                ret.Append("=\"");
                ret.Append(_parameters[(string)key]);
                ret.Append('\"');
            }
            return ret.ToString();
        }
    }

    public class ContentType : GenericHeaderContent
    {
        public ContentType()
        {
            hasSubtype = true;
        }

        public static ContentType Parse(string headerText)
        {
            ContentType ct = new ContentType();
            ct.sourceText = LTUtil.RFC2822.StripHeaderComments(headerText);
            ct.parse();
            return ct;
        }
    }

    public class ContentDisposition : GenericHeaderContent
    {
        public ContentDisposition()
        {
            hasSubtype = false;
        }

        public static ContentDisposition Parse(string headerText)
        {
            ContentDisposition cd = new ContentDisposition();
            cd.sourceText = LTUtil.RFC2822.StripHeaderComments(headerText);
            cd.parse();
            return cd;
        }
    }
}
