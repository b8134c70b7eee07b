/*
 * Computes a view matrix that frames the positions in the current display range, and trims memory
 * held by each position. GetFittingView copies the visible index range under the strip's read
 * lock, bounds the copied points with two boxes, and passes the chosen box to ComposeFittingView,
 * which returns the given view unchanged when no finite box exists.
 */
using Hi.Geom;

using System;
using System.Collections.Generic;
using System.Threading;

namespace Hi.CutterLocations.ClStrips;
partial class ClStrip
{
	/// <summary>
	/// 各位置が保持する付属データの余分なメモリを解放します。
	/// </summary>
	public void ShrinkAttachmentMemory(CancellationToken? cancellationToken = null)
	{
		// The read lock keeps Clear, which takes the write lock, from emptying the list mid-loop;
		// cancellation is checked before each position, so an early return leaves the earlier
		// positions shrunk and the later ones untouched.
		using var @lock = Hi.Parallels.ReaderWriterLockUtil.ReadLock(StripPosesClearLock);
		foreach (var pos in StripPoses.GetIndexBasedEnumerable())
		{
			if (cancellationToken?.IsCancellationRequested ?? false)
				return;
			pos.ShrinkToFitNodeMap();
		}
	}

	/// <summary>
	/// 表示範囲の位置が<br/>
	/// 視点の中心になるための（<b><i>X, Y, Zとも同じ比率で拡大縮小した</i></b>）視点を返します。
	/// </summary>
	/// <param name="sketchView">基準とする【現在の視点】を指定してください。</param>
	/// <returns>表示範囲の位置に合わせた新しい視点</returns>
	public mat4d_t GetFittingView(mat4d_t sketchView)
		=> GetFittingView(sketchView, mat4d_t.Idt);
	/// <summary>
	/// clStripZeroToRoot is multiplied in first, so the fitted view is expressed in the root frame;
	/// the one-argument overload passes the identity.
	/// </summary>
	public mat4d_t GetFittingView(mat4d_t sketchView, mat4d_t clStripZeroToRoot)
	{
		var normalBox = box3d_t.ReversedPoleBox;
		var stepBox = box3d_t.ReversedPoleBox;
		List<ClStripPos>? stripPoses = null;
		int visibleBegin = GetDispBegin();
		int visibleEnd = AbsDispEnd;
		int visibleCount = visibleEnd - visibleBegin;
		using (var sl = Hi.Parallels.ReaderWriterLockUtil.ReadLock(StripPosesClearLock))
		{
			// An empty range or one running past the list bounds nothing, so the result falls back
			// to sketchView.
			if (visibleCount > 0 && visibleBegin + visibleCount <= StripPoses.Count)
			{
				lock (StripPoses.Data)
					stripPoses = StripPoses.Data.GetRange(visibleBegin, visibleCount);
			}
			else
				stripPoses = new List<ClStripPos>();
		}
		foreach (var pos in stripPoses)
		{
			var progCl = pos.ProgramCl;
			// Points of touched steps go to stepBox and the rest to normalBox; when any touched
			// point exists only stepBox is fitted, otherwise the union of both.
			if (pos.MachiningStep?.IsTouched == true)
				progCl.Point.ExpandToBox3d(ref stepBox);
			else
				progCl.Point.ExpandToBox3d(ref normalBox);
		}
		normalBox = normalBox.Expanded(stepBox);
		return ComposeFittingView(stepBox.IsFinite ? stepBox : normalBox, sketchView, clStripZeroToRoot);
	}
	internal static mat4d_t ComposeFittingView(box3d_t box, mat4d_t sketchView, mat4d_t clStripZeroToRoot)
	{
		if (!box.IsFinite) return sketchView;
		// scaleCtrl is built from sketchView's non-translation part and the reciprocal of its
		// MatScale; the product ends with a uniform 1/√2 matrix.
		mat4d_t scaleCtrl = sketchView.NoTransMat.GetScaleMat(1d / sketchView.MatScale);
		return clStripZeroToRoot
			* box.FrontView
			* scaleCtrl
			* (new mat4d_t(1d / Math.Sqrt(2)));
	}
}
