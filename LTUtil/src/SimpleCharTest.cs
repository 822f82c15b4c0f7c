namespace SimpleCharTestLib
{
	/// <summary>
	/// Character tests that look at ASCII only, for protocol text such as POP3 replies and mail dates.
	/// </summary>
	public class SimpleCharTest
	{
		public static bool IsDigit(char ch)
		{
			return ch >= '0' && ch <= '9';
		}
	}
}
