/*
 * Parses a PLANE block into a PLANE object. RESET ends parsing at once, while SPATIAL or PROJECTED
 * selects which angle tags are read as floats, and SetupPlane then picks out the positioning
 * options. Once PLANE is found, the leftover text always reaches SetCyclic.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs {
    public class HeidenhainPlaneSyntax : INcSyntax {
        private const string PlaneTag = "PLANE";
        /// <summary>
        /// Tag names read as floats in the SPATIAL form; ProjectedTagList plays the same role for
        /// PROJECTED.
        /// </summary>
        public static readonly string[] SpatialTagList = { "SPA", "SPB", "SPC" };
        public static readonly string[] ProjectedTagList = { "X", "Y", "Z" };

        public string Name { get; } = "Plane";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) {
                return;
            }

            // Pieces without a PLANE flag are left untouched.
            if(!SoftNcUtil.GrabFlag(ref source, PlaneTag)) {
                return;
            }

            JsonObject planeJsonObject = JsonUtil.CallJsonObjectByPath(rootJsonObject, new[] { PlaneTag });

            // RESET is checked before the angle forms, and its branch skips SetupPlane.
            if(SoftNcUtil.GrabFlag(ref source, "RESET")) {
                planeJsonObject["TranType"] = "RESET";
                SoftNcUtil.SetCyclic(rootJsonObject, source);
                return;
            }

            // 空間角度で指定した場合
            if(SoftNcUtil.GrabFlag(ref source, "SPATIAL")) {
                planeJsonObject["TranType"] = "SPATIAL";
                NcSyntaxUtil.SetupParamJsonObject(rootJsonObject, new[] { PlaneTag }, ref source, SpatialTagList, SoftNcCons.OptionalSetupType, FloatTagSetupSyntax.ToFloat);

                // Positioning options are read only for SPATIAL and PROJECTED; any other PLANE
                // form gets just the PLANE object and SetCyclic.
                SetupPlane(ref source, planeJsonObject);
            }
            else if(SoftNcUtil.GrabFlag(ref source, "PROJECTED")) {
                planeJsonObject["TranType"] = "PROJECTED";
                // 指定面への投影角度で指定した場合
                NcSyntaxUtil.SetupParamJsonObject(rootJsonObject, new[] { PlaneTag }, ref source, ProjectedTagList, SoftNcCons.OptionalSetupType, FloatTagSetupSyntax.ToFloat);

                SetupPlane(ref source, planeJsonObject);
            }


            SoftNcUtil.SetCyclic(rootJsonObject, source);
        }

        private static void SetupPlane(ref string source, JsonObject planeJsonObject) {
            // The distance must be followed by whitespace, so "MOVE DIST=50 " matches but "MOVE
            // DIST=50" at the very end of source does not; the number is stored as text.
            const string moveToPattern = @"MOVE\s+DIST\s*=\s*" + @"(" + SoftNcCons.RegexFloat + @")" + @"\s";
            Match moveMatch = Regex.Match(source, moveToPattern, RegexOptions.IgnoreCase);
            if(moveMatch.Success) {
                source = source.Replace(moveMatch.Value, string.Empty);
                planeJsonObject["MoveToDist"] = moveMatch.Groups[1].Value;
            }

            // Only one of STAY or TOOL is recorded, and STAY takes precedence.
            if(SoftNcUtil.GrabFlag(ref source, "STAY")) {
                planeJsonObject["MoveToAxisTag"] = "STAY";
            }
            else if(SoftNcUtil.GrabFlag(ref source, "TOOL")) {
                planeJsonObject["MoveToAxisTag"] = "TOOL";
            }

            // Likewise ABS, then INC, then MCS are tried; the first one found is the only
            // MoveToType written.
            if(SoftNcUtil.GrabFlag(ref source, "ABS")) {
                planeJsonObject["MoveToType"] = "ABS";
            }
            else if(SoftNcUtil.GrabFlag(ref source, "INC")) {
                planeJsonObject["MoveToType"] = "INC";
            }
            else if(SoftNcUtil.GrabFlag(ref source, "MCS")) {
                planeJsonObject["MoveToType"] = "MCS";
            }
        }

    }
}
