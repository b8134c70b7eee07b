/*
 * Per-axis indexing lookups by axis name. It reports whether an axis indexes, its position count
 * and whether it is cyclic, looks up a position by number, and finds the floor position number for
 * a coordinate.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
	public interface IIndexingPositionConfig : INcDependency, IMakeXmlSource
	{
		public const double PositionMatchTolerance = 1E-06;

		bool IsIndexingAxis(string axisName);

		int GetIndexingPositionCount(string axisName);

		bool IsIndexingCyclic(string axisName);

		bool TryGetIndexingPosition(string axisName, int positionNumber, out double position);

		bool TryFindIndexingAnchor(string axisName, double position, out int floorNumber, out bool exactlyOnPosition);
	}
}
