namespace Hi.NcParsers.Keywords;

/// <summary>
/// ローカル座標系オフセットです。
/// </summary>
public class LocalCoordinateOffset
{
    /// <summary>
    /// X軸方向のオフセットを取得、設定します。
    /// </summary>
    public double Offset_X { get; set; }

    /// <summary>
    /// Y軸方向のオフセットを取得、設定します。
    /// </summary>
    public double Offset_Y { get; set; }

    /// <summary>
    /// Z軸方向のオフセットを取得、設定します。
    /// </summary>
    public double Offset_Z { get; set; }
}
