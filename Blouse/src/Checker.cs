/*
 * Exposes the internal registration check to callers outside this assembly.
 */
namespace Blouse
{
	public class Checker
	{
		public static bool testRegistNumber(string s, int productID)
		{
			return Blouse.testRegistNumber(s, productID);
		}
	}
}
