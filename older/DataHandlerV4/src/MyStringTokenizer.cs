/*
 * Splits a string on a single delimiter character: the first character of delims, or a space.
 */
namespace DataHandlerV4
{
	/// <summary>
	/// StringTokenizer の実装です。
	/// </summary>
	internal class MyStringTokenizer
	{
		private char delim;
		private string target;
		private int p;

		public MyStringTokenizer (string str, string delims)
		{
			p = 0;
			if (delims == null || delims.Length == 0)
				delim = ' ';
			else
				delim = delims[0];
			target = str;
		}
		public virtual string nextToken ()
		{
			int start = p;
			for (;;) {
				if (p >= target.Length || target[p] == delim)
					break;
				p++;
			}
			int end  = p;
			// Skips the delimiter. With a comma, "a,,b" yields a, an empty token and b, while a
			// trailing comma yields no final empty token.
			p++;
			return target.Substring (start, end - start);
		}
		public virtual bool hasMoreTokens ()
		{
			return p < target.Length;
		}
	}
}
