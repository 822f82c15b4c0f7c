namespace DataHandlerV4
{
	/// <summary>
	/// 個人と通信相手認証情報
	/// </summary>
	public struct IDPass
	{
		/// <summary>
		/// 認証で使われるID
		/// </summary>
		public string ID;
		/// <summary>
		/// 認証で使われるパスワード
		/// </summary>
		public string Password;
	}
}
