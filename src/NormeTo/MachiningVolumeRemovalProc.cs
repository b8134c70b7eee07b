/*
 * Performs one material-removal step at a time. It fills a native step input from the current
 * equipment, workpiece, tool and machining chain, calls a native step processor, and turns the
 * result into a StepMotionSnapshot. Equipment and workpiece service are read fresh through getter
 * delegates on each step. The native handle, cached cutter and stamp, flute Z table and
 * program-zero history persist between steps. RemoveVolume, RemoveVolumeWithState and
 * RemoveVolumeAtStep all run through MachineStepAnEquip; ClearCache and ResetForNewPlay reset the
 * persisted state, and the finalizer releases the native handle.
 */
using App.Selection;
using Hi.Cbtr;
using Hi.Common;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using TalvoVan.Topo;
using Hi.Motion.MatValves;
using Hi.NcMech.Workpieces;
using NormeTo.MachiningEquipmentUtils;
using Hi.Physics;
using Hi.Coloring;

namespace NormeTo;

/// <summary>Per-machining-operation orchestrator. Performs the material-removal work for each
/// machining step through a native step processor, routes through <see cref="ClMachiningValve"/>,
/// caches the current cutter and its flute table, records program-zero changes and
/// returns a <see cref="StepMotionSnapshot"/> for each step.</summary>
public class MachiningVolumeRemovalProc
{
	/// <summary>
	/// Invoked on every step instead of captured once, so each step sees the equipment current at
	/// call time; a null delegate yields null equipment, and every value read from it falls back to
	/// zero or null.
	/// </summary>
	private readonly Func<MachiningEquipment?> machiningEquipmentGetter;
	private readonly Func<WorkpieceService?> workpieceServiceGetter;

	private MachiningEquipment? CurrentEquipment
	{
		get
		{
			return machiningEquipmentGetter?.Invoke();
		}
	}

	private WorkpieceService? CurrentWorkpieceService
	{
		get
		{
			return workpieceServiceGetter?.Invoke();
		}
	}

	/// <summary>
	/// Its handle is given to the native processor at construction, so this valve stays tied to
	/// that processor for the object's lifetime.
	/// </summary>
	public ClMachiningValve ClMachiningValve { get; } = new ClMachiningValve();

	/// <summary>
	/// Created in the constructor; the finalizer deletes it once and zeroes it.
	/// </summary>
	private nint procHandle;
	private ICutter? CachedCutter { get; set; }
	private long CachedCutterStamp { get; set; }
	/// <summary>
	/// Static and shared by every instance, incremented through Interlocked so concurrent steps
	/// never draw the same stamp.
	/// </summary>
	private static long cutterStampCounter;
	/// <summary>
	/// Refreshed only when the native output asks for new layer heights; the same list object is
	/// handed to each snapshot until the next refresh replaces it.
	/// </summary>
	private SortedList<double, double>? FluteZToDzList { get; set; }

	/// <summary>Fires when a step runs with a cutter other than the cached one.</summary>
	public event Action<SeqPair<ICutter>>? CutterChanged;

	private Action<StepMotionSnapshot>? stepCallback;
	private Action<MachiningNative.StepInput, MachiningNative.StepOutput, double[]?>? stepCompletedHandler;

	private ProgramZeroLegs CurrentProgramZeroLegs { get; set; } = ProgramZeroLegs.Identity;
	/// <summary>
	/// Append-only here; ClearCache resets CurrentProgramZeroLegs but leaves this list as it is.
	/// </summary>
	private readonly List<ProgramZeroLegs> programZeroLegsHistory = [];

	/// <summary>The cumulative list of program-zero change markers, in order of appearance.</summary>
	internal IReadOnlyList<ProgramZeroLegs> GetProgramZeroLegsHistory()
	{
		// Returns the live list, so later appends are visible to anyone holding it.
		return programZeroLegsHistory;
	}

	public MachiningVolumeRemovalProc(
		Func<MachiningEquipment?> machiningEquipmentGetter,
		Func<WorkpieceService?> workpieceServiceGetter)
	{
		this.machiningEquipmentGetter = machiningEquipmentGetter;
		this.workpieceServiceGetter = workpieceServiceGetter;
		procHandle = MachiningNative.CreateStepProc(ClMachiningValve.GetHandle());
		// A zero handle means the native processor could not be created, and no usable object is
		// returned.
		if (procHandle == nint.Zero)
		{
			throw new OutOfMemoryException("CreateClMachiningProc failed");
		}
		// Keeps the valve reachable until the native call has taken its handle.
		GC.KeepAlive(ClMachiningValve);
	}

	~MachiningVolumeRemovalProc()
	{
		// The zero check and reset keep the native processor from being deleted twice.
		if (procHandle != nint.Zero)
		{
			MachiningNative.DeleteStepProc(procHandle);
			procHandle = nint.Zero;
		}
	}

	/// <summary>Per-step material removal with the default step configuration.</summary>
	internal StepMotionSnapshot RemoveVolume(
		bool enableSweeping,
		double stepPreferred_m,
		mat4d_t? cdnTransformWorkpieceGeomToToolRunning_Passed)
	{
		MachiningNative.StepConfig state = MachiningNative.StepConfig.CreateDefault();
		// Passes -1 as the flute pose count and true for gateStepVolumeOnly.
		return RemoveVolumeWithState(
			enableSweeping,
			stepPreferred_m,
			cdnTransformWorkpieceGeomToToolRunning_Passed,
			in state,
			-1,
			true);
	}

	/// <summary>Runs the step with the given configuration, then passes the snapshot to the step callback.</summary>
	internal StepMotionSnapshot RemoveVolumeWithState(
		bool enableSweeping,
		double stepPreferred_m,
		mat4d_t? cdnTransformWorkpieceGeomToToolRunning_Passed,
		in MachiningNative.StepConfig state,
		int flutePoseCount,
		bool gateStepVolumeOnly)
	{
		var snap = MachineStepAnEquip(
			enableSweeping, stepPreferred_m, cdnTransformWorkpieceGeomToToolRunning_Passed,
			in state, flutePoseCount, gateStepVolumeOnly);
		// The callback runs synchronously after the snapshot is built, so any exception it throws
		// reaches the caller of this method.
		GetStepCallback()?.Invoke(snap);
		return snap;
	}

	internal Action<StepMotionSnapshot>? GetStepCallback()
	{
		return stepCallback;
	}

	internal void SetStepCallback(Action<StepMotionSnapshot>? callback)
	{
		stepCallback = callback;
	}

	/// <summary>Reports each step's native input, output and layer heights after the native call.</summary>
	internal Action<MachiningNative.StepInput, MachiningNative.StepOutput, double[]?>? GetStepCompletedHandler()
	{
		return stepCompletedHandler;
	}

	/// <summary>
	/// This overload sets the step-completed handler, not the snapshot callback; the argument's
	/// delegate type picks which one is set.
	/// </summary>
	internal void SetStepCallback(Action<MachiningNative.StepInput, MachiningNative.StepOutput, double[]?>? handler)
	{
		stepCompletedHandler = handler;
	}

	/// <summary>The core body shared by the step entries.</summary>
	private StepMotionSnapshot MachineStepAnEquip(
		bool enableSweeping,
		double stepPreferred_m,
		mat4d_t? cdnTransformWorkpieceGeomToToolRunning_Passed,
		in MachiningNative.StepConfig state,
		int flutePoseCount,
		bool gateStepVolumeOnly)
	{
		// Every lookup is null-tolerant, so a missing equipment, workpiece or tool still reaches
		// the native call with zero IDs and flags.
		var equip = CurrentEquipment;
		var wp = equip?.Workpiece;
		var wps = CurrentWorkpieceService;
		var machiningTool = equip?.MachiningTool;
		var cutter = machiningTool?.Cutter;
		var chain = equip?.GetMachiningChain();
		var topoCores = chain?.McTransformers;

		var geomAnchor = wp?.GeomAnchor;
		var progAnchor = wp?.ProgramZeroAnchor;
		var toolTip = machiningTool?.ToolTip;

		MachiningNative.StepInput stepInput = default;
		stepInput.TimeA = equip?.Asmb?.GetId() ?? 0L;
		stepInput.TimeB = wp?.Asmb?.GetId() ?? 0L;
		stepInput.TimeC = geomAnchor?.GetId() ?? 0L;
		stepInput.TimeD = progAnchor?.GetId() ?? 0L;
		stepInput.TimeE = toolTip?.GetId() ?? 0L;
		int topoCount = topoCores?.Length ?? 0;
		// Marks is a fixed six-slot struct, so a chain with more cores could not be encoded.
		if (topoCount > 6)
		{
			throw new InvalidOperationException(
				$"MachiningVolumeRemovalProc: chain has {topoCount} topo cores, exceeds the maximum of 6.");
		}

		for (int c = 0; c < topoCount; c++)
		{
			// Each slot holds the ID of that core's active branch, or 0 when it has none.
			Span<long> marks = UnsafeSpans.AsSpan<MachiningNative.LongArray6, long>(ref stepInput.Marks, 6);
			marks[c] = TransformerCodec.GetActiveBranch(topoCores![c])?.GetId() ?? 0L;
		}

		stepInput.ToolIndex = topoCount;
		stepInput.Config = state;
		// -1 marks a missing chain; an empty chain gives 0.
		stepInput.Config.Index = topoCores == null ? -1 : topoCount;
		stepInput.Step = flutePoseCount;
		stepInput.Revision = gateStepVolumeOnly ? 1 : 0;
		stepInput.InputIntA = cutter is MillingCutter ? 1 : 0;
		stepInput.InputIntB = cutter?.IsSpinningCutter == true ? 1 : 0;
		stepInput.Speed = stepPreferred_m;
		// A new stamp is issued whenever the cutter differs from the cached one.
		stepInput.Stamp = cutter == CachedCutter ? CachedCutterStamp : Interlocked.Increment(ref cutterStampCounter);
		// Without a passed transform, Phase and Pose keep their default values.
		if (cdnTransformWorkpieceGeomToToolRunning_Passed.HasValue)
		{
			stepInput.Phase = 1;
			stepInput.Pose = cdnTransformWorkpieceGeomToToolRunning_Passed.Value;
		}

		MachiningNative.Step(procHandle, in stepInput, out MachiningNative.StepOutput result);
		// Keeps every object whose handle or data the native call may use reachable until the call
		// has returned.
		GC.KeepAlive(this);
		GC.KeepAlive(ClMachiningValve);
		GC.KeepAlive(equip);
		GC.KeepAlive(wp);
		GC.KeepAlive(machiningTool);
		GC.KeepAlive(chain);
		GC.KeepAlive(topoCores);

		// Record the program-zero change marker of this step.
		if (result.OutIntG != 0)
		{
			// OutIntH picks between the native matrix pair and identity legs.
			ProgramZeroLegs legs = result.OutIntH != 0
				? new ProgramZeroLegs(result.Matrix, result.InverseMatrix)
				: ProgramZeroLegs.Identity;
			programZeroLegsHistory.Add(legs);
			// The native index must equal the new last position. For example, after a third append
			// Count is 3, so Mode must be 2; otherwise a step was skipped or repeated.
			if (result.ConfigOut.Mode != programZeroLegsHistory.Count - 1)
			{
				throw new InvalidOperationException(
					$"ProgramZeroLegs trajectory append-index mismatch: history index = " +
					$"{result.ConfigOut.Mode} but history count = {programZeroLegsHistory.Count} " +
					$"(expected index = Count - 1 = {programZeroLegsHistory.Count - 1}). " +
					$"This indicates a skip / duplicate in the step-advance chain.");
			}

			CurrentProgramZeroLegs = legs;
		}

		ProgramZeroLegs stepPzLegs;
		// Steps without a marker reuse the legs of the last marker, or identity after ClearCache.
		stepPzLegs = CurrentProgramZeroLegs;

		double[]? layerHeights = null;
		if (result.OutIntI != 0)
		{
			// A non-milling cutter or a missing profile yields an empty height array, not null.
			layerHeights =
				MillingEngagementUtil.GetLayerHeights((cutter as MillingCutter)?.ShaperProfile?.GetZrList())?.ToArray() ??
				Array.Empty<double>();
			MachiningNative.SetFluteZ(procHandle, layerHeights, layerHeights.Length);
			FluteZToDzList = MachiningNative.GetFluteZTable(procHandle);
			GC.KeepAlive(this);
			// Takes the old cutter before overwriting it, so the event receives the previous
			// cutter, null after a cache clear, together with the new one.
			var oc = CachedCutter;
			CachedCutter = cutter;
			CachedCutterStamp = stepInput.Stamp;
			CutterChanged?.Invoke(new SeqPair<ICutter>(oc!, cutter!));
		}

		// layerHeights is null unless this step refreshed the flute table.
		GetStepCompletedHandler()?.Invoke(stepInput, result, layerHeights);

		double[]? mcValues = null;
		if (result.ConfigOut.Index >= 0)
		{
			// For each core whose mark was 0, fills its bound slot with the core's own Step, or
			// NaN when the core entry is null.
			for (int k = 0; k < topoCount; k++)
			{
				if (UnsafeSpans.AsSpan<MachiningNative.LongArray6, long>(ref stepInput.Marks, 6)[k] == 0L)
				{
					Span<double> bounds = UnsafeSpans.AsSpan<MachiningNative.DoubleArray6, double>(ref result.ConfigOut.Bounds, 6);
					bounds[k] = topoCores![k]?.Step ?? double.NaN;
				}
			}

			// Copies only the first ConfigOut.Index bounds into the managed array.
			mcValues = new double[result.ConfigOut.Index];
			for (int i = 0; i < mcValues.Length; i++)
			{
				mcValues[i] = UnsafeSpans.AsSpan<MachiningNative.DoubleArray6, double>(ref result.ConfigOut.Bounds, 6)[i];
			}
		}

		bool hasCl = result.OutIntA != 0;
		bool hasSeq = result.OutIntB != 0;

		var snapshot = new StepMotionSnapshot(
			GeomCl: hasCl ? result.PointA : null,
			ProgramCl: hasCl ? result.PointB : null,
			Seq: hasSeq ? new SeqPair<mat4d_t>(result.ConfigOut.Transform, result.ConfigOut.InverseTransform) : null,
			McValues: mcValues,
			EnableSweeping: enableSweeping,
			MachiningTool: machiningTool,
			WorkpieceService: wps,
			AmbientTemperature_K: equip?.AmbientTemperature_K ?? double.NaN,
			CoolantHeatCondition: equip?.CoolantHeatCondition,
			FluteZToDzList: FluteZToDzList,
			PreTipPose: result.OutIntF != 0 ? result.PointC : null,
			ProgramZeroLegs: stepPzLegs,
			ToolTipUnreachable: result.OutIntC != 0,
			ProgramZeroUnreachable: result.OutIntD != 0,
			CutterLocationNotFinite: result.OutIntE != 0,
			CdnTransformWorkpieceGeomToToolRunning: hasSeq ? result.SegmentOut.MatA : null)
		{
			ProgramZeroLegsIndex = result.ConfigOut.Mode,
		};
		// Stores the raw native config and segment on the snapshot for internal readers; the
		// segment is stored only when a pose pair was returned.
		snapshot.SetNativeState(result.ConfigOut);
		snapshot.SetNativeTransform(hasSeq ? result.SegmentOut : null);
		return snapshot;
	}

	/// <summary>Wrapper around the per-step boundary helper.</summary>
	public static GeomBoolCache? StepGetGeomBoolCache(
		ICutter? cutter,
		double stepPreferredCubeWidth,
		SeqPair<mat4d_t>? seq,
		bool enableSweeping,
		bool? isFluteTouchingWorkpiece)
	{
		GeomBoolCache? geomBoolCache;
		if (seq != null && cutter != null)
		{
			// The thickness is 1% of the cube width, with a floor of 1E-4. For example, width
			// 0.005 gives 0.00005, raised to 0.0001; width 0.1 gives 0.001.
			double thickness = Math.Max(stepPreferredCubeWidth * 0.01, 1E-4);
			if (enableSweeping)
			{
				// Only an explicit false skips the sweep; null and true both sweep the cutter from
				// the previous to the current pose.
				if (isFluteTouchingWorkpiece == false)
				{
					geomBoolCache = new GeomBoolCache(GeomBoolCacheEnum.MotionState)
					{
						CachedTris = null,
						PreferredCubeWidth = stepPreferredCubeWidth,
					};
				}
				else
				{
					geomBoolCache = new GeomBoolCache(GeomBoolCacheEnum.MotionState)
					{
						CachedTris = cutter.GetSweptable(thickness)?.Sweep(seq.pre, seq.cur),
						PreferredCubeWidth = stepPreferredCubeWidth,
					};
				}
			}
			else
			{
				// When sweeping is off, the order of preference is a convex stick at the current
				// pose, then no triangles for an APT profile when a cloud token provider is set,
				// then the cutter swept in place at the current pose.
				var convex = (cutter as IGetInitStickConvex)?.GetInitStickConvex();
				if (convex != null)
				{
					geomBoolCache = new GeomBoolCache(GeomBoolCacheEnum.MachiningTool)
					{
						InitStickConvex = convex,
						ConvexTransformation = seq.cur,
						PreferredCubeWidth = stepPreferredCubeWidth,
					};
				}
				else if (InitStickConvex.CloudTokenProvider != null
					&& cutter is MillingCutter mc
					&& mc.ShaperProfile is AptProfile ap
					&& !ap.RefusesGeometry)
				{
					geomBoolCache = new GeomBoolCache(GeomBoolCacheEnum.MotionState)
					{
						CachedTris = null,
						PreferredCubeWidth = stepPreferredCubeWidth,
					};
				}
				else
				{
					geomBoolCache = new GeomBoolCache(GeomBoolCacheEnum.MotionState)
					{
						CachedTris = cutter.GetSweptable(thickness)?.Sweep(seq.cur, thickness),
						PreferredCubeWidth = stepPreferredCubeWidth,
					};
				}
			}
		}
		else
		{
			// Without both a pose pair and a cutter, no cache is built.
			geomBoolCache = null;
		}

		return geomBoolCache;
	}

	/// <summary>Adds a position with the undetermined color to the strip and attaches it to the workpiece's meshed geometry.</summary>
	public static ClStripPos StepAssignDummyAttach(
		WorkpieceService? workpieceService,
		ClStrip clStrip,
		dvec3d_t? programCl)
	{
		// The position is colored undetermined purple, and it is attached only when a service and
		// its meshed geometry are available.
		ClStripPos pos = clStrip.Add(new RgbSeed(ColorUtil.UndeterminedPurple), programCl);
		workpieceService?.GetOrBuildMeshedGeom(CancellationToken.None, null)?.UpdateAttach(pos);
		return pos;
	}

	internal void ResetNativeState()
	{
		// Touches only the native processor; the cached cutter, flute table and program-zero state
		// stay as they are.
		MachiningNative.BreakTravelledPath(procHandle);
		GC.KeepAlive(this);
	}

	/// <summary>Clears the native step cache and the cached cutter, flute table and program-zero state.</summary>
	public void ClearCache()
	{
		MachiningNative.ClearStepProc(procHandle);
		GC.KeepAlive(this);
		GC.KeepAlive(ClMachiningValve);
		// Clearing the cached cutter forces the next step to draw a new stamp.
		CachedCutter = null;
		CachedCutterStamp = 0L;
		FluteZToDzList = null;
		CurrentProgramZeroLegs = ProgramZeroLegs.Identity;
	}

	/// <summary>Clears the caches and resets the remembered turn of <see cref="ClMachiningValve"/>.</summary>
	public void ResetForNewPlay()
	{
		// Caches are cleared before the valve's remembered turn is reset.
		ClearCache();
		ClMachiningValve.ResetRememberedTurn();
	}

	internal void RemoveVolumeAtStep(double stepPreferred_m, long stepValue)
	{
		MachiningNative.StepConfig state = MachiningNative.StepConfig.CreateDefault();
		// The step value goes into LongSlot1 of a default config.
		state.LongSlot1 = stepValue;
		// Runs without sweeping or a passed pose and discards the snapshot; the snapshot callback
		// is not called, though the step-completed handler still runs.
		MachineStepAnEquip(false, stepPreferred_m, null, in state, -1, true);
	}

	public record StepMotionSnapshot(
		dvec3d_t? GeomCl,
		dvec3d_t? ProgramCl,
		SeqPair<mat4d_t>? Seq,
		double[]? McValues,
		bool EnableSweeping,
		IMachiningTool? MachiningTool,
		WorkpieceService? WorkpieceService,
		double AmbientTemperature_K,
		CoolantHeatCondition? CoolantHeatCondition,
		SortedList<double, double>? FluteZToDzList,
		dvec3d_t? PreTipPose,
		ProgramZeroLegs ProgramZeroLegs,
		bool ToolTipUnreachable = false,
		bool ProgramZeroUnreachable = false,
		bool CutterLocationNotFinite = false,
		mat4d_t? CdnTransformWorkpieceGeomToToolRunning = null)
	{
		public Workpiece? Workpiece
		{
			get
			{
				return WorkpieceService?.Workpiece;
			}
		}

		private MachiningNative.StepConfig nativeState;
		private MachiningNative.StepSegment? nativeTransform;

		internal MachiningNative.StepConfig GetNativeState()
		{
			return nativeState;
		}

		internal void SetNativeState(MachiningNative.StepConfig value)
		{
			nativeState = value;
		}

		internal MachiningNative.StepSegment? GetNativeTransform()
		{
			return nativeTransform;
		}

		internal void SetNativeTransform(MachiningNative.StepSegment? value)
		{
			nativeTransform = value;
		}

		/// <summary>
		/// Set from the native history index after construction; -1 stays for snapshots built
		/// elsewhere without it.
		/// </summary>
		public int ProgramZeroLegsIndex { get; init; } = -1;
	}
}
