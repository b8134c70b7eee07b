using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Milling;
using Hi.Milling.Cutters;

namespace Hi.MillingForces;

/// <summary>
/// ビーム応力評価結果。<see cref="StressReport.NotEvaluated"/> は未実施を表す。
/// </summary>
/// <param name="Ratio">正規化応力。未評価なら NaN</param>
/// <param name="CriticalHeight_mm">最大応力箇所の高さ [mm]</param>
/// <param name="CriticalZone">その高さが属するビーム区間</param>
/// <param name="OnsetHeight_mm">折損判定が始まった箇所の高さ [mm]</param>
/// <param name="OnsetZone">その高さが属するビーム区間。該当なしは <see cref="CutterBeamZone.None"/></param>
public readonly record struct StressReport(double Ratio, double CriticalHeight_mm, CutterBeamZone CriticalZone, double OnsetHeight_mm, CutterBeamZone OnsetZone) {

    public static StressReport NotEvaluated { get; } = new StressReport(double.NaN, double.NaN, CutterBeamZone.None, double.NaN, CutterBeamZone.None);

    public bool IsEvaluated => !double.IsNaN(Ratio);

    public bool IsOverloaded => OnsetZone != CutterBeamZone.None;

}
