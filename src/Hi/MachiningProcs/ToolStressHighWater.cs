using System;
using System.Collections.Generic;
using System.Threading;
using NormeTo;
using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

/// <summary>
/// Each tool's peak cutting stress over a run — the max
/// <see cref="StepPhysicsChannelReader.StressRatio"/> among the touched steps
/// with milling force whose <see cref="MachiningStep.MachineMotionStep"/>
/// carries the tool. <see cref="Observe"/> is single-producer while
/// <see cref="Marks"/> may be read from any thread.
/// </summary>
public sealed class ToolStressHighWater
{
    /// <summary>One tool's peak stress — the ratio and the machining tool it was
    /// cut with (see <see cref="BreakageProbability_percent"/>).</summary>
    public readonly record struct Mark(int ToolId, double StressRatio, IMachiningTool Tool)
    {
        public double BreakageProbability_percent
            => 100.0
             * Physics.BreakageProbability.OfStressRatio(
                 StressRatio,
                 (Tool?.Cutter as Hi.Milling.Cutters.MillingCutter)?.BeamMaterial);
    }

    /// <summary>
    /// Every observed tool's current peak, ascending by
    /// <see cref="Mark.ToolId"/>; never null.
    /// </summary>
    public IReadOnlyList<Mark> Marks => Volatile.Read(ref _marks);

    private Mark[] _marks = [];

    /// <summary>
    /// The step's peak, or null when the step has no motion, no milling force
    /// or no touch.
    /// </summary>
    /// <param name="reader">Required.</param>
    /// <exception cref="ArgumentNullException"><paramref name="reader"/> is null.</exception>
    public static Mark? MarkOf(MachiningStep step, StepPhysicsChannelReader reader)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));

        var motion = step?.MachineMotionStep;
        if (motion == null || !step!.HasMillingForceBrief || !step.IsTouched) return null;

        return new Mark(motion.ToolId, reader.StressRatio(step), reader.ToolOf(step));
    }

    /// <summary>Folds one mark into the board (keeps it when not higher).</summary>
    public void Observe(in Mark mark)
    {
        Volatile.Write(ref _marks, Fold(_marks, in mark));
    }

    /// <summary>
    /// Rebuilds the board from a fold of every existing step. Steps without a
    /// mark contribute nothing.
    /// </summary>
    public void Refold(int count, Func<int, Mark?> markAt)
    {
        if (markAt == null) throw new ArgumentNullException(nameof(markAt));

        var marks = Array.Empty<Mark>();
        for (int i = 0; i < count; i++)
        {
            var step = markAt(i);
            if (step != null) marks = Fold(marks, step.Value);
        }
        Volatile.Write(ref _marks, marks);
    }

    /// <summary>
    /// Drops everything. The published array is replaced so an in-flight
    /// reader keeps its consistent snapshot.
    /// </summary>
    public void Reset()
    {
        Volatile.Write(ref _marks, Array.Empty<Mark>());
    }

    private static Mark[] Fold(Mark[] marks, in Mark mark)
    {
        // A NaN ratio keeps the existing entries.
        if (double.IsNaN(mark.StressRatio)) return marks;

        // ToolId-keyed, kept ascending by ToolId.
        int lo = 0, hi = marks.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (marks[mid].ToolId == mark.ToolId)
            {
                // Same tool: keep the higher stress and the tool it was
                // measured with.
                if (mark.StressRatio <= marks[mid].StressRatio) return marks;
                var updated = (Mark[])marks.Clone();
                updated[mid] = mark;
                return updated;
            }
            if (marks[mid].ToolId < mark.ToolId) lo = mid + 1;
            else hi = mid - 1;
        }

        // New tool (lo is its ascending position): one already-published array
        // in, one fresh array out.
        var grown = new Mark[marks.Length + 1];
        Array.Copy(marks, grown, lo);
        grown[lo] = mark;
        Array.Copy(marks, lo, grown, lo + 1, marks.Length - lo);
        return grown;
    }
}
