/*
 * Tracks machine state while a stream of acts is replayed. ProcAct folds each IAct into feedrate,
 * spindle speed and direction, tool, coolant, program time and spindle angle, and returns null for
 * feedrate, direction or speed acts that would not change the current value, so callers can drop
 * them. The nullable backing fields let the first such act after construction pass. ResetState
 * writes zero and Off instead, so after a reset an act that repeats those values is dropped.
 * Pending ActualTime and Data are handed to a machining step through
 * GetFilterMachiningStepUpdateDataDelegate, which clears them.
 */
using Hi.Geom;
using Hi.MachiningSteps;

namespace DrameLio.Acts;

public class ActStateRunner
{
    public  TimeSpan ProgramTime { get; set; }
    public  TimeSpan? ActualTime { get; set; }
    public  Dictionary<string, object>? Data { get; set; }
    double? _feedrate_mmds;

    /// <summary>
    /// (实际)进给速度
    /// </summary>
    public double Feedrate_mmds
    {
        get => _feedrate_mmds ?? 0;
        set => _feedrate_mmds = value;
    }

    public double Feedrate_mmdmin
    {
        get => MathUtil.Convert_mmds_To_mmdmin(Feedrate_mmds);
        set => Feedrate_mmds = MathUtil.Convert_mmdmin_To_mmds(value);
    }

    double? _spindleSpeed_radds;

    /// <summary>
    /// 主轴转速，平坦角速度
    /// </summary>
    public double SpindleSpeed_radds
    {
        get => _spindleSpeed_radds ?? 0;
        set => _spindleSpeed_radds = value;
    }

    public double SpindleSpeed_rpm
    {
        get => MathUtil.Convert_radds_To_rpm(SpindleSpeed_radds);
        set => SpindleSpeed_radds = MathUtil.Convert_rpm_To_radds(value);
    }

    public double SpindleAngle_rad { get; set; }

    public double SpindleAngle_deg
    {
        get => MathUtil.ToDeg(SpindleAngle_rad);
        set => SpindleAngle_rad = MathUtil.ToRad(value);
    }

    SpindleDirection? _spindleDirection;

    public SpindleDirection SpindleDirection
    {
        get => _spindleDirection ?? SpindleDirection.Off;
        set => _spindleDirection = value;
    }


    public void ResetState()
    {
        ProgramTime = TimeSpan.Zero;
        ActualTime = null;
        Data = null;

        Feedrate_mmds = 0;
        SpindleSpeed_radds = 0;
        SpindleDirection = SpindleDirection.Off;
        _prevFeedActRapid = null;
        ToolId = 0;
        SpindleAngle_deg = 0;
        IsCoolantOn = false;
    }

    /// <summary>
    /// Whether the last feedrate act was a rapid. A rapid that repeats a rapid's feedrate is
    /// redundant, but a rapid that follows a feed move at the same value is still kept.
    /// </summary>
    bool? _prevFeedActRapid;

    /// <summary>
    /// Returns true when the act changes state. Non-rapid acts are compared on value alone, so
    /// after a rapid at 500 mm/s a feed act at 500 mm/s is dropped, though it still marks the state
    /// as non-rapid.
    /// </summary>
    static bool SetFeedrateState(ActFeedrate act, ref double? feedrate_mmds, ref bool? prevFeedActRapid)
    {
        if (act is ActRapid rapid)
        {
            if (prevFeedActRapid is true && feedrate_mmds == rapid.CommandedClFeedrate_mmds)
                return false;

            prevFeedActRapid = true;
            feedrate_mmds = rapid.CommandedClFeedrate_mmds;
        }
        else
        {
            if (feedrate_mmds == act.CommandedClFeedrate_mmds)
            {
                prevFeedActRapid = false;
                return false;
            }

            prevFeedActRapid = false;
            feedrate_mmds = act.CommandedClFeedrate_mmds;
        }

        return true;
    }

    static bool SetSpindleDirectionState(ActSpindleDirection act, ref SpindleDirection? spindleDirection)
    {
        if (spindleDirection == act.SpindleDirection)
            return false;
        spindleDirection = act.SpindleDirection;
        return true;
    }

    static bool SetSpindleSpeedState(ActSpindleSpeed act, ref double? spindleSpeed_radds)
    {
        if (spindleSpeed_radds == act.SpindleSpeed_radds)
            return false;
        spindleSpeed_radds = act.SpindleSpeed_radds;
        return true;
    }

    public int ToolId { get; set; }
    public bool IsCoolantOn { get; set; }

    public IAct? ProcAct(IAct act)
    {
        // Each check runs only for its own act type, and a rejected act returns null before tool,
        // time, coolant or data are touched.
        if (act is ActFeedrate actFeedrate && !SetFeedrateState(actFeedrate, ref _feedrate_mmds, ref _prevFeedActRapid))
            return null;
        if (act is ActSpindleDirection actSpindleDirection &&
            !SetSpindleDirectionState(actSpindleDirection, ref _spindleDirection))
            return null;
        if (act is ActSpindleSpeed actSpindleSpeed && !SetSpindleSpeedState(actSpindleSpeed, ref _spindleSpeed_radds))
            return null;
        if (act is IActTooling tooling)
            ToolId = tooling.ToolId;

        if (act is IActDuration duration)
        {
            ProgramTime += duration.ActDuration;
            // The spindle angle advances by elapsed seconds times the current speed and is then
            // wrapped with Cycle2Pi_rad; 0.5 s at 10 rad/s adds 5 rad.
            SpindleAngle_rad = MathUtil.Cycle2Pi_rad(SpindleAngle_rad + duration.ActDuration.TotalSeconds * SpindleSpeed_radds);
        }

        // Because of the else, an act that is both ActActualTime and ActData only updates
        // ActualTime.
        if (act is ActActualTime actActualTime)
        {
            ActualTime = actActualTime.ActualTime;
        }
        else if (act is ActData actData)
        {
            Data = actData.Data;
        }

        if (act is ActCooling actCooling)
            IsCoolantOn = actCooling.IsOn;

        return act;
    }


    /// <summary>
    /// Snapshots Data and ActualTime into the returned delegate and then clears them on the runner,
    /// so a later call gets nulls unless new acts set them again. The delegate overwrites the
    /// step's ActualTime, with null when none was captured, and copies data entries into the step's
    /// flex dictionary when one exists.
    /// </summary>
    internal Action<MachiningStep> GetFilterMachiningStepUpdateDataDelegate()
    {
        Dictionary<string, object>? dataToAdd = Data;
        TimeSpan? actualTime  = ActualTime;
        Action<MachiningStep> R = m =>
        {
            m.ActualTime = actualTime is { } t ? new StepActualTime { Timecode = t } : null;
            if (dataToAdd is not null)
            {
                var dict = m.CallFlexDictionary<object>();

                if (dict is not null)
                    foreach (var kv in dataToAdd)
                        dict.Add(kv.Key, kv.Value);
            }
        };

        ActualTime = null;
        Data = null;

        return R;
    }
}
