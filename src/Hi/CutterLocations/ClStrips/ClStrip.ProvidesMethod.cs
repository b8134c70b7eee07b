/*
 * Discards and rebuilds the per-slice drawings. ClearDrawings empties every slot and edge drawing,
 * while InternalDrawingsSubstituteRange builds missing slices within a per-frame budget:
 * candidates are chosen under DrawingsLock, vertex data is built outside it, the new drawings are
 * swapped in under the lock again, and the replaced ones are disposed after it is released.
 */
using Hi.Disp;

using System;
using System.Collections.Generic;

namespace Hi.CutterLocations.ClStrips;
public partial class ClStrip
{
	/// <summary>
	/// 全ての描画データを破棄し、次回の描画で作り直させます。
	/// </summary>
	void ClearDrawings()
	{
		List<Disp.Drawing> toDispose = new();
		lock (DrawingsLock)
		{
			if (TryClearRefreshedPairsForExtension(toDispose))
			{
				// Only when something was discarded are both set to -1, which makes Display see a
				// changed range on the next frame and rebuild the edge drawings.
				_lastRefreshDispBegin = -1;
				_lastRefreshDispEnd = -1;
			}
		}
		foreach (var invalid in toDispose)
			invalid.Dispose();
	}
	void InternalDrawingsSubstituteRange(int begin, int end, bool withPickID)
	{
		// Outside snapshot frames at most SliceBudget slices, and at least 1, are rebuilt per
		// call; a snapshot frame rebuilds every missing slice.
		SliceRebuildState range = new SliceRebuildState
		{
			owner = this,
			rebuildFlag = withPickID,
			candidateLimit = DispEngine.IsSnapshotFrame ? int.MaxValue : Math.Max(SliceBudget, 1),
			candidates = null,
			candidateCount = 0
		};

		int itemCount = StripPoses.Count;
		// Only full slices count; the trailing partial run is drawn as an edge drawing. E.g. 20000
		// positions give 2 slices covering 0..16383.
		int sliceBound = itemCount / slice_distance;

		lock (DrawingsLock)
		{
			while (_primitiveSlices.Count < sliceBound) _primitiveSlices.Add(null);
			while (_fanTriangleSlices.Count < sliceBound) _fanTriangleSlices.Add(null);

			int sliceStart = Math.Clamp(begin, 0, sliceBound);
			int sliceEndExclusive = Math.Clamp(end, sliceStart, sliceBound);
			// Visible slices are checked first so they use the budget before the slices outside
			// the range.
			for (int slice = sliceStart; slice < sliceEndExclusive; slice++)
				InternalDrawingsSubstituteRangeAt(slice, ref range);
			for (int slice = 0; slice < sliceStart; slice++)
				InternalDrawingsSubstituteRangeAt(slice, ref range);
			for (int slice = sliceEndExclusive; slice < sliceBound; slice++)
				InternalDrawingsSubstituteRangeAt(slice, ref range);
		}

		if (range.candidates is null)
			return;

		var begins = new Disp.Drawing?[range.candidates.Count];
		var ends = new Disp.Drawing?[range.candidates.Count];
		for (int i = 0; i < range.candidates.Count; i++)
		{
			InternalDrawingsSubstituteArround(
				range.candidates[i] * slice_distance,
				(range.candidates[i] + 1) * slice_distance,
				range.rebuildFlag, out begins[i], out ends[i]);
		}

		// 古い描画データは lock 内で参照だけ差し替え、破棄は lock 外で行う。
		var optimizedSlices = new List<Disp.Drawing>(); int written = 0;
		lock (DrawingsLock)
		{
			for (int i = 0; i < range.candidates.Count; i++)
			{
				// A null segments drawing means a position vanished while building; the slot stays
				// empty for a later frame.
				if (ends[i] is null)
					continue;

				int slice = range.candidates[i];
				if (_primitiveSlices[slice] is not null)
					optimizedSlices.Add(_primitiveSlices[slice]!);
				_primitiveSlices[slice] = ends[i];
				// Without withPickID no points drawing is made, so the existing point slice is
				// kept.
				if (begins[i] is not null)
				{
					if (_fanTriangleSlices[slice] is not null)
						optimizedSlices.Add(_fanTriangleSlices[slice]!);
					_fanTriangleSlices[slice] = begins[i];
				}
				written++;
			}
		}
		foreach (var drawing in optimizedSlices)
			drawing.Dispose();
		// When slices were left over the budget or not written, a scene change is reported so
		// another frame continues the rebuild.
		if (range.candidateCount > written) Disp.DispEngine.NotifySceneChanged();
	}
}
