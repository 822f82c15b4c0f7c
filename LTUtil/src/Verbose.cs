using System;

namespace LTUtil
{
	/// <summary>
	/// Verbose の概要の説明です。
	/// </summary>
	public class Verbose
	{
		static private bool enable = false;

		/// <summary>
		/// Verboseメソッドを有効にするとき true
		/// </summary>
		static public bool Enable {
			get{ return enable; }
			set{ enable = value; }
		}

		/// <summary>
		/// 真の場合、引数をConsoleに表示(WriteLine)します。
		/// </summary>
		static public void WriteLine(object msg)
		{
			if (enable)
				Console.WriteLine(msg);
		}
		/// <summary>
		/// 真の場合、引数をConsoleに表示(Write)します。
		/// </summary>
		static public void Write(object msg)
		{
			if (enable)
				Console.Write(msg);
		}

		
		/// <summary>
		/// 真の場合、引数をConsoleに表示(WriteLine)します。
		/// </summary>
		static public void WriteLine(string msg,object p1)
		{
			if (enable)
				Console.WriteLine(msg,p1);
		}
		/// <summary>
		/// 真の場合、引数をConsoleに表示(Write)します。
		/// </summary>
		static public void Write(string msg,object p1)
		{
			if (enable)
				Console.Write(msg,p1);
		}

		
		/// <summary>
		/// 真の場合、引数をConsoleに表示(WriteLine)します。
		/// </summary>
		static public void WriteLine(string msg,object p1,object p2)
		{
			if (enable)
				Console.WriteLine(msg,p1,p2);
		}
		/// <summary>
		/// 真の場合、引数をConsoleに表示(Write)します。
		/// </summary>
		static public void Write(string msg,object p1,object p2)
		{
			if (enable)
				Console.Write(msg,p1,p2);
		}

	}
}
