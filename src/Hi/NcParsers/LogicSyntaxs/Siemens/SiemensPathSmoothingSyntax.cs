/*
 * Turns path-smoothing codes in one parsed NC block into a per-block pathSmoothing state object.
 * Build checks the codeGroup codes array against several flag groups and looks for an endcode
 * object. It removes whatever it consumes from codeGroup and merges the results into a deep copy
 * of the previous block's state, so settings persist from block to block along the linked list.
 * CopyGCodeValues reads the endcode arguments, and IsActivePathSmoothingState helps decide
 * isCarryForward before the state replaces the block's pathSmoothing entry.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    public class SiemensPathSmoothingSyntax : ISituNcSyntax {

        /// <summary>
        /// Adds a generator under XName with TryAdd, so an earlier registration for that name is
        /// kept; XFactory.Default is used when no factory is passed.
        /// </summary>
        public static void Reg(XFactory factory = null) {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _s, _p, _g, _r) => new SiemensPathSmoothingSyntax());
        }
        public static string XName => ncCodeXmlRes.SiemensPathSmoothingSyntax;
        /// <summary>
        /// The syntax holds no settings, so its XML source is a bare element, and the XElement
        /// constructor reads nothing from it.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
            var src = new XElement(XName);
            return src;
        }
        public SiemensPathSmoothingSyntax() {
        }
        public SiemensPathSmoothingSyntax(XElement src) {
        }

        public string Name => XName;

        #region Flag groups
        /// <summary>
        /// Each group is matched as a whole and feeds one key of the state; matching is
        /// case-insensitive.
        /// </summary>
        private static readonly string[] _cycleG64Flags = {
            ncCodeXmlRes.CYCLE_G64, ncCodeXmlRes.PMF_G64,
            ncCodeXmlRes.G6407_G64, ncCodeXmlRes.G645_CYCLE_G64,
        };
        private static readonly string[] _g9Flags = {
            ncCodeXmlRes.G602_G9, ncCodeXmlRes.G640_G603_G6061_T0340,
        };
        private static readonly string[] _g601Flags = {
            ncCodeXmlRes.G601_G60_G6008,
        };
        private static readonly string[] _g641Flags = { ncCodeXmlRes.G641, ncCodeXmlRes.CYCLE_G645 };
        private static readonly string[] _g6405Flags = { ncCodeXmlRes.CYCLE_G6405, ncCodeXmlRes.G6405 };
        private static readonly string[] _g642Flags = { ncCodeXmlRes.CYCLE_G642, ncCodeXmlRes.G642, ncCodeXmlRes.G645 };
        private static readonly string[] _g643Flags = { ncCodeXmlRes.CYCLE_G643, ncCodeXmlRes.G643 };
        /// <summary>
        /// Subset of the first group: when xml_illings holds one of these, the state is carried
        /// forward. CYCLE_G64 itself is not in this list.
        /// </summary>
        private static readonly string[] _activePathSmoothingSourceCodes = {
            ncCodeXmlRes.PMF_G64, ncCodeXmlRes.G6407_G64, ncCodeXmlRes.G645_CYCLE_G64,
        };
        #endregion

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
            var jsonObject = syntaxPieceNode.Value.JsonObject;
            var conditionA = jsonObject[SyntaxPiece.xml_codeGroup]?.AsObject();

            var moveA = conditionA?[SyntaxPiece.xml_endcode] as JsonObject;

            // Check presence
            var cycleG64A = FindFlagInArray(conditionA, _cycleG64Flags);
            var g9A = FindFlagInArray(conditionA, _g9Flags);
            var g601A = FindFlagInArray(conditionA, _g601Flags);
            var g641A = FindFlagInArray(conditionA, _g641Flags);
            var g6405A = FindFlagInArray(conditionA, _g6405Flags);
            var g642A = FindFlagInArray(conditionA, _g642Flags);
            var g643A = FindFlagInArray(conditionA, _g643Flags);

            // The block counts as touching path smoothing when any flag group matched or an
            // endcode object is present.
            bool anyMove = moveA != null
                || cycleG64A != null || g9A != null || g601A != null || g641A != null
                || g6405A != null || g642A != null || g643A != null;
            if (!anyMove) {
                // Only the first block of the list gets a default state with isCarryForward false,
                // and only if it has none yet; later blocks without these codes are left
                // unchanged.
                if (syntaxPieceNode.Previous == null
                    && jsonObject[SyntaxPiece.xml_pathSmoothing] == null) {
                    jsonObject[SyntaxPiece.xml_pathSmoothing] = new JsonObject {
                        [SyntaxPiece.xml_isCarryForward] = false,
                    };
                }
                return;
            }

            // Starts from the immediate predecessor's state. It is deep-cloned so that edits here
            // leave that block alone, and because a JSON node cannot be attached to two parents.
            var prevPathSmoothing = syntaxPieceNode.Previous?.Value.JsonObject[SyntaxPiece.xml_pathSmoothing]
                as JsonObject;
            JsonObject stateA;
            if (prevPathSmoothing == null) {
                stateA = new JsonObject();
                stateA[SyntaxPiece.xml_isCarryForward] = false;
            }
            else {
                stateA = (JsonObject)prevPathSmoothing.DeepClone();
            }

            stateA.Remove(SyntaxPiece.xml_sourceCode);

            if (cycleG64A != null) {
                // The matched flag goes to both xml_illings and source; source is overwritten with
                // endcode below when an endcode object is also present.
                stateA[SyntaxPiece.xml_illings]  = cycleG64A;
                stateA[SyntaxPiece.xml_source] = cycleG64A;
                // Every spelling in the group is removed, so none of them remain in the codes
                // array for whatever reads it afterwards.
                RemoveFlagFromArray(conditionA, _cycleG64Flags);
            }

            if (g9A != null) {
                stateA[SyntaxPiece.xml_trajs] = g9A;
                RemoveFlagFromArray(conditionA, _g9Flags);
            }

            if (g601A != null) {
                stateA[SyntaxPiece.xml_gC] = g601A;
                RemoveFlagFromArray(conditionA, _g601Flags);
            }

            if (g641A != null) {
                stateA[SyntaxPiece.xml_gCA] = g641A;
                RemoveFlagFromArray(conditionA, _g641Flags);
            }

            if (g6405A != null) {
                stateA[SyntaxPiece.xml_gCF] = g6405A;
                RemoveFlagFromArray(conditionA, _g6405Flags);
            }
            if (g642A != null) {
                stateA[SyntaxPiece.xml_gCC] = g642A;
                RemoveFlagFromArray(conditionA, _g642Flags);
            }

            if (g643A != null) {
                stateA[SyntaxPiece.xml_gCJ] = g643A;
                RemoveFlagFromArray(conditionA, _g643Flags);
            }

            if (moveA != null) {
                CopyGCodeValues(stateA, moveA);
                stateA[SyntaxPiece.xml_source] = SyntaxPiece.xml_endcode;
                conditionA.Remove(SyntaxPiece.xml_endcode);
            }

            // Determine IsCarryForward
            stateA[SyntaxPiece.xml_isCarryForward] = stateA[SyntaxPiece.xml_trajsType] != null
                || IsActivePathSmoothingState(stateA);

            // Pruning runs before the state is attached, so the new state is not part of what gets
            // pruned. isCarryForward was just set true when trajsType is present or xml_illings
            // holds an active code.
            SoftNcUtil.PruneEmptyEntries(jsonObject);

            jsonObject[SyntaxPiece.xml_pathSmoothing] = stateA;
        }

        /// <summary>
        /// The first endcode argument decides trajsType: empty means off; a number means on only
        /// above zero and is stored as a double; anything else means on and is kept as its string.
        /// Off clears trajsType and bufdep. For ["0.05","2"] the state gets trajsType 0.05 and
        /// bufdep "2"; for ["0"] both keys are removed.
        /// </summary>
        private static void CopyGCodeValues(JsonObject stateA, JsonObject moveA) {
            var gCodesA = moveA[SyntaxPiece.xml_codes] as JsonArray;
            var firstA = gCodesA?.Count > 0 ? gCodesA[0]?.GetValue<string>() : null;
            bool isActive;
            double? parsed = null;
            if (string.IsNullOrEmpty(firstA)) {
                isActive = false;
            }
            else if (double.TryParse(firstA, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)) {
                parsed = v;
                isActive = v > 0;
            }
            else {
                isActive = true;
            }

            if (!isActive) {
                stateA.Remove(SyntaxPiece.xml_trajsType);
                stateA.Remove(SyntaxPiece.xml_bufdep);
                return;
            }

            if (parsed != null) {
                stateA[SyntaxPiece.xml_trajsType] = parsed.Value;
            }
            else {
                // Preserve original representation for non-numeric symbolic/invalid arguments.
                stateA[SyntaxPiece.xml_trajsType] = (string)firstA!;
            }

            // gCodesA cannot be null here, because an active result needs a non-empty first
            // argument. A missing or empty second argument removes any inherited bufdep.
            var secondA = gCodesA!.Count > 1 ? gCodesA[1]?.GetValue<string>() : null;
            if (!string.IsNullOrEmpty(secondA)) {
                stateA[SyntaxPiece.xml_bufdep] = secondA;
            }
            else {
                stateA.Remove(SyntaxPiece.xml_bufdep);
            }
        }

        private static bool IsActivePathSmoothingState(JsonObject stateA) {
            var sourceCodeA = stateA[SyntaxPiece.xml_illings]?.GetValue<string>();
            if (sourceCodeA == null) {
                return false;
            }

            foreach (var flagA in _activePathSmoothingSourceCodes) {
                if (sourceCodeA.Equals(flagA, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the group's own constant, not the array item's spelling. If codes holds items
        /// matching two members of one group, the match that appears later in codes is returned.
        /// Returns null when codes is absent or nothing matches.
        /// </summary>
        private static string FindFlagInArray(JsonObject conditionA, string[] flags) {
            var gCodesA = conditionA?[SyntaxPiece.xml_codes] as JsonArray;
            if (gCodesA == null) {
                return null;
            }
            string bestA = null;
            foreach (var item in gCodesA) {
                var val = item?.GetValue<string>();
                if (val == null) {
                    continue;
                }
                foreach (var flag in flags) {
                    if (val.Equals(flag, StringComparison.OrdinalIgnoreCase)) {
                        bestA = flag;
                    }
                }
            }
            return bestA;
        }

        private static void RemoveFlagFromArray(JsonObject conditionA, string[] flags) {
            foreach (var flag in flags) {
                SoftNcUtil.RemoveFlagFromArray(conditionA, flag);
            }
        }
    }
}
