/*
 * Slice arithmetic and vertex packing for drawing the strip. Positions are grouped in fixed slices
 * of slice_distance (8192) indices; the floor and ceil helpers snap a display range to slice
 * boundaries, and InternalDrawingsSubstituteArround packs any index range into a points drawing
 * and a segments drawing. It reads positions through GetStripPos with isLocked: true, so callers
 * must already hold the read lock.
 */
using Hi.Disp;
using Hi.Geom;

using System;

namespace Hi.CutterLocations.ClStrips;
public partial class ClStrip
{
	/// <summary>
	/// 位置列を描画データにまとめるときのスライスの大きさです
	/// </summary>
	public const int slice_distance = 2048 * 4;

	/// <summary>
	/// 指定値以下で最大のスライス境界を返します（負なら 0）。
	/// </summary>
	internal int InternalFloorSliceBegin(int length)
	{
		// Example: 20000 gives 16384, 16384 stays 16384, and a negative value ends at 0.
		int beginIndex;
		if (length % slice_distance is 0)
			beginIndex = length;
		else
			beginIndex = length / slice_distance * slice_distance;
		if (beginIndex < 0) beginIndex = 0;
		return beginIndex;
	}
	internal int InternalCeilSliceEnd(int end)
	{
		// 端数が有る場合
		int endIndex;
		// Example with 20000 positions: 100 gives 8192, 8192 stays 8192, and 19000 rounds to 24576
		// and is then capped at 20000.
		if (end % slice_distance is 0)
			endIndex = end;
		else
			endIndex = (end / slice_distance + 1) * slice_distance;
		// 位置数を上限とする
		int count = StripPoses.Count;
		if (endIndex > count) endIndex = count;
		return endIndex;
	}
	void InternalDrawingsSubstituteArround(int begin, int end, bool withPickID,
		out Disp.Drawing? pairsBegin, out Disp.Drawing? primitiveEnd)
	{
		pairsBegin = null;
		primitiveEnd = null;

		// Each vertex is 7 doubles: picking ID, RGB, then XYZ. A range starting at 0 has no
		// predecessor, so its first segment ends at index 1; e.g. begin 0, end 3 gives 21 point
		// doubles and 2 segments of 2 vertices, 28 doubles.
		int primitiveLength = Math.Max(end - begin, 0);
		int fanTriangleBegin = begin == 0 ? 1 : begin;
		int fanTriangleLength = Math.Max(end - fanTriangleBegin, 0);
		var primitiveVertices = withPickID ? new double[primitiveLength * 7] : null;
		var fanTriangleVertices = new double[fanTriangleLength * 7 * 2];
		vec3d_t posBegin = default;
		if (begin > 0)
		{
			// If a position is missing, both outputs stay null, and callers treat a null segments
			// drawing as not built.
			if (GetStripPos(begin - 1, isLocked: true) is not ClStripPos itrBegin)
				return;
			posBegin = itrBegin.ProgramCl.Point;
		}
		for (int itrPos = begin; itrPos < end; itrPos++)
		{
			if (GetStripPos(itrPos, isLocked: true) is not ClStripPos p2)
				return;
			
			var id = (double)p2.PickingID;
			var rgb = p2.Rgb;
			var posEnd = p2.ProgramCl.Point;

			// 点
			if (withPickID)
			{
				int data_pointer = (itrPos - begin) * 7;
				var data = primitiveVertices!;
				data[data_pointer + 0] = id;
				data[data_pointer + 1] = rgb.x;
				data[data_pointer + 2] = rgb.y;
				data[data_pointer + 3] = rgb.z;
				data[data_pointer + 4] = posEnd.x;
				data[data_pointer + 5] = posEnd.y;
				data[data_pointer + 6] = posEnd.z;
			}

			// 直前の位置からの線分
			if (itrPos >= fanTriangleBegin)
			{
				int fanTriangle_pointer = (itrPos - fanTriangleBegin) * 7 * 2;
				var fanTriangles = fanTriangleVertices;
				fanTriangles[fanTriangle_pointer + 0] = id;
				fanTriangles[fanTriangle_pointer + 1] = rgb.x;
				fanTriangles[fanTriangle_pointer + 2] = rgb.y;
				fanTriangles[fanTriangle_pointer + 3] = rgb.z;
				fanTriangles[fanTriangle_pointer + 4] = posBegin.x;
				fanTriangles[fanTriangle_pointer + 5] = posBegin.y;
				fanTriangles[fanTriangle_pointer + 6] = posBegin.z;

				fanTriangles[fanTriangle_pointer + 7] = id;
				fanTriangles[fanTriangle_pointer + 7 + 1] = rgb.x;
				fanTriangles[fanTriangle_pointer + 7 + 2] = rgb.y;
				fanTriangles[fanTriangle_pointer + 7 + 3] = rgb.z;
				fanTriangles[fanTriangle_pointer + 7 + 4] = posEnd.x;
				fanTriangles[fanTriangle_pointer + 7 + 5] = posEnd.y;
				fanTriangles[fanTriangle_pointer + 7 + 6] = posEnd.z;
			}
			// Each segment joins the previous position to this one; for begin > 0 the first one
			// starts from index begin-1, loaded above.
			posBegin = posEnd;
		}

		// 描画データ作成
		if (withPickID)
		{
			// The points drawing is made only when withPickID is set; the segments drawing is
			// always made.
			pairsBegin = new Disp.Drawing(primitiveVertices!, Stamp.PCV, 0, true);
		}
		primitiveEnd = new Disp.Drawing(fanTriangleVertices, Stamp.PCV, 1, true);
	}

	/// <summary>
	/// 1 回の描画で作り直すスライス数の上限
	/// </summary>
	internal static int SliceBudget = 8;
	/// <summary>
	/// チャート時間範囲を加工データの始端・終端の時間へ揃えるときの許容差
	/// </summary>
	public static readonly TimeSpan ChartRangeLimitTolerance = TimeSpan.FromTicks(18);
}
