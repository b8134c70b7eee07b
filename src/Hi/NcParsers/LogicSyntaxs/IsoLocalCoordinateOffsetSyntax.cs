/*
 * Resolves the local coordinate offset for one parsed statement and writes it into that
 * statement's JSON data in two forms: a three-component offset entry and a translation transform.
 * Build picks the source in a fixed order: program start, then a vector from the comment's JS
 * object, then a reset entry, then the previous piece's offset entry. Every write goes through
 * ResetOffset or the two Write helpers, so both forms always hold the same vector. Carrying
 * depends on the previous piece's offset entry, so a non-zero offset reaches later pieces only if
 * pieces are built in list order.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.Geom;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// ISO local coordinate offset command.
    /// 
    /// The offset vector is resolved in the following order:
    ///   1. no previous piece              → vec3d_t.Zero (program-start reset)
    ///   2. comment JS source exists       → JS evaluation result
    ///   3. reset entry exists             → vec3d_t.Zero
    ///   4. otherwise                      → offset carried by the previous piece
    /// </summary>
    public class IsoLocalCoordinateOffsetSyntax : ISituNcSyntax, IMakeXmlSource
    {
        /// <summary>
        /// Falls back to XFactory.Default when no factory is given. TryAdd keeps any generator
        /// already registered under XName, so a second call changes nothing.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory = factory is null ? XFactory.Default : factory;

            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, otherParams) =>
            {
                return new IsoLocalCoordinateOffsetSyntax(src);
            });
        }

        public const string TransformSource = "IsoLocalCoordinateOffset";

        public static string XName => StringTable.StringAt3571();

        public IsoLocalCoordinateOffsetSyntax() { }
        /// <summary>
        /// The source element is ignored because the syntax holds no configurable state.
        /// </summary>
        public IsoLocalCoordinateOffsetSyntax(XElement? src) { }

        /// <summary>
        /// Writes back an empty element, matching the stateless constructors.
        /// </summary>
        public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public string Name => XName;

        /// <summary>
        /// Each branch returns as soon as it has written, so only the first matching source in the
        /// resolution order takes effect.
        /// </summary>
        public void Build(
                LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
                List<INcDependency> ncDependencyList,
                NcDiagnosticProgress ncDiagnosticProgress)
        {
            var d = syntaxPieceNode.Value.JsonObject;

            // The comment object can be absent, and DetermineByCommentJS then returns null.
            var commentObj = d[StringTable.CachedText293()]?.AsObject();

            // ═══════════════════════════════════════════════════════════
            // Program-start reset: zero vector with no previous node
            // ═══════════════════════════════════════════════════════════
            if (syntaxPieceNode.Previous == null)
            {
                // When a first piece already carries an offset entry, it is left as is rather than
                // overwritten with zero.
                if (d[StringTable.CachedString2207()] == null)
                {
                    // No previous node and no offset entry → initial origin
                    WriteObjectFrameTransform(d, vec3d_t.Zero);
                    WriteLocalOrWorldFromGlobal(d, vec3d_t.Zero);
                }
                return;
            }

            // ═══════════════════════════════════════════════════════════
            // CommentJsSyntax: evaluate JS and store result
            // ═══════════════════════════════════════════════════════════
            vec3d_t? posOffset = DetermineByCommentJS(commentObj, syntaxPieceNode.Value, ncDiagnosticProgress);
            // A JS object counts even if every axis failed to parse, because each missing axis
            // becomes NaN rather than making the result null.
            if (posOffset != null)
            {
                // A vector with any NaN component never equals Zero, so (5, NaN, NaN) from a JS
                // object with only the first axis goes to the next branch.
                if (posOffset.GetValueOrDefault() == vec3d_t.Zero)
                {
                    WriteObjectFrameTransform(d, vec3d_t.Zero);
                    WriteLocalOrWorldFromGlobal(d, vec3d_t.Zero);
                    return;
                }
                // NaN axes go through GetEachNanToZero before writing, so unparsed components are
                // never stored as NaN.
                var effective = posOffset.GetValueOrDefault().GetEachNanToZero();
                WriteObjectFrameTransform(d, effective);
                WriteLocalOrWorldFromGlobal(d, effective);
                return;
            }

            // ═══════════════════════════════════════════════════════════
            // Reset entry present: write zero offset
            // ═══════════════════════════════════════════════════════════
            if (d[StringTable.CachedText204()] != null)
            {
                // The reset entry takes priority over carrying, so a piece with it drops any
                // offset inherited from its predecessor.
                ResetOffset(d);
                return;
            }

            // ═══════════════════════════════════════════════════════════
            // Carry the non-zero offset of the previous piece
            // ═══════════════════════════════════════════════════════════
            posOffset = DetermineByCad(syntaxPieceNode);
            if (posOffset != null)
            {
                var offset = posOffset.GetValueOrDefault();
                // A zero or missing carried offset writes nothing, so the piece ends up with no
                // offset entry at all.
                if (offset != vec3d_t.Zero)
                {
                    WriteObjectFrameTransform(d, offset);
                    WriteLocalOrWorldFromGlobal(d, offset);
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // Resolution: from CommentJsSource
        // ═══════════════════════════════════════════════════════════

        private static vec3d_t? DetermineByCommentJS(
            JsonObject? commentObj,
                ISentenceCarrier currentCarrier,
                NcDiagnosticProgress diagProgress)
        {
            // Returns null when the comment or its JS object is missing, or when the JS entry is
            // not an object, which lets Build fall through to the reset and carry checks.
            if (commentObj?[StringTable.GetString359()] is not JsonObject js)
                return null;

            // Each axis that cannot be read becomes NaN, marking it as unset rather than zero.
            double x = SoftNcUtil.GetParsedDouble(js, StringTable.CachedText152(), currentCarrier, diagProgress) ?? double.NaN;
            double y = SoftNcUtil.GetParsedDouble(js, StringTable.CachedText153(), currentCarrier, diagProgress) ?? double.NaN;
            double z = SoftNcUtil.GetParsedDouble(js, StringTable.CachedText154(), currentCarrier, diagProgress) ?? double.NaN;
            // Removing the JS entry after reading it means a later build of this same piece no
            // longer finds it.
            commentObj.Remove(StringTable.GetString359());

            return new vec3d_t(x, y, z);
        }

        // ═══════════════════════════════════════════════════════════
        // Resolution: from the previous piece's offset
        // ═══════════════════════════════════════════════════════════

        private static vec3d_t? DetermineByCad(
                LazyLinkedListNode<SyntaxPiece> node)
        {
            // Reads the offset entry that the previous piece's build wrote through
            // WriteObjectFrameTransform.
            var parm = node.Previous?.Value.JsonObject[StringTable.CachedString2207()]?.AsObject();
            if (parm is null) return null;

            // Unlike the JS path, a missing axis here counts as 0.0, so a partial entry still
            // yields a full vector.
            double x = SoftNcUtil.GetMachineStateDouble(parm, StringTable.GetString568()) ?? 0.0;
            double y = SoftNcUtil.GetMachineStateDouble(parm, StringTable.GetString569()) ?? 0.0;
            double z = SoftNcUtil.GetMachineStateDouble(parm, StringTable.GetString570()) ?? 0.0;
            return new vec3d_t(x, y, z);
        }

        // ═══════════════════════════════════════════════════════════
        // Output helpers
        // ═══════════════════════════════════════════════════════════


        internal static void ResetOffset(JsonObject d)
        {
            // Writes both forms with a zero vector, the same result as the program-start and
            // zero-JS branches.
            WriteObjectFrameTransform(d, vec3d_t.Zero);
            WriteLocalOrWorldFromGlobal(d, vec3d_t.Zero);
        }
        private static void WriteObjectFrameTransform(JsonObject d, vec3d_t offset)
        {
            // Replaces the whole offset entry with a new object, so no component from an earlier
            // value survives.
            d[StringTable.CachedString2207()] = new JsonObject
            {
                [StringTable.GetString568()] = offset.X,
                [StringTable.GetString569()] = offset.Y,
                [StringTable.GetString570()] = offset.Z,
            };
        }

        private static void WriteLocalOrWorldFromGlobal(JsonObject d, vec3d_t offset)
        {
            // Only the translation part of the fresh matrix is set; AddOrReplaceTransform stores
            // it under the offset key and the StringTable.GetString428() name, replacing an
            // earlier transform with that key.
            var tfm = new mat4d_t();
            tfm.Trans = offset;
            TransformationUtil.AddOrReplaceTransform(d, StringTable.CachedString2207(), StringTable.GetString428(), tfm);
        }
    }
}
