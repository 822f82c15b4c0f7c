/*
 * Pairs a user ID with its password as two public strings.
 */
namespace DataHandlerV4 {
	/// <summary>
	/// ユーザーID・パスワードを表すデータ型
	/// </summary>
	public struct IDPass {
		public string ID;
		public string Password;
	}
}
