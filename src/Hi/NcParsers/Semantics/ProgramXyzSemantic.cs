/*
 * Computes a piece's program XYZ and machine XYZ from its JSON and earlier pieces, then writes
 * both into the piece's claims. Build reads the JSON node at the first configured path that
 * resolves, and fills each missing axis from the nearest earlier machine XYZ claim found by
 * EnumerateBack, mapped through the piece's coordinate transformation matrix. The program XYZ is
 * then mapped through the post transformation matrix to give the machine XYZ. Path lists
 * round-trip through XML as slash-joined Path elements, and the reader is registered with
 * XFactory.
 */
namespace Hi.NcParsers.Semantics
{
    using Hi.Common.Collections;
    using Hi.Common.XmlUtils;
    using Hi.Geom;
    using Hi.NcParsers.Claims;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json.Nodes;
    using System.Xml.Linq;
    using static ui.aac;

    public class ProgramXyzSemantic : INcSemantic, IToXElement
    {
        private const string XmlElementNameOfStepWiseJsonPath = "Path";
        private const string StepWiseJsonPathSeparator = "/";

        #region XML

        /// <summary>
        /// Registers the XML reader under XName once, when the type is first used, so XFactory can
        /// rebuild instances from elements with this name.
        /// </summary>
        static ProgramXyzSemantic()
        {
            XFactory.Regs.Add(
                XName,
                (e, _, _, _) => new ProgramXyzSemantic(e));
        }
        public static string XName => nameof(ProgramXyzSemantic);
        /// <summary>
        /// Writes one Path child per path; the default single empty path becomes an empty Path
        /// element, which reads back as an empty step list.
        /// </summary>
        public XElement ToXElement()
        {
            var elmt = new XElement(XName);
            foreach (var jsonPath in this.AvailableJsonPathList)
            {
                elmt.Add(
                    new XElement(XmlElementNameOfStepWiseJsonPath, string.Join(StepWiseJsonPathSeparator, jsonPath)));
            }
            return elmt;
        }

        #endregion XML


        private readonly List<List<string>> _availableJsonPathList;
        public List<List<string>> AvailableJsonPathList => this._availableJsonPathList;


        /// <summary>
        /// The default priority is a single empty path; both constructors copy each inner list so
        /// instances never share or alter this static list.
        /// </summary>
        private static readonly List<List<string>> _defaultJsonPathPriority =
        [
            [],
        ];


        public ProgramXyzSemantic()
        {
            this._availableJsonPathList =
                _defaultJsonPathPriority.
                Select(d => new List<string>(d)).
                ToList();
        }
        /// <summary>
        /// An element with no children gets the default; otherwise each Path child becomes a step
        /// list with empty segments dropped, so "a//b" and "/a/b" both give [a, b]. Children with
        /// other names are skipped, which can leave the list empty so every axis falls back.
        /// </summary>
        public ProgramXyzSemantic(XElement src)
        {
            this._availableJsonPathList =
                src.HasElements ?
                src.
                Elements(XmlElementNameOfStepWiseJsonPath).
                Select(e => e.
                    Value.
                    Split(StepWiseJsonPathSeparator, System.StringSplitOptions.RemoveEmptyEntries).
                    ToList()).
                ToList() :
                _defaultJsonPathPriority.
                Select(d => new List<string>(d)).
                ToList();
        }


        public string DisplayName => XName;


        public void Build(LazyLinkedListNode<SemanticPiece> semanticPieceNode)
        {
            var pieceNode = semanticPieceNode.Value;
            var formerMcXyzNode =
                semanticPieceNode.
                EnumerateBack().
                Select(d => d.Value.ClaimList.OfType<IMcXyzClaim>().FirstOrDefault()).
                FirstOrDefault(d => d != null);
            var chdnTransformClaim = pieceNode.ClaimList.OfType<ICoordinateTransformationClaim>().FirstOrDefault();


            var jsonRoot = pieceNode.JsonObject;
            // Paths are tried in order and the first non-null node wins; if none resolves,
            // jsonNode is null and all three axes use the fallback.
            var jsonNode = this.AvailableJsonPathList.Select(jsonPath => jsonRoot.GetJsonNodeByPath(jsonPath)).FirstOrDefault(d => d != null);
            // Without an earlier machine XYZ, the fallback is NaN, so any axis absent from the
            // JSON becomes NaN.
            var mcXyzAct = formerMcXyzNode?.McXyz ?? Vec3d.NaN;
            var chdnTransformMat = chdnTransformClaim?.CdnTransformMat4d ?? Mat4d.Idt;
            // Example: last machine XYZ (10, 0, 5) with no transformation claim stays (10, 0, 5);
            // JSON giving only X = 20 then yields program XYZ (20, 0, 5).
            var chdnMcXyzAct = mcXyzAct * chdnTransformMat;
            var programXyz =
                new Vec3d(
                    jsonNode?[X]?.GetValue<double>() ?? chdnMcXyzAct.X,
                    jsonNode?[Y]?.GetValue<double>() ?? chdnMcXyzAct.Y,
                    jsonNode?[Z]?.GetValue<double>() ?? chdnMcXyzAct.Z);
            var post = programXyz;
            var postTransformMat = chdnTransformClaim?.PosTransformMat4d ?? Mat4d.Idt;
            // With no transformation claim this matrix is identity, so machine XYZ equals program
            // XYZ.
            var postMcXyzNode = post * postTransformMat;


            // Existing claims are updated in place rather than duplicated, keeping the
            // first-of-type lookup used here and in McXyzStepActuation pointing at the value just
            // written.
            var mcXyzClaim = pieceNode.ClaimList.OfType<IMcXyzClaim>().FirstOrDefault();
            if (mcXyzClaim == null)
            {
                mcXyzClaim = new McXyzClaim();
                pieceNode.ClaimList.Add(mcXyzClaim);
            }
            mcXyzClaim.McXyz = postMcXyzNode;

            var programXyzClaim = pieceNode.ClaimList.OfType<IProgramXyzClaim>().FirstOrDefault();
            if (programXyzClaim == null)
            {
                programXyzClaim = new ProgramXyzClaim();
                pieceNode.ClaimList.Add(programXyzClaim);
            }
            programXyzClaim.ProgramXyz = programXyz;
        }
    }
}
