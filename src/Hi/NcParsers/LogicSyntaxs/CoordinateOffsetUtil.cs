/*
 * Stores the active coordinate id and its offset in one section of a node's JSON, and reads that
 * id back from the node or from its immediate predecessor. It also resolves an id to an offset
 * through the coordinate configs among the dependencies, and records the offset as a translation
 * transform. The id readers and WriteSection share one section key, and ComposeTranslation
 * registers its transform under that same key.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Read/write helper for ISO coordinate-offset transforms on the JSON
    /// node tree.
    /// </summary>
    public static class CoordinateOffsetUtil
    {
        public const string TransformSource
           = "CoordinateOffset";
        // Keys of the section WriteSection writes.
        public static string IdKey => StringTable.Fx();
        public static string XKey => StringTable.FY();
        public static string YKey => StringTable.Fy();
        public static string ZKey => StringTable.FZ();
        /// <summary>
        /// Replaces the whole section, so any earlier fields in it are dropped; the offset is
        /// stored as three separate numbers.
        /// </summary>
        public static void WriteSection(
            JsonObject json,
            string coordId,
            vec3d_t offset)
        {
            json[StringTable.FX()] = new
                    JsonObject {
                        [StringTable.Fx()]
                           = coordId,
                        [StringTable.FY()]
                           = offset.X,
                        [StringTable.Fy()]
                           = offset.Y,
                        [StringTable.FZ()]
                           = offset.Z
                    }
                ;
        }
        /// <summary>
        /// Returns null when either the section or its id field is missing.
        /// </summary>
        public static string? GetCurrentCoordinateId(
            JsonObject json)
        {
            var section
                = json[StringTable.FX()]?.AsObject();
            if (section == null)
                return null;
            return section[StringTable.Fx()]
              ?.GetValue<string>();
        }
        /// <summary>
        /// Reads only node.Previous, not any node further back. It returns null at the list head or
        /// when the predecessor has no section.
        /// </summary>
        public static string? FindPreviousCoordinateId(
            LazyLinkedListNode<SyntaxPiece> node)
        {
            return node.Previous
              ?.Value.JsonObject[StringTable.FX()]
               ?.AsObject()
              ?[StringTable.Fx()]
               ?.GetValue<string>();
        }
        /// <summary>
        /// Configs are tried in list order, and the first one that knows coordId wins. With a null
        /// list, a null id or no match, offset is default and false is returned.
        /// </summary>
        public static bool TryResolveOffset(
            IEnumerable<INcDependency>? ncDependencyList,
            string? coordId,
            out vec3d_t offset)
        {
            if (ncDependencyList != null && coordId != null)
            {
                foreach (var cfg in ncDependencyList.OfType<
                    IIsoCoordinateConfig>())
                {
                    if (cfg.TryGetCoordinateOffset(
                        coordId,
                        out offset))
                        return true;
                }
            }
            offset = default;
            return false;
        }
        public static void ComposeTranslation(
            JsonObject json,
            vec3d_t offset)
        {
            // Only the translation part is set on the newly constructed matrix; the rest is
            // whatever mat4d_t's constructor gives.
            var affine = new mat4d_t();
            affine.Trans = offset;
            TransformationUtil.AddOrReplaceTransform(
                json,
                StringTable.FX(),
                StringTable.EG(),
                affine);
        }
    }
}
