using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Keywords.Siemens;
using Hi.NcParsers.LogicSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens;

/// <summary>
/// Cycle calls "CYCLEnn(args)". The drilling cycles CYCLE81/82/83/85 (RTP, RFP, SDIS, DP, DPR, ...)
/// become the ISO canned-cycle words (G81..G85 with R = RFP + SDIS, Z = DP or RFP - DPR, P dwell in ms,
/// Q first peck; G99 returns to R when RTP is not above it, else G98 to the initial level) for the
/// canned-cycle syntaxes; a call without MCALL (<see cref="SiemensMcallSyntax.ModalKey"/>) ends with the
/// block, so the next block ends the modal cycle. Under MCALL the block keeps the words and drills no hole;
/// the next block that is not empty gets them, and the modal cycle drills the following positions.
/// CYCLE800 goes to the Antecedent section that <see cref="SiemensCycle800TiltSyntax"/> reads. Other cycles
/// stay unparsed.
/// </summary>
public class SiemensCycleCallSyntax : ISituNcSyntax
{
    /// <summary>Top-level flag of a block with a non-modal drilling cycle.</summary>
    public const string OneShotKey = "SiemensCycleOneShot";
    static readonly Regex CycleRegex = new(@"(?<=^|\s)(?<name>CYCLE\d+)\s*\((?<args>[^()]*)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex CycleNameRegex = new(@"^CYCLE\d+$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsCycleName(string? name) => name is not null && CycleNameRegex.IsMatch(name);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensCycleCallSyntax());
    }
    public static string XName => "Siemens.CycleCallSyntax";
    public SiemensCycleCallSyntax() { }
    public SiemensCycleCallSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>();
        var m = text is null ? Match.Empty : CycleRegex.Match(text);
        if (!m.Success)
        {
            var ended = SoftNcUtil.GetNestedObject(json)?[Identifiers.ProgrammingAssistant] is not null;
            if (!ended && syntaxPieceNode.Previous?.Value.JsonObject[SiemensMcallSyntax.ModalKey] is JsonValue modal && modal.TryGetValue<string>(out var words))
            {
                if (string.IsNullOrWhiteSpace(text)) json[SiemensMcallSyntax.ModalKey] = words;
                else SoftNcUtil.SetAndTrimUnparsedText(json, $"{words} {text}");
            }
            if (syntaxPieceNode.Previous?.Value.JsonObject[OneShotKey] is not null && !ended)
                SoftNcUtil.GetOrCreateNestedObject(json)[Identifiers.ProgrammingAssistant] = new JsonObject { [Identifiers.PaType] = null };
            return;
        }
        var name = m.Groups["name"].Value.ToUpperInvariant();
        var args = m.Groups["args"].Value.Split(',').Select(a => a.Trim()).ToList();
        if (name == SiemensKeywords.Cycle800)
        {
            json[SepConst.JsonConst.Antecedent] = new JsonObject
            {
                [SepConst.Instance] = new JsonObject
                {
                    [SepConst.Id] = name,
                    [SepConst.Args] = new JsonArray(args.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
                },
            };
            SoftNcUtil.SetAndTrimUnparsedText(json, text!.Remove(m.Index, m.Length));
            return;
        }
        var iso = ToIsoWords(name, args);
        if (iso is null)
            return;
        if (json[SiemensMcallSyntax.ModalKey] is not null)
        {
            json[SiemensMcallSyntax.ModalKey] = iso;
            SoftNcUtil.SetAndTrimUnparsedText(json, text!.Remove(m.Index, m.Length));
            return;
        }
        json[OneShotKey] = true;
        SoftNcUtil.SetAndTrimUnparsedText(json, text!.Remove(m.Index, m.Length).Insert(m.Index, iso));
    }

    /// <summary>ISO canned-cycle words of a drilling cycle; null for another cycle or a value that is not a number.</summary>
    static string? ToIsoWords(string name, List<string> args)
    {
        var code = name == SiemensKeywords.Cycle81 ? IsoKeywords.G81 : name == SiemensKeywords.Cycle82 ? IsoKeywords.G82
            : name == SiemensKeywords.Cycle83 ? IsoKeywords.G83 : name == SiemensKeywords.Cycle85 ? IsoKeywords.G85 : null;
        if (code is null)
            return null;
        var v = new double?[args.Count];
        for (int i = 0; i < args.Count; i++)
        {
            if (args[i].Length == 0) continue;
            if (!double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return null;
            v[i] = d;
        }
        double? At(int i) => i < v.Length ? v[i] : null;
        var rfp = At(1) ?? 0;
        var depth = At(3) ?? (At(4) is double dpr ? rfp - dpr : null);
        if (depth is null)
            return null;
        string F(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
        var r = rfp + (At(2) ?? 0);
        var words = $"{code} {(At(0) > r ? IsoKeywords.G98 : IsoKeywords.G99)} {StringTable.CachedText333()}{F(r)} {StringTable.CachedText154()}{F(depth.Value)}";
        var dwellIndex = name == SiemensKeywords.Cycle83 ? 8 : 5;
        if (name != SiemensKeywords.Cycle81 && At(dwellIndex) is double dtb && dtb > 0)
            words += $" {StringTable.CachedText316()}{F(dtb * 1000)}";
        if (name == SiemensKeywords.Cycle83 && (At(5) is double fdep ? rfp - fdep : At(6)) is double peck && peck > 0)
            words += $" {StringTable.CachedText332()}{F(peck)}";
        return words;
    }
}
