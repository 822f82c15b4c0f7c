namespace DataHandlerV4
{
	/// <summary>
	/// LakedTownサーバの返答データ(ステート)を表現する
	/// </summary>
	public enum SecurityResultCode
	{
		/// <summary>OKを意味するステータスコード</summary>
		OK=200,

		/// <summary>401エラー。認証失敗</summary>
		Unauthorized=401,

		/// <summary>403エラー。アクセス違反。</summary>
		Forbidden=403,

		/// <summary>404エラー。指定された記事が見つからない</summary>
		NotFound=404,

		/// <summary>503エラー。システムビジー(だったら接続を切り直した方がいい)</summary>
		ServiceUnavailable=503,
	}
}
