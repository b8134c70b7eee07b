/*
 * Recognises a line starting with PLANE and records how it tilts the working plane in a PLANE
 * object inside the piece's nested JSON data. Build takes the keyword, then tries RESET, SPATIAL,
 * PROJECTED and VECTOR in that order. Each of these modes creates the PLANE object, stores the
 * mode, grabs that mode's angle tags, then the shared SEQ, ROT/STAY and positioning words, then X
 * and Z values. The other modes go through ParseUnmodeledMode, which keeps their arguments as raw
 * text, and whatever is left is written back as unparsed text for later parsers.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Xml.Linq;

using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>
    /// Heidenhain PLANE syntax. ParsingType is SituNcSyntax.
    /// </summary>
    public class HeidenhainPlaneSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Key of the PLANE object in the nested data; the mode tags and the X/Z values are grabbed
        /// under this same path.
        /// </summary>
        public const string KeyConst = "PLANE";
        public static string ModeKey => App.Localization.StringTable.CachedString842();
        public const string SeqKey = "SEQ";
        public const string RotKey = "Rot";
        public const string PositioningKey = "Positioning";
        public const string ArgsKey = "Args";

        /// <summary>
        /// Registers a generator under XName that ignores the XML and other arguments and returns a
        /// new instance; with no factory given, XFactory.Default is used.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                (xml, dir, rel, prog, args) => new HeidenhainPlaneSyntax()
            );
        }

        public static string XName { get; } = "HeidenhainPlaneSyntax";

        public HeidenhainPlaneSyntax() { }

        /// <summary>
        /// Reads nothing from src, matching MakeXmlSource, which writes only the bare element.
        /// </summary>
        public HeidenhainPlaneSyntax(XElement src) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new(XName);
        }

        public string Name { get; } = XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var pieceData = syntaxPiece.JsonObject;
            // Parsing starts from the piece's input text, and every grab below removes what it
            // recognises from this local copy.
            var unparsedText = pieceData[XmlInstruction.InputText]?.GetValue<string>();
            if (unparsedText is null) return;
            // Kept so the line can be restored untouched when PLANE is followed by no known mode.
            string originalText = unparsedText;

            // Must begin with PLANE keyword
            if (!SoftNcUtil.GrabFlag(ref unparsedText, KeyConst)) return;

            // PlaneReset?
            if (SoftNcUtil.GrabFlag(ref unparsedText, "RESET"))
            {
                var resetData = MakePlaneObject(pieceData);
                resetData[ModeKey] = App.Localization.StringTable.TiltModeResetText();
                AppendSeqRotPosArgs(ref unparsedText, resetData);
                AppendMoveTo(ref unparsedText, pieceData);
            }
            // Spatial mode?
            else if (SoftNcUtil.GrabFlag(ref unparsedText, "SPATIAL"))
            {
                var spatialData = MakePlaneObject(pieceData);
                spatialData[ModeKey] = App.Localization.StringTable.TiltModeSpatialText();
                // The tag values are written through the same nested object and PLANE path that
                // MakePlaneObject uses, so they land beside Mode.
                NcSyntaxUtil.SetGrabbedTagValues(SoftNcUtil.GetOrCreateNestedObject(pieceData), [KeyConst], ref unparsedText, SpatialTagList, XmlInstruction.Degree, FloatTagValueSyntax.ToFloat, false);
                AppendSeqRotPosArgs(ref unparsedText, spatialData);
                AppendMoveTo(ref unparsedText, pieceData);
            }
            // Projected mode?
            else if (SoftNcUtil.GrabFlag(ref unparsedText, "PROJECTED"))
            {
                var projectedData = MakePlaneObject(pieceData);
                projectedData[ModeKey] = "PROJECTED";
                NcSyntaxUtil.SetGrabbedTagValues(SoftNcUtil.GetOrCreateNestedObject(pieceData), [KeyConst], ref unparsedText, ProjectedTagList, XmlInstruction.Degree, FloatTagValueSyntax.ToFloat, false);
                AppendSeqRotPosArgs(ref unparsedText, projectedData);
                AppendMoveTo(ref unparsedText, pieceData);
            }
            // Vector mode?
            else if (SoftNcUtil.GrabFlag(ref unparsedText, "VECTOR"))
            {
                var vectorData = MakePlaneObject(pieceData);
                vectorData[ModeKey] = "VECTOR";
                NcSyntaxUtil.SetGrabbedTagValues(SoftNcUtil.GetOrCreateNestedObject(pieceData), [KeyConst], ref unparsedText, VectorTagList, XmlInstruction.Degree, FloatTagValueSyntax.ToFloat, false);
                AppendSeqRotPosArgs(ref unparsedText, vectorData);
                AppendMoveTo(ref unparsedText, pieceData);
            }
            // Unmodeled mode (EULER / AXIAL / POINTS / RELATIVE); unknown dialect – leave unparsed text as-is
            else if (!ParseUnmodeledMode(ref unparsedText, pieceData))
                unparsedText = originalText;

            // For an unmodeled mode the remainder is empty here, because ParseUnmodeledMode
            // consumed it.
            SoftNcUtil.SetAndTrimUnparsedText(pieceData, unparsedText);
        }


        /// <summary> Appends SEQ, Rot and Positioning to the given JSON data object. </summary>
        private static void AppendSeqRotPosArgs(ref string unparsedText, JsonObject data)
        {
            // SEQ is taken first, then at most one of ROT or STAY, then at most one positioning
            // word; a word absent from the line leaves its key unset.
            AppendSeq(ref unparsedText, data);
            if (SoftNcUtil.GrabFlag(ref unparsedText, "ROT"))
                data[RotKey] = "Rotate";
            else if (SoftNcUtil.GrabFlag(ref unparsedText, "STAY"))
                data[RotKey] = "Stay";

            // FMAX is tried before the single letter F, so when FMAX is taken no F positioning is
            // recorded.
            if (SoftNcUtil.GrabFlag(ref unparsedText, "TURN"))
                data[PositioningKey] = "TURN";
            else if (SoftNcUtil.GrabFlag(ref unparsedText, "FMAX"))
                data[PositioningKey] = "FMAX";
            else if (SoftNcUtil.GrabFlag(ref unparsedText, "F"))
                data[PositioningKey] = "F";
        }


        /// <summary> 
        /// Parses the modes that are not modeled (Euler/Axial/Points/Relative), 
        /// keeping their trailing arguments as text. 
        /// </summary>
        private static bool ParseUnmodeledMode(ref string unparsedText, JsonObject pieceData)
        {
            // Modes are tried in list order, and the first keyword taken wins.
            foreach (var mode in UnmodeledModeList)
            {
                if (SoftNcUtil.GrabFlag(ref unparsedText, mode))
                {
                    var modeData = MakePlaneObject(pieceData);
                    modeData[ModeKey] = mode;
                    AppendSeqRotPosArgs(ref unparsedText, modeData);
                    // Everything the shared grabs did not take is kept verbatim under Args, and
                    // the text is then emptied so no later parser reads these arguments.
                    var trailingArgsDialect = unparsedText.Trim();
                    if (trailingArgsDialect.Length > 0)
                        modeData[ArgsKey] = trailingArgsDialect;
                    unparsedText = string.Empty;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Grabs the SEQ sign of the PLANE line and records it at the PLANE object. 
        /// </summary>
        private static void AppendSeq(ref string unparsedText, JsonObject data)
        {
            // Searches anywhere in the remaining text, ignoring case, and accepts SEQ or SYM; both
            // are stored under SEQ. Example: "SPB+45 SEQ- TURN" loses "SEQ-" and stores "-", and
            // "SEQ +" with a space also matches. Only the first match is taken.
            var seqMatch = Regex.Match(unparsedText, "\\b(?:SEQ|SYM)\\s*([+-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!seqMatch.Success) return;
            unparsedText = unparsedText.Remove(seqMatch.Index, seqMatch.Length);
            data[SeqKey] = seqMatch.Groups[1].Value;
        }


        /// <summary> 
        /// Records MoveTo coordinates when present.
        /// </summary>
        private static void AppendMoveTo(ref string unparsedText, JsonObject pieceData)
        {
            // Runs after the SEQ, rotation and positioning words are taken, so X and Z are grabbed
            // from what those leave.
            NcSyntaxUtil.SetGrabbedTagValues(SoftNcUtil.GetOrCreateNestedObject(pieceData), [KeyConst], ref unparsedText, ["X", "Z"], XmlInstruction.Degree, FloatTagValueSyntax.ToFloat, true);
        }

        /// <summary>
        /// Returns the JSON object at the PLANE path of the piece's nested data, which the mode
        /// branches fill in.
        /// </summary>
        private static JsonObject MakePlaneObject(JsonObject pieceData)
        {
            return JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(pieceData), [KeyConst]);
        }

        /// <summary>
        /// Tag names grabbed as degree values for the SPATIAL, PROJECTED and VECTOR modes
        /// respectively.
        /// </summary>
        public static readonly string[] SpatialTagList = ["SPA+", "SPB+", "SPC+"];
        public static readonly string[] ProjectedTagList = ["PROPR+", "PROMIN+", "PROT+"];
        public static readonly string[] VectorTagList = ["VX+", "VY+", "VZ+", "V1X+", "V1Y+", "V1Z+"];

        /// <summary>
        /// Mode keywords recognised only by name; their arguments stay as text in Args.
        /// </summary>
        public static readonly string[] UnmodeledModeList = ["EULER", "AXIAL", "POINTS", "RELATIVE"];
    }
}
