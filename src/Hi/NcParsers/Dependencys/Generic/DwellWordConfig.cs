/*
 * Holds a controller's rules for reading a decimal-point P value on dwell words, with one rule for
 * G04-style dwell codes, one for cycle dwell words, and an optional alarm text. Instances come
 * from a brand preset, from XML through the generator that Reg adds to a factory, or from defaults
 * that read P as seconds. Callers locate the config in a dependency list, pick a rule by code,
 * turn the written value into milliseconds, and report a refusal when the conversion gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Keywords.Generic;

namespace Hi.NcParsers.Dependencys.Generic;

public class DwellWordConfig : INcDependency, IMakeXmlSource {
    /// <summary>
    /// Diagnostic id sent with each refusal report, so it can be told apart from other validation
    /// errors.
    /// </summary>
    public const string RefusedDiagnosticId = "Dwell--DecimalPointRefused";
    public const DecimalPointDwellRule DefaultRule = DecimalPointDwellRule.Seconds;
    /// <summary>
    /// TryAdd keeps any generator already registered under the same name; the generator uses only
    /// the element argument.
    /// </summary>
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new DwellWordConfig(d));
    public static string XName => IsoKeywords.DwellWordConfigXmlTag;
    /// <summary>
    /// RuleFor uses this rule for codes listed in IsoKeywords.DwellCodes, matched
    /// case-insensitively; every other code gets CycleDecimalPointP.
    /// </summary>
    public DecimalPointDwellRule G04DecimalPointP { get; set; } = DefaultRule;
    public DecimalPointDwellRule CycleDecimalPointP { get; set; } = DefaultRule;
    /// <summary>
    /// Text appended to refusal reports; when it is null or empty, a default refusal message is
    /// used instead.
    /// </summary>
    public string? Alarm { get; set; }
    /// <summary>
    /// Each preset property builds a new instance on every read, so changing one does not affect
    /// later reads.
    /// </summary>
    public static DwellWordConfig Fanuc => new() {
        G04DecimalPointP   = DecimalPointDwellRule.Alarm,
        CycleDecimalPointP = DecimalPointDwellRule.Alarm,
        Alarm              = IsoKeywords.DwellWordConfigAlarmFanucMessage,
    };
    /// <summary>
    /// Example: P2.7 on G04 is truncated to 2 ms, while the same value on a cycle becomes 2700 ms.
    /// </summary>
    public static DwellWordConfig Syntec => new() {
        G04DecimalPointP   = DecimalPointDwellRule.WholeMilliseconds,
        CycleDecimalPointP = DecimalPointDwellRule.Seconds,
    };
    public static DwellWordConfig Mazak => new() {
        G04DecimalPointP   = DecimalPointDwellRule.Alarm,
        CycleDecimalPointP = DecimalPointDwellRule.Alarm,
        Alarm              = IsoKeywords.DwellWordConfigAlarmMazakMessage,
    };
    /// <summary>
    /// Brand names are matched exactly and case-sensitively; an unknown or null brand returns null.
    /// </summary>
    public static DwellWordConfig? ForBrand(string brand) => brand switch {
        IsoKeywords.BrandNameFanuc  => Fanuc,
        IsoKeywords.BrandNameSyntec => Syntec,
        IsoKeywords.BrandNameMazak  => Mazak,
        _ => null,
    };
    public DwellWordConfig() { }
    /// <summary>
    /// A missing element, or a value that does not parse as the enum (case-insensitive), keeps the
    /// Seconds default; a null src gives a default instance.
    /// </summary>
    public DwellWordConfig(XElement? src) {
        if (Enum.TryParse<DecimalPointDwellRule>(src?.Element(IsoKeywords.DwellWordConfigG04XmlTag)?.Value, true, out var g04))
            G04DecimalPointP = g04;
        if (Enum.TryParse<DecimalPointDwellRule>(src?.Element(IsoKeywords.DwellWordConfigCycleXmlTag)?.Value, true, out var cyc))
            CycleDecimalPointP = cyc;
        var alarm = src?.Element(IsoKeywords.DwellWordConfigAlarmXmlTag)?.Value;
        // Whitespace-only text is ignored, so Alarm stays null and no alarm element is written
        // back.
        if (!string.IsNullOrWhiteSpace(alarm)) Alarm = alarm;
    }
    /// <summary>
    /// Rules are written by enum name, which the XML constructor reads back; a null Alarm adds no
    /// element because XElement skips null content.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(IsoKeywords.DwellWordConfigG04XmlTag,   G04DecimalPointP.ToString()),
            new XElement(IsoKeywords.DwellWordConfigCycleXmlTag, CycleDecimalPointP.ToString()),
            Alarm is not null ? new XElement(IsoKeywords.DwellWordConfigAlarmXmlTag, Alarm) : null);
    /// <summary>Rule applied to <paramref name="code"/>.</summary>
    public DecimalPointDwellRule RuleFor(string code)
        => IsoKeywords.DwellCodes.Contains(code, StringComparer.OrdinalIgnoreCase)
            ? G04DecimalPointP
            : CycleDecimalPointP;
    /// <summary>First <see cref="DwellWordConfig"/> in <paramref name="ncDependencyList"/>, or null.</summary>
    public static DwellWordConfig? Find(IEnumerable<INcDependency>? ncDependencyList)
        => ncDependencyList?.OfType<DwellWordConfig>().FirstOrDefault();
    /// <summary>Converts a decimal P value to milliseconds under <paramref name="rule"/>.</summary>
    public static double? DecimalPointToMilliseconds(DecimalPointDwellRule rule, double value)
        => rule switch {
            DecimalPointDwellRule.Seconds          => value * 1000.0,
            DecimalPointDwellRule.WholeMilliseconds => Math.Truncate(value),
            _                                       => null,
        };
    /// <summary>Reports an Alarm-rule refusal of a decimal P value through <c>ValidationErrorFmt</c>.</summary>
    public static void ReportRefused(NcDiagnosticProgress? diag, ISentenceCarrier? sentenceCarrier,
        DwellWordConfig? config, string code, string word, string written)
        => diag?.ValidationErrorFmt(sentenceCarrier, RefusedDiagnosticId,
            $"{code} {word}={written}: {(string.IsNullOrEmpty(config?.Alarm) ? IsoKeywords.DwellDecimalPointRefusedDefault : config!.Alarm)}");
}
