/*
 * Caps how often a GOTO (or an M99 return to a sequence number) may be followed to the same
 * target, keyed by program path and target number, and remembers which targets it has stopped
 * until the session resets; the same rules as FanucWhileDoIterationDependency.StopsLoop.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;

namespace Hi.NcParsers.Dependencys.Fanuc;

/// <summary>
/// 限制 Fanuc GOTO 跳转到同一目标的次数。
/// </summary>
public class FanucGotoIterationDependency : INcDependency, IMakeXmlSource, ISessionResettable
{
    public const int DefaultMaxIterationsPerTarget = 1000;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new FanucGotoIterationDependency(d));

    public static string XName => nameof(FanucGotoIterationDependency);

    public int MaxIterationsPerTarget { get; set; } = DefaultMaxIterationsPerTarget;

    /// <summary>(程序路径, 目标号) → 已跳转次数；<see cref="OnSessionReset"/> 时清空。</summary>
    public Dictionary<(string ProgramPath, int Target), int> CountByTarget { get; } = new();

    /// <summary>已中止的目标及中止时的上限。</summary>
    public Dictionary<(string ProgramPath, int Target), int> StoppedTargets { get; } = new();

    public FanucGotoIterationDependency() { }

    public FanucGotoIterationDependency(XElement src)
    {
        if (int.TryParse(src?.Element(FanucEvaluationSettingNames.LabelJumpMaxIterationsPerLabel)?.Value,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int max))
            MaxIterationsPerTarget = max;
    }

    /// <summary>
    /// 第 <paramref name="count"/> 次跳转是否中止。已中止的目标保持中止，直到上限被调高。
    /// </summary>
    public bool StopsJump((string ProgramPath, int Target) target, int count)
    {
        int max = MaxIterationsPerTarget;
        if (count <= max && (!StoppedTargets.TryGetValue(target, out int stoppedAt) || stoppedAt < max))
        {
            StoppedTargets.Remove(target);
            return false;
        }
        StoppedTargets[target] = max;
        return true;
    }

    public void OnSessionReset()
    {
        CountByTarget.Clear();
        StoppedTargets.Clear();
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(FanucEvaluationSettingNames.LabelJumpMaxIterationsPerLabel,
            MaxIterationsPerTarget.ToString(CultureInfo.InvariantCulture)));
}
