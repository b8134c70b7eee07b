using System.Collections.Generic;
using System.Linq;
using NormeTo;
using Hi.MachiningSteps;
using Hi.MillingForces;

namespace Hi.MachiningProcs;

/// <summary>
/// Incremental counts over a strip's simulated steps: the touched steps with a flute envelope,
/// those of them carrying a milling force brief, and, per tool, the touched steps whose brief
/// carries an evaluated or a never-evaluated (NaN) stress ratio.
/// </summary>
public sealed class PhysicsNoneMonitor
{
    private readonly object _lock = new();
    private readonly Dictionary<int, int> _neverEvaluatedStressRatioCounts = [];
    private readonly Dictionary<int, int> _stressRatioCarryingCounts = [];
    private int _touchedStepsWithFluteEnvelope;
    private int _touchedStepsWithCarriedBrief;

    /// <summary>
    /// The per-step inputs the monitor counts.
    /// </summary>
    public readonly record struct Sample(
        int ToolId, bool IsTouched, bool HasFluteEnvelope, bool HasMillingForceBrief, double? StressRatio);

    /// <summary>
    /// Reads the counted per-step inputs off a step's current state. <paramref name="tool"/> must
    /// be the tool the step is simulated with.
    /// </summary>
    public static Sample SampleOf(MachiningStep step, IMachiningTool tool, MillingForceBrief? brief) =>
        new(step.ToolId, step.IsTouched, MachiningParallelProc.HasStepFluteEnvelope(tool),
            step.HasMillingForceBrief, brief?.StressRatio);

    /// <summary>
    /// Number of counted touched steps with a flute envelope.
    /// </summary>
    public int TouchedStepsWithFluteEnvelope
    {
        get { lock (_lock) return _touchedStepsWithFluteEnvelope; }
    }

    /// <summary>
    /// Whether any counted touched step with a flute envelope carries a milling force brief.
    /// </summary>
    public bool AnyTouchedStepWithResult
    {
        get { lock (_lock) return _touchedStepsWithCarriedBrief > 0; }
    }

    /// <summary>
    /// Tool ids, ascending, that have counted touched steps whose stress ratio was never
    /// evaluated (NaN) and none carrying an evaluated one.
    /// </summary>
    public List<int> ToolsWhoseStressRatioWasNeverEvaluated
    {
        get
        {
            lock (_lock) return _neverEvaluatedStressRatioCounts
                .Where(kv => kv.Value > 0 && (!_stressRatioCarryingCounts.TryGetValue(kv.Key, out var carrying) || carrying <= 0))
                .Select(kv => kv.Key)
                .OrderBy(x => x)
                .ToList();
        }
    }

    /// <summary>
    /// Counts a step observed; an untouched step changes nothing.
    /// </summary>
    public void Observe(in Sample sample)
    {
        lock (_lock) Apply(sample, +1);
    }

    /// <summary>
    /// Counts an observed step retracted — see <see cref="Observe"/>.
    /// </summary>
    public void Retract(in Sample sample)
    {
        lock (_lock) Apply(sample, -1);
    }

    /// <summary>
    /// Counts <paramref name="observed"/>'s step retracted and <paramref name="rewritten"/>'s
    /// observed, atomically with respect to readers.
    /// </summary>
    public void Replace(in Sample observed, in Sample rewritten)
    {
        lock (_lock)
        {
            Apply(observed, -1);
            Apply(rewritten, +1);
        }
    }

    private void Apply(in Sample sample, int direction)
    {
        if (!sample.IsTouched)
        {
            return;
        }

        if (sample.HasFluteEnvelope)
        {
            _touchedStepsWithFluteEnvelope += direction;
            if (sample.HasMillingForceBrief)
            {
                _touchedStepsWithCarriedBrief += direction;
            }
        }

        // Only a step with a brief and a known stress ratio counts toward the stress-ratio maps.
        if (!sample.HasMillingForceBrief || sample.StressRatio is not { } ratio)
        {
            return;
        }

        // A NaN ratio counts as never evaluated.
        var counts = double.IsNaN(ratio) ? _neverEvaluatedStressRatioCounts : _stressRatioCarryingCounts;
        counts[sample.ToolId] = (counts.TryGetValue(sample.ToolId, out var count) ? count : 0) + direction;
    }

    /// <summary>
    /// Discards everything counted.
    /// </summary>
    public void Reset()
    {
        lock (_lock) ResetCore();
    }

    private void ResetCore()
    {
        _touchedStepsWithFluteEnvelope = 0;
        _touchedStepsWithCarriedBrief = 0;
        _neverEvaluatedStressRatioCounts.Clear();
        _stressRatioCarryingCounts.Clear();
    }
}
