using System;
using System.Globalization;

namespace Hi.Geom.UnitUtils;

/// <summary>百分率 表記ユーティリティ</summary>
/// <remarks>
/// 引数は常に「百分率値（percent）」— 0.5 は 0.5 % を意味する。
/// ちょうど 0 は <c>"0%"</c>、0 を除く極小領域は境界値の表記で扱う。
/// </remarks>
public static class PercentText
{
	/// <summary>極小領域の境界: <c>0 &lt; |percent| &lt; Floor</c> を極小として丸める。</summary>
	public const double Floor = 0.01;
	/// <summary>正の極小領域</summary>
	public const string BelowFloor = "<0.01%";
	/// <summary>負の極小領域</summary>
	public const string AboveNegativeFloor = ">-0.01%";

	/// <summary>百分率値の汎用 double 表記</summary>
	/// <param name="percent">百分率値（0.5 = 0.5 %）</param>
	/// <remarks>
	/// - NaN → <c>"-"</c>、±∞ → <c>"∞"</c> / <c>"-∞"</c>。
	/// - ±0 → <c>"0%"</c>
	/// - 0 &lt; percent &lt; Floor → <c>"<0.01%"</c>、-Floor &lt; percent &lt; 0 → <c>">-0.01%"</c>。
	/// - それ以外（|percent| が Floor 以上）→ <c>G5 + "%"</c>（InvariantCulture 固定）。
	/// </remarks>
	public static string Of(double percent)
	{
		if (double.IsNaN(percent)) return "-";
		if (double.IsInfinity(percent)) return percent > 0 ? "∞" : "-∞";
		if (percent == 0) return "0%";
		if (Math.Abs(percent) < Floor) return percent > 0 ? BelowFloor : AboveNegativeFloor;
		return percent.ToString("G5", CultureInfo.InvariantCulture) + "%";
	}

	/// <summary>比率（0–1）を百分率値に変換して表記する（率表示の主エントリ）</summary>
	/// <param name="ratio">比率（0.005 は 0.5 %、0.0001 は 0.01 %）</param>
	public static string OfRatio(double ratio)
	{
		return Of(ratio * 100);
	}

	/// <summary>物理量値を単位の表示スケールで百分率値に換算して表記する</summary>
	/// <param name="value">値</param>
	/// <param name="unit">単位（<see cref="UnitConvertUtil.DisplayScale"/> で表示スケールを得る）</param>
	public static string Of(double value, PhysicsUnit unit)
	{
		return Of(value * unit.DisplayScale());
	}
}
