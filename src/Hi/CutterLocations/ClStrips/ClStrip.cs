/*
 * Holds a program's cutter-location positions in order and renders them as lines and optional
 * points. Positions live in a synchronized list guarded by a reader/writer lock: appends, lookups
 * and drawing take the read lock, and only Clear takes the write lock. The display range [begin,
 * end) decides what is drawn and is linked both ways with the chart time range. Drawings are kept
 * per full slice plus edge drawings for partial ends, built lazily in Display within a per-frame
 * budget, and disposed outside the drawings lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using Hi.Common;
using Hi.Common.Collections;
using Hi.Disp;
using Hi.Geom;

namespace Hi.CutterLocations.ClStrips;

/// <summary>
/// 加工指令の刃先位置を順に保持し、表示します。<br/>
/// 位置列は線（および点）として、スライスごとにまとめて描画されます。
/// </summary>
public partial class ClStrip :
	IDisplayee, IExpandToBox3d, IDisposable
{
	/// <summary>
	/// Positions in append order; each is constructed with the count at the time it is added, which
	/// equals its index.
	/// </summary>
	public Common.Collections.SynList<ClStripPos> StripPoses { get; }
	/// <summary>
	///	<b><i><seealso cref="StripPoses"/></i></b> の アクセス を同期する
	/// </summary>
	public List<T> StripPosesThreadSafeSelect<T>(Func<ClStripPos,T> func)
	{
		// func runs under the read lock and the result is materialized before the lock is
		// released, so func must not call Clear.
		using var sl = Hi.Parallels.ReaderWriterLockUtil.ReadLock(StripPosesClearLock);
		return StripPoses.GetIndexBasedEnumerable().Select(func).ToList();
	}
	readonly ReaderWriterLockSlim _stripPosesClearLock = new();
	/// <summary>
	///	<b><i><seealso cref="StripPoses"/></i></b> の アクセス を同期するために、<br/>
	///	<b><i>読み取り者・クリア者 ロック 状態</i></b> を返す
	/// </summary>
	public ReaderWriterLockSlim StripPosesClearLock => _stripPosesClearLock;

	/// <summary>
	/// 現在と今後の加工ステップ 添え字の下界
	/// </summary>
	public int FirstStepIndexLowerBound { get => Volatile.Read(in _firstStepIndexLowerBound); }
	/// <summary>
	/// 下界を指定値まで下げる試行を行う。
	/// </summary>
	/// <param name="value"></param>
	internal void LowerStepIndexBound(int value)
	{
		// Compare-and-swap loop that only lowers the bound: it retries while value is below the
		// current bound and another thread changed it in between, and stops once the bound is at
		// or below value. E.g. bound 10, value 4 gives 4; bound 3, value 4 leaves 3.
		int prev;
		for (int current = Volatile.Read(in _firstStepIndexLowerBound);
			value < current; current = prev)
		{
			prev = Interlocked.CompareExchange(ref _firstStepIndexLowerBound, value, current);
			if (prev == current)
				return;
		}
	}
	/// <summary>
	/// int.MaxValue means no step index is recorded; Clear resets it to this.
	/// </summary>
	int _firstStepIndexLowerBound = int.MaxValue;

	/// <summary>
	/// When set, receives the positions removed by Clear after the lock is released; otherwise they
	/// go to CubeTree.DisposeBackground.
	/// </summary>
	public Action<IReadOnlyList<ClStripPos>>? StripPosesRetirer { get; set; }

	/// <summary>
	/// Per-slice drawings indexed by slice number: this list holds segment drawings and
	/// _fanTriangleSlices holds point drawings; slots stay null until built. DrawingsBegin and
	/// DrawingsEnd are aliases of these two lists.
	/// </summary>
	readonly List<Hi.Disp.Drawing?> _primitiveSlices;
	readonly List<Hi.Disp.Drawing?> _fanTriangleSlices;
	List<Hi.Disp.Drawing?> DrawingsBegin => _primitiveSlices;
	List<Hi.Disp.Drawing?> DrawingsEnd => _fanTriangleSlices;

	readonly object _drawingsSync = new();
	object DrawingsLock => _drawingsSync;

	/// <summary>
	/// Bounds of every non-null program point added since the last Clear; ExpandToBox3d reads it
	/// without taking a lock.
	/// </summary>
	box3d_t _programClModelBox;
	/// <summary>
	/// Edge drawings for the partial runs at the start and end of the display range; the Pairs
	/// fields hold segments and the Primitive fields hold points.
	/// </summary>
	Disp.Drawing? _itrPairsBegin;
	Disp.Drawing? _itrPairsEnd;
	Disp.Drawing? _itrPrimitiveBegin;
	Disp.Drawing? _itrPrimitiveEnd;
	/// <summary>
	/// Whether the current edge drawings were built with points, so Display can tell when switching
	/// to points needs a rebuild.
	/// </summary>
	bool _lastRefresh_Is_ShowDot;
	/// <summary>
	/// Display range the edge drawings were built for, with a -1 end resolved to the count; -1 here
	/// forces a rebuild.
	/// </summary>
	int _lastRefreshDispBegin;
	int _lastRefreshDispEnd;
	bool _disposedValue;

	/// <summary>
	/// Largest per-axis pixel offset for which ConsumeHitMatch still accepts a hit as the pending
	/// one.
	/// </summary>
	internal const int ColorTolerance = 4;

	/// <summary>
	/// cap is a capacity hint; the slice lists get cap / 8192 entries, which is 0 for the default
	/// 2048.
	/// </summary>
	public ClStrip(int cap = 2048)
	{
		StripPoses = new Common.Collections.SynList<ClStripPos>(cap);
		_fanTriangleSlices = new List<Hi.Disp.Drawing?>(cap / slice_distance);
		_primitiveSlices = new List<Hi.Disp.Drawing?>(cap / slice_distance);
		_programClModelBox = box3d_t.ReversedPoleBox;
		// Starts with no entered position, begin 0 and end -1, so the range follows the tail as
		// positions are added.
		SetEnteredPos(null, this);
		SetDispBegin(0, this);
		SetDispEnd(-1, this);
		_lastRefreshDispBegin = 0;
		_lastRefreshDispEnd = 0;
	}

	/// <summary>
	/// 位置の数を、読み取りロックの下で返します。
	/// </summary>
	public int StripPosesCount
	{
		get
		{
			using var sl = Hi.Parallels.ReaderWriterLockUtil.ReadLock(StripPosesClearLock);
			return StripPoses.Count;
		}
	}

	/// <summary>
	/// 表示始端が変更されたときに発生します。
	/// </summary>
	public event EventHandler? DispBeginChanged;
	/// <summary>
	/// 表示終端が変更されたときに発生します。
	/// </summary>
	public event EventHandler? DispEndChanged;
	/// <summary>
	/// 絶対表示終端<b><i><see cref="AbsDispEnd"/></i></b>が変わりうるときに発生します。
	/// </summary>
	public event EventHandler? AbsDispEndChanged;
	/// <summary>
	/// 位置が追加されたときに発生します。
	/// </summary>
	public event Action<ClStripPos>? PosAdded;
	/// <summary>
	/// <b><i>StripPoses がクリアされたとき</i></b>に発生します。
	/// </summary>
	public event Action? Cleared;
	/// <summary>
	/// <b><i><see cref="GetSelectedPos"/>が変更されたとき</i></b>のイベントです。
	/// </summary>
	public event EventHandler<ClStripPos>? PosSelected;
	public event EventHandler<ClStripPos>? PosClicked;
	internal void RaisePosClicked(Hi.Disp.DispEngine sender, ClStripPos pos) => PosClicked?.Invoke(sender, pos);
	/// <summary>
	/// 選択された位置の加工ステップを通知します。
	/// </summary>
	public event Action<MachiningSteps.MachiningStep?>? MachiningStepSelected;
	/// <summary>
	/// Invoked just before MachiningStepSelected whenever a selection notice fires.
	/// </summary>
	public Action<MachiningSteps.MachiningStep?>? InternalMachiningStepSelected;
	/// <summary>
	/// <b><i><see cref="GetEnteredPos"/>が変更されたとき</i></b>のイベントです。
	/// </summary>
	public event EventHandler<ClStripPos?>? PosEntered;
	public event EventHandler? DrawingRefreshed;
	/// <summary>
	/// いずれかのインスタンスで位置が選択されたときに発生します。
	/// </summary>
	public static event EventHandler<ClStripPos>? StaticPosSelected;

	/// <summary>
	/// 描かれる範囲の始端の添え字を取得します。
	/// </summary>
	public int GetDispBegin() => _dispBegin;

	/// <summary>
	/// 描かれる範囲の始端の添え字を設定します。
	/// </summary>
	/// <param name="value">新しく設定される表示範囲始端値。</param>
	public void SetDispBegin( int value, object caller )
	{
		// 表示範囲始端を設定
		value = System.Math.Max(System.Math.Min(value, StripPoses.Count - 1), 0);

		// value was clamped to [0, count-1], so an empty strip gives 0; an unchanged begin raises
		// no events.
		if (_dispBegin == value) return;
		_dispBegin = value;

		// 表示範囲始端の紐付けチャート時間範囲を更新
		InternalApplyDispBeginChartRange();
		
		DispBeginChanged?.Invoke(caller, null);

		// When keeping the range alive, an end at or before the new begin is pushed forward, and
		// the end events and chart max follow only if it actually moved.
		if (IsKeepingDispAlive)
		{
			// 現在表示終端結果
			int NowDispEnd = _dispEnd;
			InternalApplyDispEndByTail();
			// 表示終端が変更されたとき
			if (NowDispEnd != _dispEnd)
			{
				InternalApplyDispEndChartRange();
				DispEndChanged?.Invoke(caller, null);
				AbsDispEndChanged?.Invoke(caller, null);
			}
		}
	}
	int _dispBegin;

	/// <summary>
	/// 描かれる範囲の【その位置は描かれ<b>ない</b>】末尾の添え字を取得します。<br/>
	/// 終端が<b>-1</b>であれば、ずっと続けて表示範囲末尾と決めます。
	/// </summary>
	public int GetDispEnd() => _dispEnd;

	/// <summary>
	/// 描かれる範囲の【その位置は描かれ<b>ない</b>】末尾の添え字を設定します。
	/// </summary>
	/// <param name="value">新しく設定される表示範囲終端値。</param>
	/// <param name="pinsAtTheEnd">終端値指定が範囲外の場合で、終端に追従させるとき<b>true</b>、設定しないとき<b>false</b>。</param>
	public void SetDispEnd(int value, object caller) => SetDispEnd(value, caller, pinsAtTheEnd: false);
	/// <summary>
	/// -1 ends the range at the tail and keeps following it. A value at or past the count becomes
	/// the count when pinsAtTheEnd is set or the end already equals the count, else -1; e.g. count
	/// 10 with end 10, SetDispEnd(15) stays 10 and returns early. The read lock keeps the count
	/// stable while deciding.
	/// </summary>
	public void SetDispEnd(int value, object caller, bool pinsAtTheEnd)
	{
		using (Hi.Parallels.ReaderWriterLockUtil.ReadLock(StripPosesClearLock))
		{
			int count = StripPoses.Count;
			// 末尾に密着しているか
			bool pinned = count > 0 && _dispEnd == count;

			// 末尾以降が指定されたとき
			if (value >= count)
				// 末尾に密着させるか
				value = (count > 0 && pinsAtTheEnd) || pinned ? count : -1;
			// 外れ値補正
			value = System.Math.Clamp(value, -1, count);

			// 表示終端値不変
			if (_dispEnd == value) return;
			_dispEnd = value;

			if (IsKeepingDispAlive)
				InternalApplyDispEndByTail(pinned, count);
		}
		// The chart update and the events run after the lock is released.
		InternalApplyDispEndChartRange();
		DispEndChanged?.Invoke(caller, null);
		AbsDispEndChanged?.Invoke(caller, null);
	}
	int _dispEnd;

	/// <summary>
	/// 表示範囲が空にならないよう保持するかどうか。
	/// </summary>
	public bool IsKeepingDispAlive { get; set; }

	/// <summary>
	/// 表示終端が表示始端以前になったとき、表示終端を始端の 2 つ先へ移します。<br/>
	/// 末尾を越える場合は、<paramref name="pinned"/> が真なら末尾、そうでなければ -1 とします。
	/// </summary>
	void InternalApplyDispEndByTail(bool pinned = false, int? oldCount = null)
	{
		int tail_remarks = 2;
		// E.g. begin 5, end 4, count 100 gives end 7; begin 99 with count 100 reaches 101, past
		// the count, so end becomes 100 if pinned, else -1. An end of -1 is left alone.
		if (_dispEnd != -1 && _dispBegin >= _dispEnd)
		{
			int count = oldCount ?? StripPoses.Count;
			_dispEnd = _dispBegin + tail_remarks >= count
				? pinned && count > 0 ? count : -1
				: _dispBegin + tail_remarks;
		}
	}
	/// <summary>
	/// 表示範囲の始端と終端を設定します。
	/// </summary>
	/// <param name="beginIndex">new表示範囲開始値</param>
	/// <param name="endIndex">new表示範囲終了値</param>
	public void SetDispSegment(int beginIndex, int endIndex, object caller)
	{
		// Begin is set first so that SetDispEnd and the keep-alive rule see the new begin.
		SetDispBegin(beginIndex, caller);
		SetDispEnd(endIndex, caller);
	}
	/// <summary>
	/// <b><i><see cref="SetDispEnd(int, object)"/></i></b>を-1で設定した場合も含めた<b><i>絶対表示終端</i></b>を返します。
	/// </summary>
	public int AbsDispEnd => GetDispEnd() is int value and not -1 ? value : StripPoses.Count;

	/// <summary>
	/// 【点（３次元）】の表示オプションです。
	/// </summary>
	public bool IsShowDot { get; set; }

	/// <summary>
	/// ＜カーソルが乗っているかもしれない位置＞を取得します。
	/// </summary>
	public ClStripPos? GetEnteredPos() => _enteredPos;

	/// <summary>
	///	＜カーソルが乗っているかもしれない位置＞を設定します。
	/// </summary>
	public void SetEnteredPos(ClStripPos? value, object sender)
	{
		// The highlight moves from the old position to the new one, each only if it is still in
		// the strip; PosEntered fires on every change, including to null.
		if (ReferenceEquals(_enteredPos, value)) return;

		// 以前の参照を解除
		if (_enteredPos is not null)
		{
			if (_enteredPos?.IsInStrip() == true)
				_enteredPos?.Highlight(false);
		}
		_enteredPos = value;
		// 最新の参照を設定
		if (_enteredPos?.IsInStrip() == true)
			_enteredPos?.Highlight(true);

		// 変更通知
		PosEntered?.Invoke(sender, _enteredPos);
	}
	// ＜カーソルが乗っているかもしれない位置＞
	ClStripPos? _enteredPos;

	/// <summary>
	/// ＜選択された位置＞を取得します。
	/// </summary>
	public ClStripPos? GetSelectedPos() => _selectedPos;
	/// <summary>
	/// ＜選択された位置＞を設定します。
	/// </summary>
	public void SetSelectedPos(ClStripPos? value, object sender)
	{
		if (ReferenceEquals(_selectedPos, value)) return;

		// The field changes even for null or a position no longer in the strip, but the four
		// selection notices fire only for a position in the strip.
		_selectedPos = value;
		// 変更通知
		if (_selectedPos?.IsInStrip() == true)
		{
			PosSelected?.Invoke(sender, _selectedPos);
			InternalMachiningStepSelected?.Invoke(_selectedPos?.MachiningStep);
			MachiningStepSelected?.Invoke(_selectedPos?.MachiningStep);
			StaticPosSelected?.Invoke(sender, _selectedPos);
		}
	}
	// ＜選択された位置＞
	ClStripPos? _selectedPos;

	/// <summary>
	/// Per-tag hit bookkeeping: recent is the last hit given to SetHitState, pending is what
	/// UpdateHitState promoted for the next ConsumeHitMatch.
	/// </summary>
	sealed class HitRecord
	{
		public ClStripPos? recentPos;
		public int recentX;
		public int recentY;
		public ClStripPos? pendingPos;
		public int pendingX;
		public int pendingY;
	}

	/// <summary>
	/// A null tag is ignored; the record is created on first use.
	/// </summary>
	internal void SetHitState(object tag, ClStripPos position, int x, int y)
	{
		if (tag is null) return;
		lock (_primitiveTouchSync)
		{
			var state = _primitiveTouchTags.GetOrCreateValue(tag);
			state.recentPos = position;
			state.recentX = x;
			state.recentY = y;
		}
	}

	/// <summary>
	/// Moves the recent hit into pending and clears recent. A nonzero reason drops pending instead.
	/// If the recent hit was the same position, its earlier coordinates are kept, so the match is
	/// measured from where it was first seen.
	/// </summary>
	internal void UpdateHitState(object tag, ClStripPos position, long reason, int x, int y)
	{
		if (tag is null) return;
		lock (_primitiveTouchSync)
		{
			var state = _primitiveTouchTags.GetOrCreateValue(tag);
			var recent = state.recentPos;
			var recentX = state.recentX;
			var recentY = state.recentY;
			state.recentPos = null;

			if (reason != 0)
			{
				state.pendingPos = null;
				return;
			}

			state.pendingPos = position;
			if (ReferenceEquals(recent, position))
			{
				state.pendingX = recentX;
				state.pendingY = recentY;
				return;
			}

			state.pendingX = x;
			state.pendingY = y;
		}
	}

	/// <summary>
	/// Forgets position in both slots of the tag's record and leaves other positions alone; a tag
	/// without a record does nothing.
	/// </summary>
	internal void ClearHitState(object tag, ClStripPos position)
	{
		if (tag is null) return;
		lock (_primitiveTouchSync)
		{
			if (!_primitiveTouchTags.TryGetValue(tag, out var state)) return;
			if (ReferenceEquals(state.pendingPos, position))
				state.pendingPos = null;
			if (ReferenceEquals(state.recentPos, position))
				state.recentPos = null;
		}
	}

	/// <summary>
	/// One-shot check: an existing pending hit is cleared even on mismatch. True only for the same
	/// position within ColorTolerance on both axes; e.g. pending at (100,50), a call at (103,54)
	/// gives 4 and is true, at (105,50) gives 5 and is false.
	/// </summary>
	internal bool ConsumeHitMatch(object? tag, ClStripPos position, long reason, int x, int y)
	{
		if (tag is null || reason != 0) return false;
		lock (_primitiveTouchSync)
		{
			if (!_primitiveTouchTags.TryGetValue(tag, out var state)) return false;
			var pending = state.pendingPos;
			if (pending is null) return false;
			state.pendingPos = null;
			if (!ReferenceEquals(pending, position)) return false;
			return Math.Max(Math.Abs(x - state.pendingX), Math.Abs(y - state.pendingY)) <= ColorTolerance;
		}
	}

	private void ClearPrimitiveTouches()
	{
		lock (_primitiveTouchSync)
			_primitiveTouchTags.Clear();
	}

	readonly object _primitiveTouchSync = new();
	/// <summary>
	/// Keys are held weakly, so a tag's record goes away once the tag is collected.
	/// </summary>
	readonly ConditionalWeakTable<object, HitRecord> _primitiveTouchTags = new();

	/// <summary>
	/// 全ての位置と描画データを破棄します。
	/// </summary>
	public void Clear(object sender)
	{
		List<Disp.Drawing> toDispose = new();
		List<ClStripPos> retiredPoses;
		bool beginChanged, endChanged;
		// The write lock waits for all readers, including a Display in progress, so nothing reads
		// the list while it is emptied.
		StripPosesClearLock.EnterWriteLock();
		try
		{
			// Computed before the reset so the events fire only for real changes.
			beginChanged = _dispBegin != 0;
			endChanged = _dispEnd != -1;
			_dispBegin = 0;
			_dispEnd = 0;
			_lastRefreshDispBegin = 0;
			_lastRefreshDispEnd = 0;
			_programClModelBox = box3d_t.ReversedPoleBox;
			ClearPrimitiveTouches();
			_selectedPos = null;
			_enteredPos = null;
			lock (DrawingsLock)
			{
				TryClearRefreshedPairsForExtension(toDispose);
				DrawingsEnd.Clear();
				DrawingsBegin.Clear();
			}
			// Positions are copied out before clearing so they can be retired once the lock is
			// released.
			retiredPoses = new List<ClStripPos>(StripPoses.GetIndexBasedEnumerable());
			StripPoses.Clear();
			Volatile.Write(ref _firstStepIndexLowerBound, int.MaxValue);
			_selectedPos = null;
			_enteredPos = null;
			_dispBegin = 0;
			_dispEnd = -1;
		}
		finally { StripPosesClearLock.ExitWriteLock(); }

		// Drawings and positions are disposed outside the lock, and only then do the events fire.
		foreach (var invalid in toDispose)
			invalid.Dispose();

		var retirer = StripPosesRetirer;
		if (retirer is not null)
			retirer(retiredPoses);
		else
			Hi.Cbtr.CubeTree.DisposeBackground(retiredPoses);

		if (beginChanged)
			DispBeginChanged?.Invoke(sender, null);
		if (endChanged)
		{
			DispEndChanged?.Invoke(sender, null);
			AbsDispEndChanged?.Invoke(sender, null);
		}
		// The chart range is emptied just before Cleared fires.
		ChartRange.min = null;
		ChartRange.max = null;
		Cleared?.Invoke();
	}

	/// <summary>
	/// 描画データの作り直しが要求されているかどうか。
	/// </summary>
	public bool CallRefreshDrawing { get; private set; } = false;

	/// <summary>
	/// 次回の描画で描画データを作り直すよう要求します。
	/// </summary>
	public void RefreshDrawing() => CallRefreshDrawing = true;

	public void RecolorRange(int begin, int end)
	{
		bool changed = false;
		StripPosesClearLock.EnterReadLock();
		try
		{
			var count = StripPoses.Count;
			// The range is clamped to [0, count); a redraw is requested only when some recolored
			// position falls outside the color table.
			var safeEnd = Math.Min(end, count);
			var safeBegin = Math.Max(begin, 0);
			for (int i = safeBegin; i < safeEnd; i++)
			{
				var stripPos = StripPoses[i];
				if (stripPos is null) continue;
				stripPos.UpdateColor();
				changed |= !stripPos.IsColorTableCovered;
			}
		}
		finally { StripPosesClearLock.ExitReadLock(); }

		if (changed)
			RefreshDrawing();
	}

	/// <summary>
	/// 直前の再描画で、色表に収まらない位置があったかどうか。
	/// </summary>
	public bool LastRefreshHadUncoveredRecolor { get; private set; }

	void RefreshColorTableCoverage(bool isLocked)
	{
		var hasUncoveredColors = false;
		// isLocked tells whether the caller already holds the read lock; the lock is taken only
		// otherwise. Every position is recolored.
		if (!isLocked) StripPosesClearLock.EnterReadLock();
		try
		{
			foreach (var stripPos in StripPoses.GetIndexBasedEnumerable())
			{
				stripPos.UpdateColor();
				hasUncoveredColors |= !stripPos.IsColorTableCovered;
			}
		}
		finally
		{
			if (!isLocked) StripPosesClearLock.ExitReadLock();
		}
		LastRefreshHadUncoveredRecolor = hasUncoveredColors;
	}

	/// <summary>
	/// 各位置の色を更新し、必要なら描画データを破棄します。
	/// </summary>
	public void RefreshDrawingInRendering(bool isLocked)
	{
		// The flag is cleared first, so a RefreshDrawing call made during this run is kept for the
		// next frame.
		CallRefreshDrawing = false;
		if (StripPoses.Count == 0)
		{
			LastRefreshHadUncoveredRecolor = false;
			DrawingRefreshed?.Invoke(this, null);
			return;
		}

		RefreshColorTableCoverage(isLocked);
		// Drawings are discarded only when some position's color is not covered by the color
		// table; otherwise the built slices are kept.
		if (!LastRefreshHadUncoveredRecolor)
		{
			DrawingRefreshed?.Invoke(this, null);
			return;
		}

		ClearDrawings();
		DrawingRefreshed?.Invoke(this, null);
	}
	/// <summary>
	/// 位置を追加致します。
	/// </summary>
	/// <param name="state">位置の状態</param>
	/// <param name="programCl">加工指令上の刃先位置。<b>null</b> の場合は位置なしとして追加します。</param>
	/// <returns>追加された位置</returns>
	public ClStripPos Add(object? state, dvec3d_t? programCl)
	{
		// Appends under the read lock, then raises the events without it.
		var res = AddPosUnlocked(state, programCl);
		OnPosAppended(res);
		return res;
	}
	/// <summary>
	/// 複数の位置をまとめて追加し、最初に追加した位置の添え字を返します。
	/// </summary>
	public int AddRange(
		IReadOnlyList<(object? State, dvec3d_t? ProgramCl)> items)
	{
		ArgumentNullException.ThrowIfNull(items);

		var count = items.Count;
		// An empty batch adds nothing and returns the current count, the index a next item would
		// take.
		if (count == 0) return StripPosesCount;

		var added = new ClStripPos[count];
		StripPosesClearLock.EnterReadLock();
		int start;
		try
		{
			// The read lock excludes Clear while the batch is appended; start is the index of the
			// first new position.
			start = StripPoses.Count;
			for (int i = 0; i < count; i++)
			{
				var (state, programCl) = items[i];
				var newPos = new ClStripPos(StripPoses.Count, this, programCl) { State = state };
				StripPoses.Add(newPos);
				added[i] = newPos;
			}
		}
		finally { StripPosesClearLock.ExitReadLock(); }
		
		// Bounds and events are done outside the lock; an item with a null point still adds a
		// position but does not grow the bounds.
		for (int i = 0; i < count; i++)
		{
			var (_, programCl) = items[i];
			if ((programCl is dvec3d_t cl))
				_programClModelBox = _programClModelBox.Expanded(cl.Point);
		}

		foreach (var pos in added)
			PosAdded?.Invoke(pos);

		// A tail-following range grows with each append, so its absolute end is reported changed
		// once per batch.
		if (GetDispEnd() == -1)
			AbsDispEndChanged?.Invoke(this, null);

		return start;
	}
	/// <summary>
	/// Appends and grows the bounds without raising events; Add follows it with OnPosAppended.
	/// </summary>
	internal ClStripPos AddPosUnlocked(object? state, dvec3d_t? programCl)
	{
		ClStripPos res;
		StripPosesClearLock.EnterReadLock();
		try
		{
			res = new ClStripPos(StripPoses.Count, this, programCl) { State = state };
			StripPoses.Add(res);
		}
		finally { StripPosesClearLock.ExitReadLock(); }

		if (programCl is dvec3d_t cl)
			_programClModelBox = _programClModelBox.Expanded(cl.Point);
		
		return res;
	}
	internal void OnPosAppended(ClStripPos pos)
	{
		PosAdded?.Invoke(pos);
		if (GetDispEnd() == -1)
			AbsDispEndChanged?.Invoke(this, null);
	}

	/// <summary>
	/// 指定した添え字へアクセスします。
	/// </summary>
	/// <param name="index">添え字</param>
	/// <param name="isLocked">呼び出し元が既に読込みロックしているか（デフォルト値：していない）</param>
	/// <returns>指定した添え字の位置。範囲外なら null</returns>
	public ClStripPos? GetStripPos(int index, bool isLocked = false)
	{
		// Pass isLocked: true only while holding the read lock; an index out of range, including
		// -1, gives null.
		if (!isLocked) StripPosesClearLock.EnterReadLock();
		var dataGetOrNull = index < 0 || index >= StripPoses.Count
			? null : StripPoses[index];
		if (!isLocked) StripPosesClearLock.ExitReadLock();
		return dataGetOrNull;
	}

	/// <summary>
	/// 表示範囲の両端で、スライスに収まらない部分の描画データを作り直します。
	/// </summary>
	void InternalDrawingsSubstituteArround(bool withPickID)
	{
		Disp.Drawing? itrBeginDrawnPart = null;
		Disp.Drawing? itrBeginUndrawnPart = null;
		Disp.Drawing? itrEndDrawnPart = null;
		Disp.Drawing? itrEndUndrawnPart = null;

		// A short range gets one edge drawing covering all of it. A longer one gets up to two,
		// from begin to the next slice boundary and from the last boundary to end, and an end on a
		// boundary needs none. E.g. range 100..20000 with 20000 positions: edges 100..8192 and
		// 16384..20000, with slice 1 drawn in between.
		if (_lastRefreshDispEnd - _lastRefreshDispBegin <= slice_distance)
		{
			InternalDrawingsSubstituteArround(_lastRefreshDispBegin, _lastRefreshDispEnd,
				withPickID, out itrEndDrawnPart, out itrEndUndrawnPart);
		}
		else
		{
			if (_lastRefreshDispBegin % slice_distance != 0)
			{
				InternalDrawingsSubstituteArround(_lastRefreshDispBegin,
					InternalCeilSliceEnd(_lastRefreshDispBegin),
					withPickID, out itrBeginDrawnPart, out itrBeginUndrawnPart);
			}
			if (_lastRefreshDispEnd % slice_distance != 0)
			{
				InternalDrawingsSubstituteArround(InternalFloorSliceBegin(_lastRefreshDispEnd),
					_lastRefreshDispEnd,
					withPickID, out itrEndDrawnPart, out itrEndUndrawnPart);
			}
		}

		Disp.Drawing?[] toDispose;
		lock (DrawingsLock)
		{
			// Old edge drawings are swapped out under the lock and disposed after it.
			toDispose = [_itrPrimitiveBegin, _itrPairsBegin, _itrPrimitiveEnd, _itrPairsEnd];
			_itrPrimitiveBegin = itrBeginDrawnPart;
			_itrPairsBegin = itrBeginUndrawnPart;
			_itrPrimitiveEnd = itrEndDrawnPart;
			_itrPairsEnd = itrEndUndrawnPart;
			_lastRefresh_Is_ShowDot = withPickID;
		}

		foreach (var invalid in toDispose)
			invalid?.Dispose();
	}
	/// <summary>
	/// Must run under DrawingsLock. Slots are nulled, not removed, so slice indices stay valid;
	/// returns whether anything was collected.
	/// </summary>
	bool TryClearRefreshedPairsForExtension(List<Hi.Disp.Drawing> toDispose)
	{
		int before = toDispose.Count;
		for (int i = 0; i < DrawingsBegin.Count; i++)
		{
			if (DrawingsBegin[i] is not null)
				toDispose.Add(DrawingsBegin[i]!);
			DrawingsBegin[i] = null;
		}
		for (int i = 0; i < DrawingsEnd.Count; i++)
		{
			if (DrawingsEnd[i] is not null)
				toDispose.Add(DrawingsEnd[i]!);
			DrawingsEnd[i] = null;
		}

		var lastIrregularDrawings = new Disp.Drawing?[]
		{
			_itrPrimitiveBegin, _itrPairsBegin, _itrPrimitiveEnd, _itrPairsEnd
		};
		foreach (var drawing in lastIrregularDrawings)
			if (drawing is not null)
				toDispose.Add(drawing);

		_itrPrimitiveBegin = null;
		_itrPairsBegin = null;
		_itrPrimitiveEnd = null;
		_itrPairsEnd = null;
		return toDispose.Count > before;
	}

	/// <summary>
	/// 作成済みの線スライス数
	/// </summary>
	internal int CountBuiltSlices()
	{
		int count = 0;
		lock (DrawingsLock)
		{
			foreach (var drawing in _primitiveSlices)
			{
				if (drawing is not null)
					count++;
			}
		}
		return count;
	}

	/// <summary>
	/// 作り直しが必要なスライス数
	/// </summary>
	internal int CountMissingSlices()
	{
		// Only full slices are checked, as in InternalDrawingsSubstituteRange.
		bool withPickID = IsShowDot;
		int sliceCount = StripPoses.Count / slice_distance;
		int attendance = 0;
		lock (DrawingsLock)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				if (InternalNeedsSubstitution(i, withPickID))
					attendance++;
			}
		}
		return attendance;
	}

	/// <summary>
	/// Share-group generation seen at the last Display; a different engine value means the existing
	/// drawings must be rebuilt.
	/// </summary>
	ulong LastFrame_ShareGroupGeneration { get; set; } = 0;

	internal ulong GetShareGeneration() => LastFrame_ShareGroupGeneration;

	public void Display(Disp.Bind bind)
	{
		var shareGroupGeneration = Disp.DispEngine.ShareGroupGeneration;
		bool isShowDot = IsShowDot;
		// Drawings built for another share group are discarded here and rebuilt further down.
		if (shareGroupGeneration != LastFrame_ShareGroupGeneration)
		{
			ClearDrawings();
			LastFrame_ShareGroupGeneration = shareGroupGeneration;
		}

		// 点表示に切り替わったときは端部の描画を作り直す
		if (isShowDot && !_lastRefresh_Is_ShowDot)
		{
			// Edge drawings built without points have no points drawing, so the range markers are
			// reset to force a rebuild.
			if (_itrPairsBegin is not null || _itrPairsEnd is not null)
			{
				_lastRefreshDispBegin = -1;
				_lastRefreshDispEnd = -1;
			}
		}

		// 描画データを予め更新
		if (CallRefreshDrawing)
			RefreshDrawingInRendering(isLocked: false);

		// An empty range, e.g. begin 5 with end 5 or a strip with no positions, draws nothing, not
		// even the entered position.
		if (AbsDispEnd <= GetDispBegin())
		{
			return;
		}

		// カーソルが乗っている位置を描画
		GetEnteredPos()?.Display(bind);

		// The read lock is held for the whole draw so Clear cannot empty the list in the middle of
		// it.
		StripPosesClearLock.EnterReadLock();
		try
		{
			int count = StripPoses.Count;

			// 表示範囲が変化したとき
			if (GetDispBegin() != _lastRefreshDispBegin
				|| (GetDispEnd() == -1 && _lastRefreshDispEnd != count
				|| GetDispEnd() != -1 && _lastRefreshDispEnd != GetDispEnd()))
			{
				// The stored range is clamped to the count, and a -1 end resolves to the count, so
				// appends at the tail change it and rebuild the end edge.
				_lastRefreshDispBegin = GetDispBegin() > count ? count : GetDispBegin();
				_lastRefreshDispEnd = GetDispEnd() > count || GetDispEnd() == -1 ? count : GetDispEnd();
				// 表示範囲に従って端部の表示内容を差替え
				InternalDrawingsSubstituteArround(isShowDot);
			}

			// 表示範囲に完全に含まれる最初のスライス
			int sliceBegin = InternalCeilSliceEnd(_lastRefreshDispBegin) / slice_distance;
			// 表示範囲に完全に含まれる最後のスライスの次
			int sliceNextEnd = InternalFloorSliceBegin(_lastRefreshDispEnd) / slice_distance;

			// Only missing full slices are built, within the budget; slices left over stay null
			// and are skipped until a later frame.
			InternalDrawingsSubstituteRange(sliceBegin, sliceNextEnd, isShowDot);

			List<Disp.Drawing?> pairs, prims;
			Disp.Drawing? itrPairsBegin, itrPairsEnd, itrPrimitiveBegin, itrPrimitiveEnd;
			lock (DrawingsLock)
			{
				// 描く最中に配列構造が変更されないよう複製する
				prims = new(_fanTriangleSlices);
				pairs = new(_primitiveSlices);
				itrPrimitiveBegin = _itrPrimitiveBegin;
				itrPrimitiveEnd = _itrPrimitiveEnd;
				itrPairsBegin = _itrPairsBegin;
				itrPairsEnd = _itrPairsEnd;
			}
			// Clamped to the copied lists' length so indexing stays in range.
			sliceNextEnd = Math.Min(sliceNextEnd, Math.Min(pairs.Count, prims.Count));
			// 点
			if (isShowDot)
			{
				// Points are drawn first at size 4 and lines afterwards at width 1, each in begin
				// edge, slices, end edge order.
				bind.PushPointSize(4);

				itrPrimitiveBegin?.Display(bind);
				// スライス
				for (int slice = sliceBegin; slice < sliceNextEnd; slice++)
					prims[slice]?.Display(bind);
				itrPrimitiveEnd?.Display(bind);

				bind.PopPointSize();
			}

			// 線
			bind.PushLineWidth(1.0);

			itrPairsBegin?.Display(bind);
			// スライス
			for (int slice = sliceBegin; slice < sliceNextEnd; slice++)
				pairs[slice]?.Display(bind);
			itrPairsEnd?.Display(bind);

			bind.PopLineWidth();
		}
		finally { StripPosesClearLock.ExitReadLock(); }
	}

	/// <summary>
	/// Uses the bounds of all program points, not only the displayed range.
	/// </summary>
	public void ExpandToBox3d(ref box3d_t dst) => dst = dst.Expanded(_programClModelBox);

	void InternalApplyDispBeginChartRange()
	{
		TimeSpan? beginTime, preBeginTime;
		using (var sl = Hi.Parallels.ReaderWriterLockUtil.ReadLock(StripPosesClearLock))
		{
			beginTime = GetStripPos(GetDispBegin(), isLocked: true)?.GetLastTime(isLocked: true);
			preBeginTime = GetStripPos(GetDispBegin() - 1, isLocked: true)?.GetLastTime(isLocked: true);
		}
		// The chart min becomes begin's time, or, when both a chart min and a previous position
		// exist, the old min clamped between the previous and begin times, so a min that still
		// maps to this begin is kept. E.g. times 10 and 20: min 15 stays 15, min 25 becomes 20.
		TimeSpan? range_min = ChartRange.Min;
		if (!beginTime.HasValue)                        ChartRange.Min = null;
		else if (!preBeginTime.HasValue)                ChartRange.Min = beginTime;
		else if (!range_min.HasValue)                   ChartRange.Min = beginTime;
		else                                            ChartRange.Min = MathUtil.Clamp(range_min.Value, preBeginTime.Value, beginTime.Value);
	}
	void InternalApplyDispEndChartRange()
	{
		TimeSpan? endTime, postEndTime;
		using (var sl = Hi.Parallels.ReaderWriterLockUtil.ReadLock(StripPosesClearLock))
		{
			endTime = GetStripPos(AbsDispEnd - 1, isLocked: true)?.GetLastTime(isLocked: true);
			postEndTime = GetStripPos(AbsDispEnd, isLocked: true)?.GetLastTime(isLocked: true);
		}
		// Mirror for the end: the chart max becomes the last shown position's time, or the old max
		// clamped between it and the next position's time.
		TimeSpan? range_max = ChartRange.Max;
		if (!endTime.HasValue)                         ChartRange.Max = null;
		else if (!range_max.HasValue)                  ChartRange.Max = endTime;
		else if (!postEndTime.HasValue)                ChartRange.Max = endTime;
		else                                           ChartRange.Max = MathUtil.Clamp(range_max.Value, endTime.Value, postEndTime.Value);
	}
	/// <summary>
	/// 現在の表示範囲に基づいて <b><i><see cref="ChartRange"/></i></b> の最小と最大を更新します。
	/// </summary>
	public void UpdateChartRangeByDispSegment()
	{
		InternalApplyDispBeginChartRange();
		InternalApplyDispEndChartRange();
	}
	/// <summary>
	/// チャート時間範囲が加工データの始端・終端の時間付近にあるとき、<br/>
	/// その時間に揃えます。
	/// </summary>
	public void LimitChartRange(bool isLocked)
	{
		if (!isLocked)
			StripPosesClearLock.EnterReadLock();
		TimeSpan? startTime, endTime; bool hasEndStepTimecode;
		try
		{
			// startTime is the step end timecode at FirstStepIndexLowerBound; while the bound is
			// int.MaxValue no position is found and min is not snapped. The end time prefers the
			// last step's end timecode over the position's own last time.
			startTime = GetStripPos(FirstStepIndexLowerBound, isLocked: true)?.MachiningStep?.EndTimecode;
			var endPos = GetStripPos(StripPoses.Count - 1, isLocked: true);
			var endStepTimecode = endPos?.MachiningStep?.EndTimecode;
			hasEndStepTimecode = endStepTimecode.HasValue;
			endTime = endStepTimecode ?? endPos?.GetLastTime(isLocked: true);
		}
		finally { if (!isLocked) StripPosesClearLock.ExitReadLock(); }
		// Snaps when min lies before the data start or within ChartRangeLimitTolerance (18 ticks,
		// 1.8 µs) after it.
		var min = ChartRange.min;
		if (min.HasValue && startTime.HasValue
			&& min.Value <= startTime.Value + ChartRangeLimitTolerance)
		{
			ChartRange.min = startTime;
		}
		var max = ChartRange.max;
		if (max.HasValue && endTime.HasValue
			&& max.Value >= endTime.Value - ChartRangeLimitTolerance)
		{
			// With a step timecode max is also snapped down to endTime; without one it is set only
			// when it is at most endTime, so it is never lowered.
			if (hasEndStepTimecode || max.Value <= endTime.Value) ChartRange.max = endTime;
		}
	}
	/// <summary>
	/// 【チャート時間範囲】に応じて表示範囲を更新します。
	/// </summary>
	public void UpdateDispSegmentByChartRange(object caller) =>
		InternalUpdateDispSegmentByChartRange(caller, shownEndAtStrip: false);
	public void UpdateDispSegmentByChartRange(object caller,
		TimeSpan shownEndTime)
	{
		// When the end follows the tail and the chart max reaches shownEndTime, the end search is
		// skipped so the range keeps following the tail.
		TimeSpan? chartEndOrNull = ChartRange.max;
		int startDispEnd = GetDispEnd();
		InternalUpdateDispSegmentByChartRange(caller,
			shownEndAtStrip: (startDispEnd is -1 || startDispEnd == StripPoses.Count)
			&& chartEndOrNull.HasValue
			&& chartEndOrNull.Value >= shownEndTime);
	}
	void InternalUpdateDispSegmentByChartRange(object caller, bool shownEndAtStrip)
	{
		var dispBegin = GetDispBegin();
		var dispEnd = GetDispEnd();
		TimeSpan? chartBeginOrNull = ChartRange.min;
		if (chartBeginOrNull is TimeSpan chartBegin)
		{
			// Positions without a time compare as before any time.
			var beginResult = StripPoses.GetCeilIndex(chartBeginOrNull, (pos, time) =>
			{
				if (pos.GetLastTime(isLocked: true) is not TimeSpan posTime) return -1;
				return posTime.CompareTo(time);
			}, ref dispBegin);
			// A -1 index keeps the current begin. On an approximate match the begin is moved back
			// by binary search over [min(FirstStepIndexLowerBound, begin), begin): an index
			// qualifies when the nearest step end timecode at or below it, within the window, is
			// at or after the chart begin.
			if (dispBegin == -1) dispBegin = GetDispBegin();
			else if (beginResult == SearchResult.Approx)
			{
				int searchBegin = Math.Min(FirstStepIndexLowerBound, dispBegin);
				while (searchBegin < dispBegin)
				{
					int searchIndex = (searchBegin + dispBegin) / 2;
					TimeSpan? endTime = null;
					for (int i = searchIndex; i >= searchBegin && !endTime.HasValue; i--)
					{
						endTime = GetStripPos(i, isLocked: true)?.MachiningStep?.EndTimecode;
					}
					if (endTime.HasValue && endTime.Value >= chartBegin) dispBegin = searchIndex;
					else searchBegin = searchIndex + 1;
				}
			}
		}
		var chartEnd = ChartRange.max;
		if (chartEnd.HasValue && !shownEndAtStrip)
		{
			// On an approximate match the found index is moved forward to the last index whose
			// nearest step end timecode, looked up at or below it and above the current end, is
			// missing or at most the chart max.
			var endResult = StripPoses.GetFloorIndex(chartEnd, (pos, time) =>
			{
				if (pos.GetLastTime(isLocked: true) is not TimeSpan posTime) return -1;
				return posTime.CompareTo(time);
			}, ref dispEnd);
			// Only a found index whose position has a time is used; otherwise the current end is
			// kept.
			if (dispEnd != -1 && GetStripPos(dispEnd, isLocked: true)?.GetLastTime(isLocked: true) is not null)
			{
				if (endResult == SearchResult.Approx)
				{
					int searchEnd = StripPoses.Count - 1;
					while (dispEnd < searchEnd)
					{
						int searchIndex = (dispEnd + searchEnd + 1) / 2;
						TimeSpan? endTime = null;
						for (int i = searchIndex; i > dispEnd && !endTime.HasValue; i--)
						{
							endTime = GetStripPos(i, isLocked: true)?.MachiningStep?.EndTimecode;
						}
						if (!endTime.HasValue || endTime.Value <= chartEnd.Value) dispEnd = searchIndex;
						else searchEnd = searchIndex - 1;
					}
				}
				// Turns the inclusive last index into the exclusive end.
				dispEnd++;
			}
			else
				dispEnd = GetDispEnd();
		}
		// The clamps and keep-alive rules of SetDispBegin and SetDispEnd apply to the result.
		SetDispSegment(dispBegin, dispEnd, caller);
	}

	public Common.Range<TimeSpan?> ChartRange { get; } = new();

	protected virtual void Dispose(bool disposing)
	{
		// Repeated calls do nothing; disposing clears positions and drawings before the lock
		// itself is disposed.
		if (!_disposedValue)
		{
			if (disposing)
			{
				Clear(this);
				// マネージ状態を破棄します (マネージ オブジェクト)
				StripPosesClearLock.Dispose();
			}

			_disposedValue = true;
		}
	}
	public void Dispose()
	{
		Dispose(disposing: true);
	}
}
