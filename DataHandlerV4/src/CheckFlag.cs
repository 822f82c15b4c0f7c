namespace DataHandlerV4
{
	/// <summary>
	/// 自由にロックできるフラグ。
	/// </summary>
	public delegate bool CheckFlag();
}
