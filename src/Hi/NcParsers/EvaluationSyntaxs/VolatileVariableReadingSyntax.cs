/*
 * Prepares a syntax piece's Volatile values by carrying forward the previous piece's
 * ProgramOptimResult.Volatile and moving hash-indexed numeric entries in the 100 to 499 range out
 * of ProgramResult.LocalVariables into it. Build copies the previous values, overlays this piece's
 * moved locals, then merges the result into this piece's own Volatile without replacing entries it
 * already has. The XML form carries no settings, so both constructors build the same object.
 */
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>
    /// 运行期易失变量读取语法。
    /// 将 100-499 的数值局部变量从 LocalVariables 移到 Volatile，并继承上一行的 Volatile 值。
    /// </summary>
    public class VolatileVariableReadingSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Bounds passed to ValueParser.TryParseHashIndex to select which LocalVariables keys are
        /// moved.
        /// </summary>
        public const int VolatileMin = 100;
        public const int VolatileMax = 499;

        public static string XName => XmlNames.VolatileVariableReadingSyntax;

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under XName.
            factory.Generators.TryAdd(XName, (xele, filePath, baseDirectory, progress, dependencys) => new VolatileVariableReadingSyntax(xele));
        }

        public VolatileVariableReadingSyntax()
        {

        }

        public VolatileVariableReadingSyntax(XElement src)
        {
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public string Name
        {
            get
            {
                return XName;
            }
        }

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var repairState = new JsonObject();

            // 1) 先复制上一行的 Volatile 作为默认值；随后本行的局部声明会覆盖它。
            if (syntaxPieceNode.Previous?.Value.JsonObject[XmlNames.ProgramOptimResultKey] is JsonObject prevProgramResult
             && prevProgramResult[XmlNames.VolatileKey] is JsonObject prevVolatile)
            {
                // Values are deep-cloned because a JsonNode can belong to only one parent;
                // attaching the previous piece's nodes directly would throw.
                foreach (var kv in prevVolatile)
                {
                    repairState[kv.Key] = kv.Value?.DeepClone();
                }
            }

            // LocalVariables is read from ProgramResult directly; AsObject throws if ProgramResult
            // exists but is not an object.
            var local = json[XmlNames.ProgramResultKey]?.AsObject();
            var locVar = local?[XmlNames.LocalVariablesKey] as JsonObject;
            bool hasMovedVolatile = false;

            if (locVar != null)
            {
                var movingKeys = new List<string>();
                // Keys are collected and removed after the loop because locVar cannot be changed
                // while it is enumerated.
                foreach (var kv in locVar)
                {
                    // 2) 100-499 的数值变量从 LocalVariables 移入 Volatile。
                    if (ValueParser.TryParseHashIndex(kv.Key, VolatileMin, VolatileMax, out _)
                     && ValueParser.TryParseNumber(kv.Value, out var val))
                    {
                        // A moved local overwrites a carried-forward value with the same key;
                        // entries failing either parse stay in LocalVariables.
                        repairState[kv.Key] = val;
                        movingKeys.Add(kv.Key);
                    }
                }

                foreach (var key in movingKeys)
                {
                    locVar.Remove(key);
                }

                hasMovedVolatile = movingKeys.Count > 0;
            }

            // 3) 写回 Volatile；本行已有的同名项保留。
            if (repairState.Count > 0)
            {
                var optimResult = json[XmlNames.ProgramOptimResultKey] as JsonObject;
                if (optimResult == null)
                {
                    optimResult = new JsonObject();
                    json[XmlNames.ProgramOptimResultKey] = optimResult;
                }

                var volatileDict = optimResult[XmlNames.VolatileKey] as JsonObject;
                // When this piece already has Volatile, its existing keys win over both carried
                // and moved values; only missing keys are added, cloned because repairState still
                // owns those nodes.
                if (volatileDict != null)
                {
                    foreach (var kv in repairState)
                    {
                        if (!volatileDict.ContainsKey(kv.Key))
                        {
                            volatileDict[kv.Key] = kv.Value?.DeepClone();
                        }
                    }
                }
                else
                {
                    // Otherwise repairState itself becomes Volatile; it was built fresh here, so
                    // no clone is needed.
                    optimResult[XmlNames.VolatileKey] = repairState;
                }
            }

            if (hasMovedVolatile)
            {
                // Pruning runs only when at least one key was removed from LocalVariables.
                SoftNcUtil.PruneEmptyEntries(json);
            }
        }
    }
}
