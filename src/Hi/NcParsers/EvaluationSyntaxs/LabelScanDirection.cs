namespace Hi.NcParsers.EvaluationSyntaxs
{
	public enum LabelScanDirection
	{
		ForwardFromAnchor,
		BackwardNearestToAnchor
	}
}
