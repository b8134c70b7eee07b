/*
 * Forward and BackwardToAnchor are aliases that share the values 0 and 1.
 */
namespace Hi.NcParsers.EvaluationSyntaxs
{
	public enum LabelScanDirection
	{
		ForwardFromAnchor,
		BackwardNearestToAnchor,
		Forward = ForwardFromAnchor,
		BackwardToAnchor = BackwardNearestToAnchor
	}
}
