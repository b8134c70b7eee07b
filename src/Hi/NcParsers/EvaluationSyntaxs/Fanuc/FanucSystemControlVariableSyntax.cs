using App.Localization;
using App.Motion;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Syntaxs;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Consumer for Fanuc system-control variables <c>#3000</c> - <c>#3999</c>.
    /// Moves their assignments out of the sentence into a <c>FanucSystemVariables</c> JSON
    /// sub-object, carrying over the previous sentence's assignments.
    /// </summary>
    public class FanucSystemControlVariableSyntax : ISituNcSyntax
    {
        /// <summary>Diagnostic message-id under <c>SoftNC.Message.NCSyntax.*</c>.</summary>
        public const string UnsupportedDiagId = "FanucSystemControl--Unsupported";
        /// <summary>First reserved Fanuc system-control variable number.</summary>
        public const int SystemControlMin = 3000;
        /// <summary>Last reserved Fanuc system-control variable number.</summary>
        public const int SystemControlMax = 3999;

        /// <summary>Registers the XML factory generator for this element.</summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, baseDirectory, relFile, progress, args) => new FanucSystemControlVariableSyntax(e));
        }

        /// <summary>XML element name.</summary>
        public static string XName => nameof(FanucSystemControlVariableSyntax);

        /// <summary>Parameterless constructor required by the factory.</summary>
        public FanucSystemControlVariableSyntax() { }
        /// <summary>Deserializes from XML. Prefer <see cref="FanucSystemControlVariableSyntax.Reg"/>.</summary>
        public FanucSystemControlVariableSyntax(XElement src) { }

        /// <summary>Serializes to XML for the build path.</summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var sentenceJson = syntaxPieceNode.Value.JsonObject;
            var bag = new JsonObject();

            // Inherit the previous sentence's assignments.
            var prevBag = syntaxPieceNode.Previous?.Value.JsonObject[HiJP.FanucSystemVariables]?[HiJP.Assignments] as JsonObject;
            if (prevBag is not null)
            {
                foreach (var kv in prevBag)
                    bag[kv.Key] = kv.Value?.DeepClone();
            }

            var anyChange = false;

            if (sentenceJson[StringTable.CachedText293()]?.AsObject() is JsonObject assignmentsObj &&
                assignmentsObj[HiJP.VariableAssignments] is JsonObject assignments2)
            {
                // Build a key snapshot so we can mutate the original after the migration loop.
                var keys2 = new List<string>();
                foreach (var kv in assignments2)
                {
                    if (ValueParser.TryParseHashIndex(kv.Key, SystemControlMin, SystemControlMax, out _)
                        && ValueParser.TryParseNumber(kv.Value, out double value))
                    {
                        bag[kv.Key] = value;
                        keys2.Add(kv.Key);
                        ncDiagnosticProgress?.UnsupportedMessage(syntaxPieceNode.Value, UnsupportedDiagId,
                            $"{kv.Key} = {value} — system-control variable write preserved for tracking; not emitted.");
                    }
                }
                foreach (var k in keys2) assignments2.Remove(k);
                anyChange = keys2.Count > 0;
            }

            if (bag.Count > 0)
            {
                // Merge into an existing assignment bag without overwriting its entries.
                if (sentenceJson[HiJP.FanucSystemVariables] is not JsonObject svRoot)
                {
                    svRoot = new JsonObject();
                    sentenceJson[HiJP.FanucSystemVariables] = svRoot;
                }
                if (svRoot[HiJP.Assignments] is JsonObject existing)
                {
                    foreach (var kv in bag)
                        if (!existing.ContainsKey(kv.Key))
                            existing[kv.Key] = kv.Value?.DeepClone();
                }
                else
                {
                    svRoot[HiJP.Assignments] = bag;
                }
            }

            if (anyChange) SoftNcUtil.PruneEmptyEntries(sentenceJson);
        }
    }
}
