/*
 * Results of ID/password and permission checks, numbered like the matching HTTP status codes.
 */
namespace DataHandlerV4 {
	/// <summary>
	/// IDパスワードチェック、権限チェック結果
	/// </summary>
	public enum SecurityResultCode {
		OK = 200,
		Unauthorized = 401,
		Forbidden = 403,
		NotFound = 404,
		ServiceUnavailable= 503
	}
}
