/*
 * Two bases, with CutterRadius at 0 and ZeroBased at 1.
 */
namespace Hi.NcParsers.Dependencys.Generic
{
	public enum RadiusOffsetBasis
	{
		CutterRadius,
		ZeroBased
	}
}
