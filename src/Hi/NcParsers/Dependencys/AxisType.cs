namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// 轴类型：线性轴/旋转轴/主轴
    /// </summary>
    public enum AxisType
    {
        /// <summary>线性轴（mm）</summary>
        Linear = 0,

        /// <summary>旋转轴（度）</summary>
        Rotary = 1,

        /// <summary>主轴（r/min）</summary>
        Spindle = 2,

        /// <summary>模数旋转轴（度，按整圈循环）</summary>
        ModularRotary = 3
    }
}
