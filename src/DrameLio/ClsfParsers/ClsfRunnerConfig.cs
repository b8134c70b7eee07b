/*
 * Dependency holding runner settings for CLSF parsing: linear and rotary rapid rates, a tool-house
 * preference, and the list of command words to drop silently. Values can be set in code or read
 * from XML. MakeXmlSource writes the same element names the XML constructor reads, so settings
 * survive a save and reload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using System.Globalization;
#nullable enable

namespace DrameLio.ClsfParsers;

public class ClsfRunnerConfig : INcDependency, IMakeXmlSource, IRapidFeedrateConfig
{
    public static void Reg(XFactory? factory = null)
    {
        (factory ?? XFactory.Default).Generators.TryAdd(
            XName,
            static (d, b, f, p, _) => new ClsfRunnerConfig(d));
    }

    public static string XName => nameof(ClsfRunnerConfig);

    public ClsfRunnerConfig()
    {

    }

    /// <summary>
    /// Every setting is optional: a missing or unparsable element keeps the property default, and a
    /// null source gives an all-default config.
    /// </summary>
    public ClsfRunnerConfig(XElement src)
    {
        if (src is null) return;

        // Parsing uses the invariant culture, so '20000.5' is read, but '20000,5' fails and leaves
        // 20000.
        if (double.TryParse(src.Element(nameof(RapidFeedrate_mmdmin))?.Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var rapidFr))
            RapidFeedrate_mmdmin = rapidFr;

        if (double.TryParse(src.Element(nameof(RotaryRapidFeedrate_degdmin))?.Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var rotRapidFr))
            RotaryRapidFeedrate_degdmin = rotRapidFr;

        // bool.TryParse ignores case, so 'true' and 'True' both work; any other text leaves the
        // default true.
        if (bool.TryParse(src.Element(nameof(PreferToolHouse))?.Value, out var preferToolHouse))
            PreferToolHouse = preferToolHouse;

        // A present ExcludedWords element replaces the whole default list, so an empty one means
        // no word is dropped silently; only child elements named Value are read.
        var ew = src.Element(nameof(ExcludedWords));
        if (ew is not null)
            ExcludedWords = ew.Elements("Value").Select(v => v.Value).ToList();
    }

    /// <summary>
    /// exhibitionOnly and the path arguments are not used; all four settings are always written, so
    /// a reload restores them even when they equal the defaults.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(RapidFeedrate_mmdmin), RapidFeedrate_mmdmin),
           new XElement(nameof(RotaryRapidFeedrate_degdmin), RotaryRapidFeedrate_degdmin),
           new XElement(nameof(PreferToolHouse), PreferToolHouse),
           new XElement(nameof(ExcludedWords),
               ExcludedWords.Select(w => new XElement("Value", w))));

    /// <summary>早送り速度の既定値 (mm/min)。</summary>
    public double RapidFeedrate_mmdmin { get; set; } = 20000;

    /// <summary>ロータリー軸早送り速度の既定値 (deg/min)。</summary>
    public double RotaryRapidFeedrate_degdmin { get; set; } = 36000;

    /// <summary>並進軸のレート取得。</summary>
    /// <param name="axisName">X Y Z W</param>
    public double GetLinearAxisRapidRate_mmdmin(string axisName) => RapidFeedrate_mmdmin;

    /// <summary>ロータリー軸のレート取得。</summary>
    /// <param name="axisName">A B C</param>
    public double GetRotaryAxisRapidRate_degdmin(string axisName) => RotaryRapidFeedrate_degdmin;

    /// <summary>並進軸のレートセット。</summary>
    /// <param name="axisName">X Y Z W</param>
    public void SetLinearAxisRapidRate_mmdmin(string axisName, double value) => RapidFeedrate_mmdmin = value;

    /// <summary>ロータリー軸のレートセット。</summary>
    /// <param name="axisName">A B C</param>
    public void SetRotaryAxisRapidRate_degdmin(string axisName, double value) => RotaryRapidFeedrate_degdmin = value;

    /// <summary>CL CUTTERレコードで工具ハウスを配置することの嗜好。</summary>
    public bool PreferToolHouse { get; set; } = true;

    /// <summary>CLSF レコードのうち、診断を出さずに除去するコマンド語のリスト。</summary>
    public List<string> ExcludedWords { get; set; } = ["MODE", "COOLNT", "MACHIN", "CENTER", "CIRCLE", "PROFIL"];
}
