using System;
using System.Collections.Generic;

namespace Hi.MachiningProcs;

/// <summary>
/// Per-step record of three proc-wide switches — collision detection, the CSV-program switch and
/// the physics requirement — and of the detection results. Each is recorded as a list of change
/// points (the step index from which its value holds).
/// </summary>
public sealed class PlayedUnderTable
{
    private readonly object _lock = new();
    private readonly ChangeLog _detection = new();
    private readonly ChangeLog _playingMode = new();
    private readonly ChangeLog _physics = new();
    private readonly ChangeLog _detectionResults = new();

    /// <summary>
    /// Records the switch states in effect for the step.
    /// </summary>
    public void Observe(int stepIndex, bool collisionDetection, bool csvProgram, bool physics)
    {
        lock (_lock)
        {
            _detection.Record(stepIndex, collisionDetection);
            _playingMode.Record(stepIndex, csvProgram);
            _physics.Record(stepIndex, physics);
        }
    }

    /// <summary>
    /// Records whether the detection result at the step was refused.
    /// </summary>
    public void ObserveDetectionResult(int stepIndex, bool refused)
    {
        lock (_lock)
        {
            _detectionResults.Record(stepIndex, refused);
        }
    }

    /// <summary>
    /// Discards everything observed.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _detection.Clear();
            _playingMode.Clear();
            _physics.Clear();
            _detectionResults.Clear();
        }
    }

    /// <summary>
    /// Cap on the change points kept per switch; past it the switch stops recording and is
    /// read as saturated.
    /// </summary>
    public const int MaxChangePoints = 4096;

    /// <summary>
    /// Reads, for each switch, the step ranges below <paramref name="stepCount"/> that hold the
    /// value of interest, together with its saturation and the values it has seen.
    /// </summary>
    public PlayedUnderRanges ReadRanges(int stepCount)
    {
        lock (_lock)
        {
            var detectionFreshnessStep = _detection.changePoints.Count > 0 ? _detection.changePoints[0].StepIndex : stepCount;
            return new PlayedUnderRanges(
                _detection.GetRanges(false, stepCount), _detection.saturated, _detection.sawFalse,
                _playingMode.GetRanges(true, stepCount), _playingMode.saturated, _playingMode.sawTrue,
                detectionFreshnessStep,
                _physics.GetRanges(false, stepCount), _physics.saturated, _physics.sawFalse, _physics.sawTrue,
                _detectionResults.GetRanges(true, stepCount), _detectionResults.saturated, _detectionResults.sawTrue);
        }
    }

    /// <summary>
    /// One recorded change of a switch: the step index where its value becomes
    /// <paramref name="Value"/>, from that step onward.
    /// </summary>
    public readonly record struct ChangePoint(int StepIndex, bool Value);

    /// <summary>
    /// Change points of one switch, with whether each value was ever observed. Once it holds
    /// more than <see cref="MaxChangePoints"/> records the log saturates and stops recording.
    /// </summary>
    private sealed class ChangeLog
    {
        public bool saturated;
        public bool sawTrue;
        public bool sawFalse;
        public readonly List<ChangePoint> changePoints = [];

        public void Record(int stepIndex, bool value)
        {
            if (value)
            {
                sawTrue = true;
            }
            else
            {
                sawFalse = true;
            }
            if (saturated)
            {
                return;
            }
            if (changePoints.Count == 0)
            {
                changePoints.Add(new ChangePoint(stepIndex, value));
                return;
            }
            var last = changePoints[^1];
            if (last.StepIndex == stepIndex)
            {
                // A second observation at the same step supersedes the first, and drops the
                // change point when it restores the previous value.
                if (changePoints.Count > 1 && changePoints[^2].Value == value)
                {
                    changePoints.RemoveAt(changePoints.Count - 1);
                }
                else
                {
                    changePoints[^1] = new ChangePoint(stepIndex, value);
                }
                return;
            }
            if (last.Value == value)
            {
                return;
            }
            if (changePoints.Count > MaxChangePoints)
            {
                saturated = true;
                return;
            }
            changePoints.Add(new ChangePoint(stepIndex, value));
        }

        public void Clear()
        {
            changePoints.Clear();
            saturated = false;
            sawTrue = false;
            sawFalse = false;
        }

        // The step ranges, clamped below stepCount, over which the switch holds the given value;
        // empty once saturated.
        public List<(int, int)> GetRanges(bool value, int stepCount)
        {
            var ranges = new List<(int, int)>();
            if (saturated)
            {
                return ranges;
            }
            for (var i = 0; i < changePoints.Count; i++)
            {
                if (changePoints[i].Value != value)
                {
                    continue;
                }
                var first = Math.Max(changePoints[i].StepIndex, 0);
                var last = Math.Min(i + 1 < changePoints.Count ? changePoints[i + 1].StepIndex - 1 : stepCount - 1, stepCount - 1);
                if (last >= first)
                {
                    ranges.Add((first, last));
                }
            }
            return ranges;
        }
    }
}
