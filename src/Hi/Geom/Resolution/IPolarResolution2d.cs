namespace Hi.Geom.Resolution;

/// <summary>
/// 回転体の分解能
/// </summary>
public interface IPolarResolution2d
{
	/// <summary>弦の許容偏差</summary>
	double LinearResolution_mm { get; }
	/// <summary>周方向の刻み角の上限</summary>
	double AngleResolution_rad { get; }
}
