namespace LTSysDef
{
    /// <summary>
    /// Selects where FatalErrorManager.Report sends its message.
    /// </summary>
    public enum EFatalErrorMethod
    {
        /// <summary>
        /// なにもしない
        /// </summary>
        NONE,

        /// <summary>
        /// コンソールに表示する
        /// </summary>
        CONSOLE,

        /// <summary>
        /// イベントログに記録する
        /// </summary>
        EVENT_LOG,

        /// <summary>
        /// メッセージボックスを表示する
        /// </summary>
        MESSAGE_BOX,

        /// <summary>
        /// LTFatalErrorException を投げる
        /// </summary>
        EXCEPTION
    }
}
