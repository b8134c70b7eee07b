/*
 * Finds a syntax piece whose antecedent carries the ImpossibleMutantPviClear flag and moves that
 * flag out of the antecedent into a new CutCompMode section. It then reports the construct as
 * unsupported. Pieces without an antecedent object, or without that flag, are left untouched. Reg
 * adds a generator to an XFactory (XFactory.Default when none is given) so the syntax can be
 * rebuilt from an element named by XName; the element carries no settings.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Expressions;

namespace Hi.NcParsers.LogicSyntaxs.Siemens;

/// <summary>
/// 4.1.6.14 CUT_COMPENSATINO_MODE
/// </summary>
public class SiemensCutCompModeSyntax : ISituNcSyntax, IMakeXmlSource
{
    /// <summary>
    /// JSON key of the section that Build writes onto the piece.
    /// </summary>
    public const string CutCompMode = "CutCompMode";

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, e, f, g, h) => new SiemensCutCompModeSyntax());
    }
    public static string XName => nameof(SiemensCutCompModeSyntax);
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }
    public SiemensCutCompModeSyntax() { }
    public SiemensCutCompModeSyntax(XElement src) { }
    public string Name => XName;
    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jObj = syntaxPieceNode.Value.JsonObject;
        var antecedent = jObj[SepConst.JsonConst.Antecedent]?.AsObject();
        if (antecedent is null) return;
        // Returning here keeps Build idempotent: once the flag has been moved out of the
        // antecedent, a second call finds nothing to do.
        if (!SoftNcUtil.HasFlagInArray(antecedent, SepConst.ImpossibleMutantPviClear)) return;

        SoftNcUtil.RemoveFlagFromArray(antecedent, SepConst.ImpossibleMutantPviClear);
        // Pruning after the removal drops the antecedent entry if the flag was its only content,
        // so no empty husk stays on the piece.
        SoftNcUtil.PruneEmptyEntries(jObj);
        jObj[CutCompMode] = new JsonObject
        {
            [SepConst.JsonConst.Flag] = SepConst.ImpossibleMutantPviClear
        };
        // The warning is issued only after the JSON has been rewritten, and only when a progress
        // sink is supplied.
        ncDiagnosticProgress?.UnsupportedWarning(
            syntaxPieceNode.Value,
            SyntaxWarn.CcCutCompMode1,
            SyntaxWarn.CcCutCompMode2,
            null);
    }

}
