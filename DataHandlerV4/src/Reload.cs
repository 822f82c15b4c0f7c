namespace DataHandlerV4
{
	/// <summary>
	/// リロード用のデリゲート
	/// </summary>
	public delegate object Reload(object key);
}
