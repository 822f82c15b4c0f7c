/*
 * Reversibly scrambles a string. Encode runs its UTF-8 bytes through an add, a swap and an xor,
 * then returns "==CRIP==" followed by Base64. Decode undoes these steps in reverse order for input
 * carrying that prefix. Either method returns its input unchanged on a FormatException, and Decode
 * also does so when the prefix is missing.
 */
using System;

namespace LTUtil
{
	/// <summary>
	/// Scanty パスワードを暗号化・複号化するクラス。
	/// </summary>
	public class Scanty
	{
#region Semi Semi-Free password crypting functions.
		private const int seed1 = 202;
		private const int seed2 = 37;
		/// <summary>
		/// パスワードを暗号化する。
		/// 何回でも展開可能。
		/// </summary>
		static public string Encode(string s){
			try {
				sbyte[] ba = CodeConvert.StringToSByte(s,"UTF-8");
				// 更新
				for (int i=0;i<ba.Length;i++){
					// Sums wrap within an sbyte: for 'A' (65) at index 0, 65+202=267 becomes 11,
					// and the xor with 37 then gives 46; Decode gets 46 xor 37 = 11, and 11-202
					// wraps back to 65.
					ba[i] = (sbyte)(ba[i] + seed1 + i);
				}
				// 反転
				if(ba.Length>4){
					// 1と、後ろから2文字を反転。
					sbyte tmp = ba[1];
					// Bytes 1 and Length-2 are swapped only when there are more than four; doing
					// the same swap again in Decode restores them.
					ba[1] = ba[ba.Length-2];
					ba[ba.Length-2] = tmp;
				}
				// xor
				for (int i=0;i<ba.Length;i++){
					ba[i] = (sbyte)(ba[i]^(seed2+i));
				}
				return "==CRIP=="+Base64.Encode(ba);
			} catch (System.FormatException e){ // ba の中にざっしを見つけたとき
				Verbose.WriteLine(e);
				return s;
			}
		}
		/// <summary>
		/// パスワードを複号化する
		/// </summary>
		static public string Decode(string s){
			try{
				if (!s.StartsWith("==CRIP=="))
					return s;
				sbyte[] ba = Base64.decode(s.Substring(8));
				// xor
				for (int i=0;i<ba.Length;i++){
					ba[i] = (sbyte)(ba[i]^(seed2+i));

				}
				// 反転
				if(ba.Length>4){
					// 1と、後ろから2文字を反転。
					sbyte tmp = ba[1];
					ba[1] = ba[ba.Length-2];
					ba[ba.Length-2] = tmp;
				}
				// 更新
				for (int i=0;i<ba.Length;i++){
					ba[i] = (sbyte)(ba[i] - seed1 - i);
				}
				return CodeConvert.SByteToString(ba,"UTF-8");
			} catch (System.FormatException e){ // ba の中にざっしを見つけたとき
				Verbose.WriteLine(e);
				return s;
			}
		}
		#endregion
	}
}
