namespace Hi.NcParsers.Dependencys.Siemens
{
    /// <summary>
    /// 西门子刀沿补偿配置提供者接口。
    /// 指令中的 D 只是刀沿编号，这里把 (T, D) 映射到具体 Toolh/Toola/Toolb/Toolr/Toolt 数值。
    /// </summary>
    public interface ISiemensToolOffsetConfig
    {
        /// <summary>
        /// 获取指定刀具、刀沿的 Toolh 长度（mm）
        /// </summary>
        double GetToolHeightOffset_mm(int toolNumber, int edgeNumber);

        /// <summary>
        /// 安全获取指定刀具、刀沿的 Toolh 长度（mm），如果不存在返回 false
        /// </summary>
        bool TryGetToolHeightOffset_mm(int toolNumber, int edgeNumber, out double offset_mm);

        /// <summary>
        /// 获取指定刀具、刀沿的 Toolr 半径（mm）
        /// </summary>
        double GetToolRadiusOffset_mm(int toolNumber, int edgeNumber);

        /// <summary>
        /// 获取指定刀具、刀沿的 Toola/Toolb/Toolt（XYZ 长度，单位 mm）
        /// directionIndex: 0=X, 1=Y, 2=Z
        /// </summary>
        double GetToolLengthOffset_mm(int toolNumber, int edgeNumber, int directionIndex);
    }
}
