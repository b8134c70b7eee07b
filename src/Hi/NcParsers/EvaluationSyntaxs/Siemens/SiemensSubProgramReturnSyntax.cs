/*
 * Detects a sub-program return word in a block that runs inside a called sub-program. It marks the
 * block as returned and pops one frame off its call stack. The word is taken from the flags of the
 * block's nested object first. If no flag matches, it is taken from leftover unparsed text that
 * equals the whole word. A block whose call stack has no frames is left unchanged.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Return from a Siemens sub-program: RET or M17 in a block called by
/// <see cref="SiemensSubProgramCallSyntax"/>. The word is consumed, the block is marked
/// <see cref="ReturnedKey"/> (which ends the pass of the call) and its call stack is popped.
/// </summary>
public class SiemensSubProgramReturnSyntax : ISituNcSyntax
{
    public const string ReturnedKey = "SiemensReturned";

    /// <summary>
    /// TryAdd keeps any generator already registered under XName, so a second call changes nothing.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensSubProgramReturnSyntax());
    }
    public static string XName => "Siemens.SubProgramReturnSyntax";
    public SiemensSubProgramReturnSyntax() { }
    public SiemensSubProgramReturnSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        // A missing call stack or frames array also counts as no frames, so a RET in the main
        // program is neither consumed nor marked.
        if ((json[CallStackUtil.CallStackKey]?[CallStackUtil.FramesKey] as JsonArray)?.Count is not > 0)
            return;
        // The order sets which word wins when several are flagged. The third word is a
        // string-table text followed by "17".
        string[] words = [SiemensKeywords.Ret, SiemensKeywords.M17, StringTable.CachedText315() + "17"];
        var nested = SoftNcUtil.GetNestedObject(json);
        var word = nested is null ? null : words.FirstOrDefault(w => nested.HasFlagInArray(w));
        if (word is not null)
        {
            // The matched flag is removed, and empty entries are pruned so that no empty section
            // is left behind.
            nested!.RemoveFlagFromArray(word);
            SoftNcUtil.PruneEmptyEntries(json);
        }
        else if (json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>()?.Trim() is { } rest
            && words.FirstOrDefault(w => w.Equals(rest, StringComparison.OrdinalIgnoreCase)) is { } restWord)
        {
            word = restWord;
            SoftNcUtil.SetAndTrimUnparsedText(json, null);
        }
        else
            return;
        // The matched word itself is stored as the marker value.
        json[ReturnedKey] = word;
        // If no popped stack is built, the existing call stack is kept.
        if (CallStackUtil.BuildPoppedCallStack(json) is { } popped)
            json[CallStackUtil.CallStackKey] = popped;
    }
}
