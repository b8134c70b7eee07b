/*
 * Decides which slices need rebuilding and collects them within the limit carried in
 * SliceRebuildState, which is passed by ref so that the count and the list accumulate across the
 * caller's three loops.
 */
using Hi.Disp;

using System.Collections.Generic;

namespace Hi.CutterLocations.ClStrips;
partial class ClStrip
{
	/// <summary>
	/// スライスが作り直しを要するとき、候補として数え、上限内なら候補に加えます。
	/// </summary>
	void InternalDrawingsSubstituteRangeAt(int slice, ref SliceRebuildState range)
	{
		if (!InternalNeedsSubstitution(slice, range.rebuildFlag)) return;

		// Every slice that needs work is counted, even past the limit, so the caller can tell that
		// work remains.
		range.candidateCount++;
		// 作り直し数の上限
		if (range.candidateCount <= range.candidateLimit)
			(range.candidates ??= new List<int>()).Add(slice);
	}
	/// <summary>
	/// スライスの描画データが無い（点表示時は点の描画データも含む）かどうか。
	/// </summary>
	bool InternalNeedsSubstitution(int slice, bool withPickID)
		=> slice >= _primitiveSlices.Count || _primitiveSlices[slice] is null
		|| withPickID && (slice >= _fanTriangleSlices.Count || _fanTriangleSlices[slice] is null);

	struct SliceRebuildState
	{
		public ClStrip owner;
		public bool rebuildFlag;
		public int candidateCount;		// 作り直しを要するスライス数
		public int candidateLimit;		// 最大作り直し数
		public List<int>? candidates;
	}
}
