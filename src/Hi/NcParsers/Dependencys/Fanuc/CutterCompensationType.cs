namespace Hi.NcParsers.Dependencys.Fanuc
{
    /// <summary>
    /// 发那科刀具半径补偿类型。
    /// </summary>
    public enum CutterCompensationType
    {
        /// <summary>TypeA</summary>
        TypeA,
        /// <summary>TypeB</summary>
        TypeB,
        /// <summary>TypeC</summary>
        TypeC
    }
}
