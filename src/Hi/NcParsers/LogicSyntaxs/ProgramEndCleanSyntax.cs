using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Switches off at a program end the modal states that the end stops and that their syntaxes
    /// would otherwise carry on (spindle rotation and coolant), so that their semantics give the stop
    /// and the program restarts without them. <see cref="Wash"/> removes the end itself from a piece that is reused as a start.
    /// </summary>
    public class ProgramEndCleanSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new ProgramEndCleanSyntax());
        }

        public static string XName => nameof(ProgramEndCleanSyntax);

        /// <summary>Section keys of the states that a program end clears.</summary>
        public static IReadOnlyList<string> ClearedKeys => [AccumulatedState.SpindleSpeedSyntax, StringTable.CachedText219()];

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[ProgramEndSyntax.ProgramEndKey] is not JsonObject) return;
            json.CallJsonObjectByPath([ClearedKeys[0]])[SyntaxNode.SpindleDir] = StringTable.CachedString370();
            json[ClearedKeys[1]] = new JsonObject { [StringTable.VP()] = false, [StringTable.CachedString842()] = StringTable.CachedString759() };
        }

        /// <summary>Removes the program end from a piece, so that the piece after it is no reset edge.</summary>
        public static void Wash(JsonObject json) => json?.Remove(ProgramEndSyntax.ProgramEndKey);
    }
}
