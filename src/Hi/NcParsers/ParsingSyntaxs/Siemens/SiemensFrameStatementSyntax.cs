/*
 * Parses a block that holds only a frame statement into one code-group entry. The operator picks
 * the code-group key through CodeOf. The value words after the operator are read one after another
 * into the entry, and any leftover text rejects the block. A statement with no value words gets
 * only the tool-length-compensation flag, which marks the reset. On success the block's unparsed
 * text is cleared.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Siemens;
using Hi.NcParsers.LogicSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens;

/// <summary>
/// Programmable frame statements alone in a block: TRANS/ATRANS X Y Z, ROT/AROT X Y Z or RPL=,
/// ROTS/AROTS. Writes the code-group entry that <see cref="SiemensProgrammableFrameSyntax"/> reads:
/// X, Y, Z and RPL as value, setvalue, transl and positionOnPath; a statement without values resets.
/// </summary>
public class SiemensFrameStatementSyntax : ISituNcSyntax
{
    /// <summary>
    /// Maps each frame keyword to the code-group key its entry is written under.
    /// </summary>
    static readonly Dictionary<string, string> CodeOf = new()
    {
        [SiemensKeywords.Trans] = ncCodeXmlRes.ROT_R,
        [SiemensKeywords.Atrans] = ncCodeXmlRes.TR_R,
        [SiemensKeywords.Rot] = ncCodeXmlRes.TRACG,
        [SiemensKeywords.Arot] = ncCodeXmlRes.TV_,
        [SiemensKeywords.Rots] = ncCodeXmlRes.G510,
        [SiemensKeywords.Arots] = ncCodeXmlRes.NTDAZ__,
    };
    /// <summary>
    /// The lookahead stops a shorter keyword from matching the head of a longer one. For "ROTS",
    /// the ROT alternative fails on the following "S", so ROTS is tried next.
    /// </summary>
    static readonly Regex StatementRegex = new($@"^(?<op>{string.Join("|", CodeOf.Keys)})(?=\s|$)(?<args>.*)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// \G ties each match to the end of the previous one, so the words must follow each other with
    /// only blanks between them. The "=" after a tag is optional, as in "RPL=30" or "RPL30".
    /// </summary>
    static readonly Regex WordRegex = new(
        $@"\G\s*(?<tag>{Regex.Escape(StringTable.CachedText152())}|{Regex.Escape(StringTable.CachedText153())}|{Regex.Escape(StringTable.CachedText154())}|{SiemensKeywords.RplTag})\s*=?\s*(?<v>[-+]?(?:\d+\.?\d*|\.\d+))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensFrameStatementSyntax());
    }
    public static string XName => "Siemens.FrameStatementSyntax";
    public SiemensFrameStatementSyntax() { }
    public SiemensFrameStatementSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(text))
            return;
        var m = StatementRegex.Match(text);
        if (!m.Success)
            return;
        var args = m.Groups["args"].Value;
        var entry = new JsonObject();
        int pos = 0;
        for (var w = WordRegex.Match(args); w.Success; w = WordRegex.Match(args, pos))
        {
            pos = w.Index + w.Length;
            var tag = w.Groups["tag"].Value;
            var key = tag.Equals(StringTable.CachedText152(), StringComparison.OrdinalIgnoreCase) ? SyntaxPiece.xml_value
                : tag.Equals(StringTable.CachedText153(), StringComparison.OrdinalIgnoreCase) ? SyntaxPiece.xml_setvalue
                : tag.Equals(StringTable.CachedText154(), StringComparison.OrdinalIgnoreCase) ? SyntaxPiece.xml_transl
                : SyntaxPiece.xml_positionOnPath;
            // The regex only admits plain decimal numbers, so this parse cannot fail. A repeated
            // tag keeps its last value.
            entry[key] = double.Parse(w.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        // Any text the word loop could not consume, such as an unknown word or an expression,
        // leaves the whole block unparsed.
        if (!string.IsNullOrWhiteSpace(args.Substring(pos)))
            return;
        if (entry.Count == 0)
            entry[SyntaxPiece.xml_toollengthcompensation] = true;
        // The regex matches case-insensitively, but the dictionary uses its default case-sensitive
        // comparer, so the operator is uppercased before the lookup.
        JsonUtil.CallJsonObjectByPath(json, [SyntaxPiece.xml_codeGroup])[CodeOf[m.Groups["op"].Value.ToUpperInvariant()]] = entry;
        SoftNcUtil.SetAndTrimUnparsedText(json, null);
    }
}
