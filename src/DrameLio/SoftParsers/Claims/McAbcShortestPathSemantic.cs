/*
 * Rewrites each Normal component of the current piece's XYZABC values through MathUtil.Cycle,
 * within a 2π window centred on the earlier value from the first IMcXyzabcClaim found through
 * EnumerateBack. The type registers itself with XFactory and serializes as an empty element.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Common.Collections;
using Hi.Geom;
using DrameLio.SoftParsers.ClaimBased;

namespace DrameLio.SoftParsers.Claims;

public class McAbcShortestPathSemantic : INcSemantic
{
	static McAbcShortestPathSemantic()
	{
		// The factory ignores its arguments because the type has no state.
		XFactory.Regs.Add(XName, (b, _, _, _) => new McAbcShortestPathSemantic());
	}

	public static string XName => "al32";
	public XElement ToXElement()
	{
		return new XElement(XName);
	}

	public string DisplayName => "自路径起点到终点的方向旋转最短偏转角从起点到终点的自然对数";

	public void Build(LinkedListNode<ClaimPiece> claimPieceNode)
    {
        var pre = claimPieceNode.Previous.EnumerateBack().SelectMany(b => b.Value.ClaimList.OfType<IMcXyzabcClaim>()).FirstOrDefault();
        // A piece without such a claim (a comment or non-motion line) is left as it is.
        var cur = claimPieceNode.Value.ClaimList.OfType<IMcXyzabcClaim>().FirstOrDefault();
        if (cur == null) return;
        var mc0 = cur.GetMcXyzabc();
        var mc1 = pre?.GetMcXyzabc();
        // With no earlier claim there is no window, so the values stay as parsed; e.g. an earlier
        // component of 3.0 gives the range 3.0 − π to 3.0 + π.
        if (mc1 != null) mc0.Normal.Set(x => MathUtil.Cycle(mc0.Normal.At(x), mc1.Normal.At(x) - Math.PI, mc1.Normal.At(x) + Math.PI));
    }
}
