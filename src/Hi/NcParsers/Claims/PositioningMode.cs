namespace Hi.NcParsers.Claims
{
    /// <summary>
    /// 位置決め方式の定義です。
    /// </summary>
    public enum PositioningMode
    {
        /// <summary>
        /// 未定義
        /// </summary>
        UnDefined = 0,
        /// <summary>
        /// 絶対移動
        /// </summary>
        Absolute = 1,
        /// <summary>
        /// 加算移動
        /// </summary>
        Incremental = 2,
    }
}
