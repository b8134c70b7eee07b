using System;
using System.Reflection;

namespace Hi.Geom.UnitUtils;

/// <summary>
///  単位変換ユーティリティ
/// </summary>
public static class UnitConvertUtil
{
	/// <summary> UI表記用の単位表記</summary>
	/// <param name="src"></param>
	/// <returns></returns>
	public static string ToUnitString(this PhysicsUnit src)
	{
		if (Attribute.GetCustomAttribute(typeof(PhysicsUnit).GetField(src.ToString())!, typeof(StringValueAttribute)) is not StringValueAttribute attribute)
			return src.ToString();
		return attribute.Value;
	}

	/// <summary>UI / テキスト出力で使う表示スケール</summary>
	/// <remarks>
	/// 比率（<see cref="PhysicsUnit.ratio"/>）だけが ×100（fraction → percent）で、それ以外は 1。
	/// 内部計算値をここでスケールして表示・出力する。
	/// </remarks>
	public static double DisplayScale(this PhysicsUnit src)
	{
		return src == PhysicsUnit.ratio ? 100 : 1;
	}

	/// <summary>百分率表記（既存の <c>"%"</c> 付き）になる単位</summary>
	public static bool IsPercent(this PhysicsUnit src)
	{
		return src is PhysicsUnit.multiplyingCoefficientIn1And0t
			or PhysicsUnit.stressIntensityFactorAdditionalMultiplyingCoefficient;
	}
}
