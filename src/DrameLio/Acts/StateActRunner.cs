/*
 * Keeps a machine tool's running state in one interop struct, `state`, plus a separately held
 * `Data` dictionary. The properties map the struct's fields to typed values, and many of them pair
 * a value field with a flag field whose zero means unset, so the getter returns null, 0 or Auto.
 * ProcAct converts an act to a block and passes it to the core runner, which updates the struct.
 * CreateStepApplier then begins a step and returns a delegate that writes the step's actual time
 * and the pending `Data` onto a `MachiningStep`.
 */
using M = Hi.MachiningSteps;
using G = Hi.Geom;

namespace DrameLio.Acts;

/// <summary>
/// アクションを解析してモーション状態を更新するランナーを表します。
/// </summary>
public class StateActRunner
{
	/// <summary>
	/// Passed by ref to every core call, so the core's updates land here directly.
	/// </summary>
	private global::App.Motion.CoreInterop.ActRunnerState state;
	/// <summary>
	/// Held outside the struct; only whether it is null is mirrored in `state.CoolantTag` by the
	/// `Data` setter.
	/// </summary>
	private System.Collections.Generic.Dictionary<string, object>? data;

	/// <summary>
	/// 状態を初期化して <see cref="StateActRunner"/> を生成します。
	/// </summary>
	public StateActRunner()
	{
		global::App.Motion.CoreInterop.ActRunnerInit(ref this.state);
	}

	#region Properties

	/// <summary>
	/// 全状態の初期化における、解析終了時刻を取得または設定します。
	/// </summary>
	public System.TimeSpan EndTimecode { get => System.TimeSpan.FromTicks(this.state.StepCursor); set => this.state.StepCursor = value.Ticks; }
	/// <summary>
	/// 実時刻を取得します。
	/// </summary>
	public System.TimeSpan? ActualTimecode
	{
		get
		{
			// `SpindleState` serves as this value's set flag, and `StepCursorTag` holds the ticks.
			var flag = this.state.SpindleState;
			if (flag == 0) return null;
			return System.TimeSpan.FromTicks(this.state.StepCursorTag);
		}
		set
		{
			// Assigning null zeroes both the flag and the ticks, so a later read returns null
			// rather than a stale time.
			this.state.SpindleState = value.HasValue ? 1 : 0;
			this.state.StepCursorTag = value.HasValue ? value.GetValueOrDefault().Ticks : 0L;
		}
	}
	/// <summary>
	/// 実時刻を取得します。
	/// </summary>
	public System.DateTime? ActualDateTime
	{
		get
		{
			var flag = this.state.SpindleTag;
			if (flag == 0) return null;
			// The kind is kept as an int in `CoolantState` and cast back, so the UTC, local or
			// unspecified kind survives the round trip.
			return new System.DateTime(ticks: this.state.ActBufferHandle, kind: (System.DateTimeKind)this.state.CoolantState);
		}
		set
		{
			this.state.SpindleTag = value.HasValue ? 1 : 0;
			this.state.ActBufferHandle = value.HasValue ? value.GetValueOrDefault().Ticks : 0L;
			this.state.CoolantState = value.HasValue ? (int)value.Value.Kind : 0;
		}
	}
	/// <summary>
	/// 付加情報を取得または設定します。
	/// </summary>
	public System.Collections.Generic.Dictionary<string, object>? Data { get => this.data; set { this.data = value; this.state.CoolantTag = value is null ? 0 : 1; } }

	#region Move

	/// <summary>
	/// 指令切削送り速度 [mm/s] を取得または設定します。
	/// </summary>
	public double CommandedClFeedrate_mmds { get => this.state.ModeA == 0 ? 0.0 : this.state.PositionX; set { this.state.ModeA = 1; this.state.PositionX = value; } }
	/// <summary>
	/// 指令切削送り速度 [mm/min] を取得または設定します。
	/// </summary>
	public double CommandedClFeedrate_mmdmin
	{
		// Only the mm/s value is stored, and it is converted on every get and set. Setting through
		// this property therefore also raises the `ModeA` flag.
		get => G.MathUtil.Convert_mmds_To_mmdmin(this.CommandedClFeedrate_mmds);
		set => this.CommandedClFeedrate_mmds = G.MathUtil.Convert_mmdmin_To_mmds(value);
	}

	#endregion

	#region Spindle

	/// <summary>
	/// スピンドル回転速度 [rad/s] を取得または設定します。
	/// </summary>
	public double SpindleSpeed_radds { get => this.state.ModeB == 0 ? 0.0 : this.state.PositionY; set { this.state.ModeB = 1; this.state.PositionY = value; } }
	/// <summary>
	/// スピンドル回転速度 [rpm] を取得または設定します。
	/// </summary>
	public double SpindleSpeed_rpm
	{
		// Only rad/s is stored. Setting rpm goes through the rad/s setter, so it also raises the
		// `ModeB` flag.
		get => G.MathUtil.Convert_radds_To_rpm(this.SpindleSpeed_radds);
		set => this.SpindleSpeed_radds = G.MathUtil.Convert_rpm_To_radds(value);
	}
	/// <summary>
	/// スピンドル方向を取得または設定します。
	/// </summary>
	public SpindleDirection SpindleDirection { get => this.state.PlaneState == 0 ? SpindleDirection.Auto : (SpindleDirection)this.state.PlaneTag; set { this.state.PlaneState = 1; this.state.PlaneTag = (int)value; } }
	/// <summary>
	/// 工具IDを取得または設定します。
	/// </summary>
	public int ToolId { get => this.state.ToolIndex; set => this.state.ToolIndex = value; }

	#endregion

	#region Moving State

	/// <summary>
	/// 早送り状態を取得します。
	/// </summary>
	public bool IsRapid => (this.state.WorkOffset != 0) && (this.state.WorkOffsetTag != 0);

	#endregion

	#region Coolant State

	/// <summary>
	/// クーラント状態を取得または設定します。
	/// </summary>
	public CoolantMode CoolantMode { get => (CoolantMode)this.state.ToolTag; set => this.state.ToolTag = (int)value; }
	/// <summary>
	/// クーラントが噴射されているかを取得します。
	/// </summary>
	public bool IsCoolantOn { get => (this.CoolantMode == CoolantMode.On || this.CoolantMode == CoolantMode.Through); set => this.CoolantMode = (value) ? CoolantMode.On : CoolantMode.Off; }

	#endregion

	#region Spindle Angle State

	/// <summary>
	/// スピンドル角度 [rad] を取得または設定します。
	/// </summary>
	public double SpindleAngle_rad { get => this.state.PositionZ; set => this.state.PositionZ = value; }
	/// <summary>
	/// スピンドル角度 [deg] を取得または設定します。
	/// </summary>
	public double SpindleAngle_deg { get => G.MathUtil.ToDeg(this.SpindleAngle_rad); set => this.SpindleAngle_rad = G.MathUtil.ToRad(value); }
	/// <summary>
	/// ステップ開始時刻でのスピンドル角度 [rad] を取得します。
	/// </summary>
	public double BeginSpindleAngle_rad { get => this.state.FeedOverride; private set => this.state.FeedOverride = value; }
	/// <summary>
	/// スピンドル補間係数に応じて開始角度を補間したスピンドル角度を設定します。
	/// </summary>
	/// <param name="interpolationFactor">スピンドル補間係数</param>
	/// <param name="stepDuration">ステップの所要時間</param>
	internal void AdvanceSpindleAngle(double interpolationFactor, System.TimeSpan stepDuration)
	{
		// A factor of exactly 1, zero or below, NaN or infinite leaves the angle untouched. Only
		// other finite positive factors recompute it.
		if (interpolationFactor == 1.0) return;
		else if (interpolationFactor <= 0.0 || !double.IsFinite(interpolationFactor)) return;

		// The end angle comes from the begin angle, the direction as an int, the scaled speed and
		// the duration in ticks. For example, a factor of 0.5 at 100 rad/s passes 50 rad/s.
		this.SpindleAngle_rad = global::App.Motion.NativeMotionApi.MotionStepEndSpindleAngleRad(this.BeginSpindleAngle_rad, (int)this.SpindleDirection, this.SpindleSpeed_radds * interpolationFactor, stepDuration.Ticks);
	}
	/// <summary>
	/// スピンドル角度の [rad/s] 単位の角速度を取得します。
	/// </summary>
	public double SpindleAngleRate_radds => GetSpindleAngleRate_radds(this.SpindleDirection, this.SpindleSpeed_radds);
	/// <summary>
	/// 現時点でスピンドルが回転しているかを取得します。
	/// </summary>
	public bool IsSpindleTurning => this.SpindleAngleRate_radds != 0.0;
	/// <summary>
	/// スピンドル方向と回転速度から、スピンドルの角速度 [rad/s] を取得します。
	/// </summary>
	/// <param name="spindleDirection"></param>
	/// <param name="spindleSpeed_radds"></param>
	/// <returns></returns>
	public static double GetSpindleAngleRate_radds(SpindleDirection spindleDirection, double spindleSpeed_radds)
	{
		// Clockwise keeps the sign and CounterClockwise negates it, so 10 rad/s becomes -10. Auto
		// and any other value give 0, which makes `IsSpindleTurning` false.
		return spindleDirection switch
		{
			SpindleDirection.Clockwise => spindleSpeed_radds,
			SpindleDirection.CounterClockwise => -spindleSpeed_radds,
			_ => 0.0,
		};
	}

	#endregion

	#endregion

	/// <summary>
	/// 保持状態を全て初期化します。
	/// </summary>
	public void ResetState()
	{
		// The core resets the struct. The managed dictionary is not part of it, so it is cleared
		// here.
		global::App.Motion.CoreInterop.ActRunnerReset(ref this.state);
		this.data = null;
	}

	/// <summary>
	/// 指定したアクションを解析して、その結果を <see cref="StateActRunner"/> が保持する状態へ反映します。
	/// 反映できなければ null を、できれば <paramref name="act"/> を返します。
	/// <see cref="ActData"/> であれば、<see cref="Data"/> の値も更新されます。
	/// </summary>
	/// <param name="act"></param>
	/// <returns></returns>
	public IAct? ProcAct(IAct act)
	{
		var d = global::App.Motion.ActConverter.ToBlock(act);
		var e = global::App.Motion.CoreInterop.ActRunnerProcAct(ref this.state, in d);
		// A zero result means the act was not applied. In that case `Data` is left as it was.
		if (e == 0) return null;

		// Only an accepted `ActData` replaces the pending data; other accepted acts leave it in
		// place.
		if (((act is ActData f))) this.data = f.Data;
		return act;
	}

	#region Update

	/// <summary>
	/// ステップを開始し、実時刻と保持している <see cref="Data"/> を引数のステップへ書き込むメソッドを返します。
	/// 保持している <see cref="Data"/> は消去されます。
	/// </summary>
	internal System.Action<global::Hi.MachiningSteps.MachiningStep> CreateStepApplier()
	{
		global::App.Motion.CoreInterop.ActRunnerBeginStep(ref this.state, out var c);
		// Data is handed over only when the core reports a nonzero `StepCount`, but it is cleared
		// either way, so it never reaches a later step.
		var d = (c.StepCount != 0) ? this.data : null;
		this.data = null;

		// A zero `StepIndex` means no timecode and a zero `StepIndexTag` means no instant.
		// `StepFlags` carries the `DateTimeKind` value.
		System.TimeSpan? timecode = (c.StepIndex == 0) ? null : System.TimeSpan.FromTicks(c.StepTimeNs);
		System.DateTime? instant = (c.StepIndexTag == 0) ? null : new System.DateTime(c.StepTimeTag, (System.DateTimeKind)c.StepFlags);
		var isInterpolated = c.StepFlagsTag != 0;

		// Everything the delegate needs is captured now, so later changes to the runner do not
		// affect what it writes.
		return
			new
			(
				delegate (M.MachiningStep ms)
				{
					// The actual time is written only when a timecode exists. `Instant` may still
					// be null inside it.
					if (timecode.HasValue)
						ms.ActualTime = new M.StepActualTime() { Timecode = timecode.GetValueOrDefault(), Instant = instant, IsInterpolated = isInterpolated };
					// Entries are copied key by key through the indexer, so any key already on the
					// step is overwritten.
					if (d is not null && ms is not null) foreach (var a in d) ms[a.Key] = a.Value;
				}
			);
	}

	/// <summary>
	/// ステップを開始し、そのステップへ実時刻と <see cref="Data"/> を書き込むオブザーバーを返します (<see cref="CreateStepApplier"/>)。
	/// </summary>
	internal System.Action<global::Hi.MachiningSteps.MachiningStep> GetStepObserver() => this.CreateStepApplier();

	/// <summary>
	/// 構築されたステップの終了を確定します。終了時刻をステップの終了時刻へ進め、スピンドル角度をステップの所要時間だけ回します。
	/// </summary>
	/// <param name="endMotion">構築されたステップのモーション</param>
	/// <param name="stepDuration">ステップの所要時間</param>
	internal void CommitStepEnd(global::Hi.MachiningSteps.MachineMotionStep? endMotion, System.TimeSpan stepDuration)
	{
		this.EndTimecode = endMotion?.EndTimecode ?? (this.EndTimecode + stepDuration);
		this.BeginSpindleAngle_rad = this.SpindleAngle_rad;
		this.SpindleAngle_rad = global::App.Motion.NativeMotionApi.MotionStepEndSpindleAngleRad(this.BeginSpindleAngle_rad, (int)this.SpindleDirection, this.SpindleSpeed_radds, stepDuration.Ticks);
	}

	#endregion
}
