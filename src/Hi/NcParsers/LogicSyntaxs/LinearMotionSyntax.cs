/*
 * Works out the linear motion code for a statement and records how its coordinates are
 * interpreted. The code comes from this piece's own source flags or is inherited from the code the
 * previous piece recorded, so it carries from piece to piece while pieces are built in order.
 * Build writes that code into the piece, together with an interpretation object whose transform
 * name depends on whether the piece has a dynamic entry. Accepted flags are stripped from the
 * source section after they are read, and empty entries are pruned afterwards.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Linear motion command syntax.
    /// Resolves the motion source code from the current or previous piece
    /// and writes back the transformation interpretation.
    /// </summary>
    public class LinearMotionSyntax : ISituNcSyntax, IMakeXmlSource
    {
        public static void Reg(XFactory? factory = null)
        {
            factory = factory is null ? XFactory.Default : factory;

            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, otherParams) =>
            {
                return new LinearMotionSyntax(src);
            });
        }

        /// <summary>
        /// Only these two codes are recognised, always compared case-insensitively. A match on the
        /// first one marks coordinate transformation as effective.
        /// </summary>
        private static readonly string[] AcceptedInterpretations = new[]
        {
            StringTable.GetString516(),
            StringTable.GetString517(),
        };


        public static string XName => StringTable.StringAt3572();

        public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public LinearMotionSyntax() { }
        public LinearMotionSyntax(XElement? src) { }

        public string Name => XName;

        public void Build(
                LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
                List<INcDependency> ncDependencyList,
                NcDiagnosticProgress ncDiagnosticProgress)
        {
            var d = syntaxPieceNode.Value.JsonObject;

            // Marker entry present: write back the native flag and collapse the sources
            if (d[StringTable.GetString453()] != null)
            {
                // The flag is read before CollapseSourcesToInterpretation removes it, so this
                // order must be kept.
                var fromCancel = GetNativeFlag(d);
                if (fromCancel != null)
                {
                    d[StringTable.GetString520()] = new JsonObject
                    {
                        [StringTable.GetString447()] = fromCancel
                    };
                }
                // The marker branch records at most the code and never writes an interpretation
                // object.
                CollapseSourcesToInterpretation(d);
                return;
            }

            // Pieces that already hold a motion event form are left untouched.
            if (SoftNcUtil.GetOccupiedMotionEventForm(d) != null || d[StringTable.MotionKey()] != null)
                return;

            // Reading comes before collapsing for the same reason as in the marker branch.
            var rawFlag = GetNativeFlag(d);

            if (rawFlag != null)
            {
                CollapseSourcesToInterpretation(d);
            }

            // Determine the motion source code
            if (d[StringTable.GetString442()] is not JsonObject eventObj && rawFlag == null)
                return;

            // A flag on this piece wins over the inherited code, so a piece that names the other
            // accepted code switches the mode from there on.
            var sourceCode = rawFlag ?? GetPreviousFirstSyntaxSpaceSubject(syntaxPieceNode);
            if (sourceCode == null)
                return;

            // The first accepted code sets the flag; the second, or an inherited second, leaves it
            // false.
            bool isCoordinateTransformationEffective = sourceCode.Equals(StringTable.GetString516(), StringComparison.OrdinalIgnoreCase);

            var tfmName = TransformationUtil.HasDynamicEntry(d) ? StringTable.GetString460() : StringTable.GetString459();
            WriteBackTransformationParameters(d, sourceCode, tfmName, isCoordinateTransformationEffective);
        }

        private static void WriteBackTransformationParameters(
            JsonObject d, string sourceCode, string transformation, bool value)
        {
            // The code is stored even when it was inherited, which lets the next piece inherit it
            // again.
            d[StringTable.GetString520()] = new JsonObject
            {
                [StringTable.GetString447()] = sourceCode,
            };

            var interpretation = new JsonObject
            {
                [StringTable.CachedText295()] = transformation,
            };

            // The effective key is added only when true, so a false value is shown by the key
            // being absent.
            if (value)
            {
                interpretation[StringTable.GetString454()] = true;
            }

            d[StringTable.CachedText294()] = interpretation;
        }

        /// <summary>
        /// Removes the accepted flags from the source section
        /// and prunes the empty entries.
        /// </summary>
        private static void CollapseSourcesToInterpretation(JsonObject d)
        {
            var eventObj = d[StringTable.CachedText293()]?.AsObject();
            if (eventObj == null)
                return;

            foreach (var flag in AcceptedInterpretations)
            {
                // Every accepted code is removed, not just the one that was matched.
                SoftNcUtil.RemoveFlagFromArray(eventObj, flag);
            }

            // Pruning runs on the whole piece, so a source section emptied by the removal can
            // disappear with it.
            SoftNcUtil.PruneEmptyEntries(d);
        }

        /// <summary>
        /// Reads the accepted flag directly from this piece's source section.
        /// </summary>
        private static string? GetNativeFlag(JsonObject d)
        {
            var source = d[StringTable.CachedText293()]?.AsObject();
            var nameArr = source?[StringTable.CachedText306()] as JsonArray;
            if (nameArr == null)
                return null;

            // Tags are checked in array order and the first accepted one wins, keeping its
            // original casing; null items are skipped.
            foreach (var item in nameArr)
            {
                var tag = item?.GetValue<string>();
                if (tag == null)
                    continue;
                foreach (var acceptable in AcceptedInterpretations)
                {
                    if (tag.Equals(acceptable, StringComparison.OrdinalIgnoreCase))
                        return tag;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the motion source code written to the previous piece,
        /// if it is one of the accepted codes.
        /// </summary>
        private static string? GetPreviousFirstSyntaxSpaceSubject(LazyLinkedListNode<SyntaxPiece> node)
        {
            // Both a missing previous piece and a missing code entry lead to null, and Build then
            // writes nothing.
            var prevMesfs = node.Previous?.Value.JsonObject[StringTable.GetString520()]?.AsObject();

            var prevG = prevMesfs?[StringTable.GetString447()]?.GetValue<string>();
            if (prevG == null)
                return null;

            // The inherited value is checked again, so a code outside the accepted set stored by
            // another syntax is not carried forward.
            foreach (var acceptable in AcceptedInterpretations)
            {
                if (prevG.Equals(acceptable, StringComparison.OrdinalIgnoreCase))
                    return prevG;
            }

            return null;
        }
    }
}
