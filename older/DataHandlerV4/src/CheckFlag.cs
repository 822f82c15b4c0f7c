namespace DataHandlerV4 {
	/// <summary>
	/// 状態を調べるデリゲート
	/// </summary>
	public delegate bool CheckFlag();
}
