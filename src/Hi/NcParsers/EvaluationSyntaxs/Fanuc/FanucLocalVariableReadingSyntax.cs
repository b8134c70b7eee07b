using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Keeps the local variables (#1-#33) of the running <see cref="MacroFrame"/>: the frame of the
    /// previous piece carries on, the first piece of a macro body takes the call's argument bindings,
    /// and this block's evaluated assignments of #1-#33 move into the frame. The frame is stored
    /// under <see cref="LocalVariablesKey"/>/<see cref="LocalKey"/>, where LocalVariableLookup reads it.
    /// </summary>
    public class FanucLocalVariableReadingSyntax : ISituNcSyntax
    {
        public const int LocalMin = 1;
        public const int LocalMax = 33;
        /// <summary>Piece key of the local variable state.</summary>
        public static string LocalVariablesKey => XmlNames.LocalVariablesKey;
        /// <summary>Key of the frame of #1-#33 inside the local variable state.</summary>
        public const string LocalKey = "Local";
        /// <summary>Element name of the local variable lookup.</summary>
        public const string LocalXml = "LocalVariableLookup";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new FanucLocalVariableReadingSyntax());
        }

        public static string XName => nameof(FanucLocalVariableReadingSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var prevJson = syntaxPieceNode.Previous?.Value.JsonObject;
            var frame = new JsonObject();
            bool sameFrame = prevJson != null && MacroFrame.Get(prevJson) == MacroFrame.Get(json) && !ProgramEndSyntax.IsResetEdge(syntaxPieceNode);
            if (sameFrame && prevJson[LocalVariablesKey]?[LocalKey] is JsonObject prevFrame)
                foreach (var kv in prevFrame)
                    frame[kv.Key] = kv.Value?.DeepClone();
            if (!sameFrame && json[NcKeywords.CallStk]?[BgCtrl.LocalScopePatch] is JsonObject bindings)
                foreach (var kv in bindings)
                    if (kv.Key.Length > 1 && int.TryParse(kv.Key.AsSpan(1), out int r) && r >= LocalMin && r <= LocalMax && JsonUtil.GetDouble(kv.Value) is double v)
                        frame["#" + r] = v;

            bool moved = false;
            if (SoftNcUtil.GetNestedObject(json)?[XmlNames.LocalVariablesKey] is JsonObject assigned)
            {
                foreach (var kv in assigned.ToList())
                {
                    if (!ValueParser.TryParseHashIndex(kv.Key, LocalMin, LocalMax, out _) || JsonUtil.GetDouble(kv.Value) is not double value)
                        continue;
                    frame[kv.Key] = value;
                    assigned.Remove(kv.Key);
                    moved = true;
                }
            }
            if (frame.Count > 0)
                json[LocalVariablesKey] = new JsonObject { [LocalKey] = frame };
            if (moved)
                SoftNcUtil.PruneEmptyEntries(json);
        }
    }
}
