/*
 * Declares a delegate taking a data body string and returning a bool.
 */
namespace LTUtil
{
	public delegate bool IsRemoveRequired(string dataBody);
}
