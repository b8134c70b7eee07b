/*
 * Turns a feature coordinate read from a claim piece's JSON into a machine-coordinate claim. Build
 * takes the piece's first coordinate-transformation claim and the nearest McXyz claim found by
 * walking the linked list backwards. It maps that earlier position through CdnTransformMat4d to
 * fill axes the JSON leaves out, then maps the filled value through PosTransformMat4d. The result
 * goes into the piece's McXyz claim and the untransformed value into its FeatureXyz claim, each
 * created only when the piece lacks one. The static constructor registers a factory under XName
 * for XML reading.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio.SoftParsers.ClaimBased;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.SoftParsers.Semantics;

public class FeatureXyzSemantic : INcSemantic, IToXElement
{
    private readonly List<string> availableJsonPathList;

    static FeatureXyzSemantic()
    {
        XFactory.Regs.Add(XName, (x, parent, name, declares)
            => new FeatureXyzSemantic());
    }

    public FeatureXyzSemantic()
    {
        // Paths are tried in order: a property keyed by the empty string first, then "Feature";
        // the first non-null value wins.
        availableJsonPathList = new List<string> { string.Empty, "Feature" };
    }

    public static string XName => "FeatureXyz";

    public XElement ToXElement()
    {
        return new XElement(XName);
    }

    public List<string> AvailableJsonPathList => availableJsonPathList;

    public string DisplayName => XName;

    public void Build(LinkedListNode<ClaimPiece> claimPieceNode)
    {
        ClaimPiece piece = claimPieceNode.Value;
        ICoordinateTransformationClaim transformClaim = piece.ClaimList.OfType<ICoordinateTransformationClaim>()
            .FirstOrDefault();
        IMcXyzClaim previousMcXyzClaim = claimPieceNode.EnumerateBack()
            .Select(x => x.Value.ClaimList.OfType<IMcXyzClaim>().FirstOrDefault())
            .FirstOrDefault(x => x != null);
        JsonObject cSrc = piece.JsonObject;
        JsonNode jNode = AvailableJsonPathList.Select(x => cSrc[x])
            .FirstOrDefault(x => x != null);
        // With neither key present, Build returns before touching any claim.
        if (jNode == null)
            return;
        Vec3d cdnXyz = previousMcXyzClaim.McXyz * transformClaim.CdnTransformMat4d;
        // Example: {"DEF": 5} gives X = 5, while Y and Z come from the mapped previous position.
        Vec3d featureValue = new(
            jNode["DEF"]?.GetValue<double>() ?? cdnXyz.X,
            jNode["CALL"]?.GetValue<double>() ?? cdnXyz.Y,
            jNode["PRE"]?.GetValue<double>() ?? cdnXyz.Z
        );
        Vec3d featureXyz = featureValue * transformClaim.PosTransformMat4d;
        IMcXyzClaim mcXyzClaim = piece.ClaimList.OfType<IMcXyzClaim>().FirstOrDefault();
        if (mcXyzClaim == null)
        {
            mcXyzClaim = new McXyzClaim();
            piece.ClaimList.Add(mcXyzClaim);
        }

        mcXyzClaim.McXyz = featureXyz;
        IFeatureXyzClaim featureXyzClaim = piece.ClaimList.OfType<IFeatureXyzClaim>().FirstOrDefault();
        if (featureXyzClaim == null)
        {
            featureXyzClaim = new FeatureXyzClaim();
            piece.ClaimList.Add(featureXyzClaim);
        }

        featureXyzClaim.FeatureXyz = featureValue;
    }
}
