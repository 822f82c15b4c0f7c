namespace DataHandlerV4 {
	/// <summary>
	/// キーの情報から読み込みを行うデリゲート
	/// </summary>
	public delegate object Reload(object key);
}
