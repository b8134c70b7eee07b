/*
 * Chooses, for each syntax piece, which of two ordered lists of motion semantics turns it into
 * acts. The machine-frame list is used when the piece's JSON holds an object under McMotionKey;
 * otherwise the tool-path list is used. Both lists come either from built-in defaults or from XML.
 * MakeXmlSource writes them back under the same element names the XML constructor reads, so a
 * saved configuration reloads into the same lists.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;
#nullable enable
namespace DrameLio.ClsfParsers;
/// <summary>
/// Combined CL+MC semantic for a single valve unit (ClsfRecord + McMotion).
/// During resolution, checks the state of its own node:
/// uses <see cref="McSemanticList"/> when the node holds an McMotion object,
/// otherwise uses <see cref="ClSemanticList"/>.
/// </summary>
public partial class ClMotionValveSemantic : INcSemantic
{
    /// <summary>
    /// TryAdd keeps any generator already registered under XName, so calling Reg twice, or after a
    /// custom registration, does not replace it.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        (factory ?? XFactory.Default).Generators.TryAdd(
            XName,
            static (d, b, f, p, _) => new ClMotionValveSemantic(d, b, f, p));
    }

    public static string XName => nameof(ClMotionValveSemantic);

    public static string McMotionKey => nameof(McMotionKey);

    private readonly List<INcSemantic> clSemanticList;
    private readonly List<INcSemantic> mcSemanticList;

    /// <summary>
    /// Default lists: one tool-path semantic, and four machine-frame semantics that run in the
    /// order listed.
    /// </summary>
    public ClMotionValveSemantic()
    {
        clSemanticList = [new ClMotionSemantic()];
        mcSemanticList =
        [
            new McLinearMotionSemantic(),
            new ClLinearMcMotionSemantic(),
            new ClArcMcMotionSemantic(),
            new ClTeleportMcMotionSemantic(),
        ];
    }

    public ClMotionValveSemantic(XElement src, string baseDirectory, string relFile, IProgress<IMessage>? progress)
    {
        // A missing list element gives an empty list rather than the defaults of the parameterless
        // constructor, so a source that omits McSemanticList resolves machine-frame pieces to no
        // acts.
        var clSemanticSrc = src.Element(nameof(ClSemanticList))?.Elements();
        if (clSemanticSrc is null) clSemanticSrc = [];
        clSemanticList = XFactory.GenListSkippingUnloadable<INcSemantic>(
            clSemanticSrc, baseDirectory, progress)!;

        var mcSemanticSrc = src.Element(nameof(McSemanticList))?.Elements();
        if (mcSemanticSrc is null) mcSemanticSrc = [];
        mcSemanticList = XFactory.GenListSkippingUnloadable<INcSemantic>(
            mcSemanticSrc, baseDirectory, progress)!;
    }

    /// <summary>
    /// baseDirectory, relFile and exhibitionOnly are passed unchanged to each child semantic, and
    /// the two list elements use the names the XML constructor looks for.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var src = new XElement(nameof(ClSemanticList));
        foreach (var semantic in ClSemanticList)
            src.Add(semantic.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));

        var src2 = new XElement(nameof(McSemanticList));
        foreach (var semantic in McSemanticList)
            src2.Add(semantic.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));

        return new XElement(XName, src, src2);
    }

    public string DisplayName => XName;

    public List<INcSemantic> ClSemanticList => clSemanticList;

    public List<INcSemantic> McSemanticList => mcSemanticList;

    public IEnumerable<IAct> Resolve(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? dependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var (node, deps, np) = (syntaxPieceNode, dependencyList, ncDiagnosticProgress);
        // Only a JSON object under McMotionKey selects the machine-frame list; a missing key,
        // null, or a value of another kind falls back to the tool-path list.
        List<INcSemantic> GetActiveSemanticList()
        {
            return node.Value.JsonObject[McMotionKey] is System.Text.Json.Nodes.JsonObject
                ? McSemanticList : ClSemanticList;
        }
        // Because Resolve is an iterator, this check runs on the first MoveNext rather than when
        // Resolve is called, and it runs only once, so child semantics that change the node do not
        // switch lists midway.
        var activeSemanticList = GetActiveSemanticList();

        // Acts are streamed in list order: all acts of one semantic come before the next semantic
        // starts.
        foreach (var semantic in activeSemanticList)
            foreach (var act in semantic.Resolve(node, deps, np))
                yield return act;
    }
}
