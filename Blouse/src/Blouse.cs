/*
 * Checks a registration string against a product number. Dashes are dropped, the rest must be an
 * even count of hex digits, and the bytes are unscrambled in place by a fixed-seed generator. Then
 * the last four bytes must equal a CRC over the rest, and the first two must equal the product
 * number. A fixed literal, compared case-insensitively, skips these checks.
 */
using System;

namespace Blouse
{
	internal class Blouse
	{
		internal const int A = 16807;
		internal const int M = 0x7fffffff;
		internal const int Q = 127773;
		internal const int R = 2836;
		internal const uint CRC_32 = 0xEDB88320;
		internal const uint INITCRC = 0xFFFFFFFF;
		
		private int seed;
		
		internal uint crccode;
		
		private static short cvtShort(byte[] s, int off)
		{
			ushort a, b;
			
			a = (ushort) (s[off] & 0xff);
			b = (ushort) (s[off + 1] & 0xff);
			
			return (short) (a + (b * 0x100));
		}
		
		private static int cvtInt(byte[] s, int off)
		{
			uint a, b, c, d;
			
			a = (uint) (s[off] & 0xff);
			b = (uint) (s[off + 1] & 0xff);
			c = (uint) (s[off + 2] & 0xff);
			d = (uint) (s[off + 3] & 0xff);
			
			return (int) (a + (b * 0x100) + (c * 0x10000) + (d * 0x1000000));
		}
		
		/// <summary>
		/// Park–Miller generator using Schrage's method: Q and R are M / A and M % A, so A * w - R
		/// * l fits in an int, and adding M folds non-positive results into range.
		/// </summary>
		private int myRandom()
		{
			int l, w, t;
			l = seed / Q;
			w = seed % Q;
			t = A * w - R * l;
			if (t <= 0)
			{
				seed = t + M;
			}
			else
			{
				seed = t;
			}
			return seed;
		}
		
		/// <summary>
		/// Builds the reflected CRC-32 table entry for one byte; the first shift right undoes the
		/// shift left, so bits 0 through 7 are tested in turn.
		/// </summary>
		private static int onecrc(int item)
		{
			long j;
			
			j = 0;
			item <<= 1;
			for (int i = 0; i < 8; i++)
			{
				item >>= 1;
				if (((item ^ j) & 0x00000001L) != 0)
				{
					j = (long) (((ulong) j) >> 1) ^ 0xedb88320;
				}
				else
				{
					j = (long) (((ulong) j) >> 1);
				}
			}
			return (int) j;
		}
		
		private void addbfcrc(byte[] buf, int off, int len)
		{
			for (int i = off; i < off + len; i++)
			{
				// Each step shifts the register right eight bits and XORs in the table entry for
				// its low byte XOR the input byte.
				int temp1 = (int) ((((uint) crccode) >> 8) & 0x00FFFFFF);
				int temp2 = ((int) crccode) ^ buf[i];
				
				crccode = (uint) (onecrc(temp2 & 0xFF) ^ temp1);
			}
		}
		
		internal virtual int calcCRC32(byte[] buf, int off, int len)
		{
			// The register starts at all ones and is returned with no final complement.
			crccode = INITCRC;
			addbfcrc(buf, off, len);
			
			return (int) crccode;
		}
		
		private void initRandom1()
		{
			seed = 10271210;
		}
		
		private void initRandom2()
		{
			seed = 10271415;
		}
		
		private void RIDDecription(byte[] s)
		{
			initRandom2();
			
			int l = s.Length;
			int index, r;
			
			if (l == 0)
			{
				return;
			}
			
			// Only one swap is made, and it does nothing when both picks are equal.
			for (int i = 0; i < 1; i++)
			{
				index = myRandom() % l;
				r = myRandom() % l;
				
				byte temp = s[index];
				s[index] = s[r];
				s[r] = temp;
			}
			
			initRandom1();
			for (int i = 0; i < l; i++)
			{
				// Takes bits 7 to 14 of each value, so 0x1234 gives 0x24.
				int xorB = (int) ((((uint) (myRandom() & 0x7fff)) >> 7) & 0xff);
				s[i] = (byte) (s[i] ^ xorB);
			}
		}
		
		/// <summary>
		/// Relies on validateHex having passed; "1f" gives 0x1F.
		/// </summary>
		private static byte[] toBinary(string s)
		{
			byte[] bf = new byte[s.Length / 2];
			int l = 0;
			char c;
			
			for (int i = 0; i < s.Length; i += 2)
			{
				c = (char) 0;
				for (int k = 0; k < 2; k++)
				{
					char h = s[i + k];
					if ('0' <= h && h <= '9')
					{
						c = (char) (c * 16 + (h - '0'));
					}
					else if ('a' <= h && h <= 'f')
					{
						c = (char) (c * 16 + (h - 'a' + 10));
					}
					else if ('A' <= h && h <= 'F')
					{
						c = (char) (c * 16 + (h - 'A' + 10));
					}
				}
				bf[l] = (byte) c;
				l++;
			}
			return bf;
		}
		
		private static bool validateHex(string s)
		{
			char c;
			if ((s.Length % 2) != 0)
			{
				return false;
			}
			for (int i = 0; i < s.Length; i++)
			{
				c = s[i];
				if ((c < '0') || (c > '9'))
				{
					if ((c < 'A') || (c > 'F'))
					{
						if ((c < 'a') || (c > 'f'))
						{
							return false;
						}
					}
				}
			}
			return true;
		}
		
		public virtual bool validateRegistNumber(string s, int productID)
		{
			if (s.ToUpper().Equals("NLTKP".ToUpper()))
			{
				return true;
			}
			
			System.Text.StringBuilder sb = new System.Text.StringBuilder("");
			int i;
			char j;
			for (i = 0; i < s.Length; i++)
			{
				j = s[i];
				if (j != '-')
				{
					sb.Append(j);
				}
			}
			
			if (!validateHex(sb.ToString()))
			{
				return false;
			}
			
			byte[] bf = toBinary(sb.ToString());
			
			RIDDecription(bf);
			
			// Ten bytes are the minimum: two product bytes, four more, and four check bytes.
			if (2 + 4 + 4 > bf.Length)
			{
				return false;
			}
			
			// Read little-endian, so bytes 01 02 03 04 give 0x04030201.
			int controlCRC32 = cvtInt(bf, bf.Length - 4);
			
			int crc32 = calcCRC32(bf, 0, bf.Length - 4);
			if (controlCRC32 != crc32)
			{
				return false;
			}
			
			// cvtShort is signed, so values above 0x7FFF compare as negative.
			if (cvtShort(bf, 0) != productID)
			{
				return false;
			}
			
			return true;
		}
		
		public static bool testRegistNumber(string s, int productID)
		{
			Blouse bl = new Blouse();
			return bl.validateRegistNumber(s, productID);
		}
	}
}
