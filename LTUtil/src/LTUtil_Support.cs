/*
 * Converts between text and bytes for mail handling. It offers UTF-8 without a byte-order mark,
 * size strings with binary unit suffixes, selection of the narrowest encoding that holds a string,
 * byte and sbyte conversions for Japanese and Latin-1 encodings, and mapping of half-width
 * katakana to full-width forms.
 */
using System;
using System.Text;

namespace LTUtil
{
	public class UTF8EncodingWithoutPreamble : UTF8Encoding
	{
		public static UTF8EncodingWithoutPreamble Instance = new UTF8EncodingWithoutPreamble();
		
		private static byte[] _preamble = new byte[]{};

		/// <summary>
		/// Returning an empty preamble means writers such as StreamWriter emit no byte-order mark.
		/// </summary>
		public override byte[] GetPreamble()
		{
			return _preamble;
		}
	}

  public class LongIntegerWithUnit
  {
    /// <summary>
    /// if unit letter is found, convert the number by some unit
    /// 123k -> 125952
    /// 123   ->    123
    /// </summary>
    public static long Parse(string s)
    {
      // Takes only a one-letter suffix, in either case; "2M" gives 2 × 1048576 = 2097152. Decimals
      // such as "1.5k" or two-letter suffixes such as "10kb" make long.Parse throw
      // FormatException.
      string u = s.Trim();
      long unit = 1;
      if (u.EndsWith("K") || u.EndsWith("k"))
      {
        unit = 1024;
      }
      else if (u.EndsWith("M") || u.EndsWith("m"))
      {
        unit = 1024 * 1024;
      }
      else if (u.EndsWith("G") || u.EndsWith("g"))
      {
        unit = 1024 * 1024 * 1024;
      }
      else if (u.EndsWith("T") || u.EndsWith("t"))
      {
        // The cast to long is needed because 1024 to the fourth power does not fit an int.
        unit = ((long) 1024) * 1024 * 1024 * 1024;
      }
      else
      {
        return long.Parse(u);
      }
      long n = long.Parse(u.Substring(0, u.Length - 1));
      return n * unit;
    }
  }
	
  public class CodeConvert
  {
    const string zenkaku =
      "　。「」、・ヲァィゥェォャュョッーアイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワン゛゜"
      ;

    const string hankaku = "\uF8F0｡｢｣､･ｦｧｨｩｪｫｬｭｮｯｰｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝﾞﾟ";

    /// <summary>
    /// the flag will be TRUE if the encoding can represent the targetString
    /// </summary>
    public static bool IsEnoughEncoding(string encodingName, string targetString)
    {
      // Tests with a round trip: characters the encoding cannot hold are replaced during GetBytes,
      // so the decoded text no longer equals the input.
      Encoding encoding = MyEncoding.GetEncoding(encodingName);
      byte[] b = encoding.GetBytes(targetString);
      string s = encoding.GetString(b);
      return s == targetString;
    }

    /// <summary>
    /// returns the first encoding in the list that can represent the targetString, otherwise utf-8
    /// </summary>
    public static string GetMinimumRightEncoding(string targetString)
    {
      // Tried from narrowest to widest; for example, "café" fails us-ascii and passes iso-8859-1.
      string[] testList = {"us-ascii", "iso-8859-1", "iso-2022-jp"};
      for (int i = 0; i < testList.Length; i++)
      {
        if (IsEnoughEncoding(testList[i], targetString))
        {
          return testList[i];
        }
      }
      return "utf-8";
    }

    /// <summary>
    /// True when no byte has its high bit set; an empty array counts as 7-bit.
    /// </summary>
    public static bool is7bit(byte[] body)
    {
      for (int i = 0; i < body.Length; ++i)
        if ((body[i] & 128) != 0)
          return false;
      return true;
    }

    /// <summary>
    /// Null or blank names, and names the platform rejects, give false instead of an exception.
    /// </summary>
    public static bool IsValidEncodingName(string encName)
    {
      if (encName == null) return false;
      if (encName.Trim().Length == 0) return false;
      try
      {
        MyEncoding.GetEncoding(encName);
        return true;
      }
      catch (System.ArgumentException)
      {
        return false;
      }
      catch (System.NotSupportedException)
      {
        return false;
      }
    }

    public static string ByteToString(byte[] array, string encodingName)
    {
      char[] c = MyEncoding.GetEncoding(encodingName).GetChars(array);
      return new string(c);
    }
    public static readonly Encoding EncodingISO2022JP =
      MyEncoding.GetEncoding("ISO-2022-JP");
    public static readonly Encoding EncodingTransparent =
      MyEncoding.GetEncoding("ISO-8859-1");

    public static string ByteToString8859_1(byte[] array)
    {
      return ByteToString(array, "ISO-8859-1");
    }

    public static string SByteToString(sbyte[] array, string encodingName)
    {
      byte[] b = SupportClass.ToByteArray(array);
      char[] c = MyEncoding.GetEncoding(encodingName).GetChars(b);
      return new string(c);
    }

    public static string SByteToStringEUCJP(sbyte[] array)
    {
      return SByteToString(array, "EUC-JP");
    }

    public static string SByteToString8859_1(sbyte[] array)
    {
      return SByteToString(array, "ISO-8859-1");
    }

    public static string SByteToStringShiftJIS(sbyte[] array)
    {
      return SByteToString(array, "Shift_JIS");
    }

    public static string SByteToStringISO2022JP(sbyte[] array)
    {
      return SByteToString(array, "ISO-2022-JP");
    }

    public static sbyte[] StringToSByte(string s, string encodingName)
    {
      byte[] b = MyEncoding.GetEncoding(encodingName).GetBytes(s);
      return SupportClass.ToSByteArray(b);
    }

    public static sbyte[] StringToSByte8859_1(string s)
    {
      return StringToSByte(s, "ISO-8859-1");
    }

    public static sbyte[] StringToSByteISO2022JP(string s)
    {
      return StringToSByte(s, "ISO-2022-JP");
    }

    public static sbyte[] StringToSByteShiftJIS(string s)
    {
      return StringToSByte(s, "Shift_JIS");
    }

    /// <summary>
    /// Maps each character found in hankaku to the character at the same index in zenkaku, so the
    /// two strings must stay parallel. A voiced mark stays separate, so "ｶﾞ" becomes "カ゛" rather
    /// than one combined character.
    /// </summary>
    public static string hankakuKanaFix(string s)
    {
      StringBuilder b = new StringBuilder("");
      for (int i = 0; i < s.Length; ++i)
      {
        char c = s[i];
        int j = hankaku.IndexOf(c);
        if (j < 0)
          b.Append(c);
        else
          b.Append(zenkaku[j]);
      }
      return b.ToString();
    }
    /// <summary>
    /// A separate instance from UTF8EncodingWithoutPreamble.Instance, with the same behaviour.
    /// </summary>
    public static UTF8EncodingWithoutPreamble UTF8N = new UTF8EncodingWithoutPreamble();
	}
}
