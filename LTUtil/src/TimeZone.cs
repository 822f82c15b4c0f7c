/*
 * Turns a mail date zone token into an offset in minutes east of GMT, which getDateFromMailDate
 * subtracts to reach GMT. getTimeZone stores the name and parses it at once, while
 * getDefaultTimeZone returns an instance with offset 0.
 */
using System;

namespace LTUtil
{
	internal class TimeZone
	{
        String _name = "";
        int _offset = 0;

        public int Offset { get { return _offset; } }

        private void parse()
        {
            // Non-digit hh or mm makes Int32.Parse throw; the exception is swallowed and the
            // offset stays 0, so such a token reads as GMT.
            try
            {
                // A five-character +hhmm or -hhmm gives sign times (hh*60+mm): -0500 is -300 and
                // +0930 is 570. Any other name goes to the table below, and names not listed keep
                // 0.
                if (_name.StartsWith("-") && _name.Length == 5)
                    _offset = -1 * (Int32.Parse(_name.Substring(1, 2)) * 60
                        + Int32.Parse(_name.Substring(3, 2)));
                else if (_name.StartsWith("+") && _name.Length == 5)
                    _offset = 1 * (Int32.Parse(_name.Substring(1, 2)) * 60
                        + Int32.Parse(_name.Substring(3, 2)));
                else
                {
                    // Matching is exact and case-sensitive, so lowercase names fall back to 0.
                    switch (_name)
                    {
                        case "UT":
                        case "GMT":
                            _offset = 0;
                            break;
                        // US timezone
                        case "EST":
                            _offset = -5 * 60;
                            break;
                        case "EDT":
                            _offset = -4 * 60;
                            break;
                        case "CST":
                            _offset = -6 * 60;
                            break;
                        case "CDT":
                            _offset = -5 * 60;
                            break;
                        case "MST":
                            _offset = -7 * 60;
                            break;
                        case "MDT":
                            _offset = -6 * 60;
                            break;
                        case "PST":
                            _offset = -8 * 60;
                            break;
                        case "PDT":
                            _offset = -7 * 60;
                            break;
                    }
                }
            }
            catch (FormatException)
            {
            }
        }

        public static TimeZone getTimeZone(string name)
        {
            TimeZone tz = new TimeZone();
            tz._name = name;
            tz.parse();
            return tz;
        }

        public static TimeZone getDefaultTimeZone()
        {
            return new TimeZone();
        }
	}
}
