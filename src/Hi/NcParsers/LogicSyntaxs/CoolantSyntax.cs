/*
 * Turns mode codes found in a node's JSON into a mode section on that node, and carries the last
 * known mode forward to nodes that have none. Build parses the code list and strips the recognized
 * codes once they are consumed. When no code is present, it falls back to the section already
 * written on the immediate predecessor, so carry-forward relies on nodes being built front to
 * back. The syntax holds no configuration: its XML form is an empty element, and the XML
 * constructor ignores its input.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;
namespace Hi.NcParsers.LogicSyntaxs
{
    public class CoolantSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Registers a generator that ignores all five arguments and creates a fresh instance. It
        /// uses XFactory.Default when no factory is passed.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                static (_, _, _, _, _)
                    => new CoolantSyntax()
            );
        }
        public static string XName
        {
            get
            {
                return StringTable.ahh();
            }
        }
        public CoolantSyntax()
        { }
        public CoolantSyntax(XElement src)
        { }
        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            return new(XName);
        }
        public string Name
        {
            get
            {
                return XName;
            }
        }
        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var situJo
               = json[StringTable.CachedText293()]?.AsObject();
            var coolantMode = ParseCoolantMode(situJo);
            // situJo is non-null here, because ParseCoolantMode returns a mode only after finding
            // the array inside it.
            if (coolantMode != null)
            {
                foreach (var code
                   in new[] { StringTable.Ga(), StringTable.GB(), StringTable.Gb() })
                {
                    // All three codes are removed, not just the one that won. Entries left empty
                    // are then pruned from the node.
                    SoftNcUtil.RemoveFlagFromArray(situJo!, code);
                }
                SoftNcUtil.PruneEmptyEntries(json);
            }
            // Only the immediate predecessor is consulted. It holds a mode only if its own Build
            // has already run and written one, which is how a mode spreads across many nodes.
            var effectiveMode
               = coolantMode
               ?? FindPreviousCoolantMode(syntaxPieceNode);
            if (effectiveMode == null)
                return;
            // The flag is false only for the mode the third code maps to. For example, a list
            // holding only that code writes false, while the first or second code writes true. The
            // section is replaced on every call that has an effective mode.
            json[StringTable.CachedText219()]
               = new JsonObject
               {
                   [StringTable.VP()]
                      = effectiveMode != StringTable.CachedString759(),
                   [StringTable.CachedString842()]
                      = effectiveMode
               }
               ;
        }
        /// <summary>
        /// The last recognized code in the array wins, compared case-insensitively; for example,
        /// the first code followed by the third gives the third's mode. Null entries and unknown
        /// codes are skipped, and a missing array gives null.
        /// </summary>
        static string? ParseCoolantMode(JsonObject? json)
        {
            if (json?[StringTable.CachedText306()] is not JsonArray
                    arr)
            {
                return null;
            }
            string? result = null;
            foreach (var node in arr)
            {
                var code = node?.GetValue<string>();
                if (code == null)
                    continue;
                if (code.Equals(StringTable.Ga(),
                        StringComparison.OrdinalIgnoreCase))
                    result = StringTable.CachedString757();
                else if (code.Equals(StringTable.GB(),
                        StringComparison.OrdinalIgnoreCase))
                    result = StringTable.CachedString758();
                else if (code.Equals(StringTable.Gb(),
                        StringComparison.OrdinalIgnoreCase))
                    result = StringTable.CachedString759();
            }
            return result;
        }
        static string? FindPreviousCoolantMode(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
        {
            return syntaxPieceNode
               .Previous
              ?.Value.JsonObject[StringTable.CachedText219()]
               ?.AsObject()
              ?[StringTable.CachedString842()]
               ?.GetValue<string>();
        }
    }
}
