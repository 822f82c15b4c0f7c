/*
 * Splits a string on a single delimiter character: the first character of delims, or a space when
 * delims is null or empty.
 */
using System;

namespace UpgradeV3
{
	
	internal class MyStringTokenizer
	{
		
		private char delim;
		private System.String target;
		private int p;
		
		public MyStringTokenizer(System.String str, System.String delims)
		{
			p = 0;
			if (delims == null || delims.Length == 0)
			{
				delim = ' ';
			}
			else
			{
				delim = delims[0];
			}
			target = str;
		}
		
		/// <summary>
		/// Adjacent delimiters give an empty token, and a trailing delimiter moves p past the end,
		/// so "a\t" yields only "a".
		/// </summary>
		public virtual System.String nextToken()
		{
			int start = p;
			while (p < target.Length && target[p] != delim)
			{
				p = p + 1;
			}
            int end = p;
			p = p + 1;
			return target.Substring(start, end - start);
		}
		
		public virtual bool hasMoreTokens()
		{
			return p < target.Length;
		}
	}
}
