using System;
using System.Collections.Generic;
using System.Linq;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

/// <summary>
/// Warns once per tool section that never produced a cutting contact. A
/// "tool section" is the run of consecutive steps that select one tool id.
/// A section whose steps collided with tool parts other than the cutter warns
/// <c>Tool-NoRemoval--Collision</c> at its first such step. A section that had
/// cutting steps but no touch at all warns <c>Tool-Touch--None</c> when it
/// closes, i.e. when the next tool takes over or at <see cref="Flush"/>.
/// The two are mutually exclusive.
/// </summary>
/// <remarks>
/// No-touch warnings are held back until some step of the run has touched;
/// those still held at <see cref="Flush"/> are dropped.
/// </remarks>
public sealed class ToolSectionTouchMonitor
{
    /// <summary>Diagnostic <c>Data["MessageId"]</c> of the collision warning's catalog entry.</summary>
    public const string CollisionMessageId = "Tool-NoRemoval--Collision";

    /// <summary>Diagnostic <c>Data["MessageId"]</c> of the no-touch section catalog entry.</summary>
    public const string TouchNoneMessageId = "Tool-Touch--None";

    /// <summary>
    /// The milling body's entry in a refused cut's
    /// <see cref="MachiningStep.CollidedKeyPairs"/>.
    /// </summary>
    private static readonly string s_millingBodyKey = "AM";

    /// <summary>
    /// The tool-part entries that count as a tool collision when paired with
    /// the milling body.
    /// </summary>
    private static readonly string[] s_toolPartKeys = ["BT", "AT"];

    /// <summary>
    /// Which tool parts collided with the milling body in the given pairs.
    /// </summary>
    /// <returns>
    /// The <see cref="s_toolPartKeys"/> entries present in any of the pairs,
    /// in their declared order; an empty list when none.
    /// </returns>
    public static IReadOnlyList<string> CollidingToolPartsOf(
        IEnumerable<MachiningStep.CollidedKeyPair>? pairs)
    {
        if (pairs == null) return Array.Empty<string>();

        List<string>? hit = null;
        foreach (var key in s_toolPartKeys)
        {
            if (pairs.Any(p => (p.KeyA == s_millingBodyKey && p.KeyB == key)
                || (p.KeyB == s_millingBodyKey && p.KeyA == key)))
                (hit ??= new List<string>(2)).Add(key);
        }
        return hit ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>A closed no-touch section awaiting its warning.</summary>
    private readonly record struct PendingSection(
        int ToolId,
        int StartStep,
        ISentenceCarrier? Carrier,
        int LastStep,
        int StepCount);

    /// <summary>
    /// Per-step facts the monitor needs, built from a <see cref="MachiningStep"/>
    /// and passed to <see cref="Observe"/>.
    /// </summary>
    /// <param name="StepIndex">The step's cumulative program step index (<see cref="MachiningStep.StepIndex"/>).</param>
    /// <param name="ToolId">The step's <see cref="MachiningStep.ToolId"/>.</param>
    /// <param name="Carrier">The step's source sentence (<see cref="MachiningStep.SourceCommand"/>) — the warning's anchor.</param>
    /// <param name="IsTouched">Whether the step's milling produced a cutting contact (<see cref="MachiningStep.IsTouched"/>).</param>
    /// <param name="CollidingToolParts">
    /// Which tool parts collided with the milling body — a subsequence of
    /// <see cref="s_toolPartKeys"/>, empty when none.
    /// </param>
    /// <param name="IsRapid">Whether the step is a rapid move. A rapid step is not counted as a cutting step.</param>
    public readonly record struct Sample(
        int StepIndex,
        int ToolId,
        ISentenceCarrier? Carrier,
        bool IsTouched,
        IReadOnlyList<string> CollidingToolParts,
        bool IsRapid = false)
        : IEquatable<Sample>
    {
        /// <summary>The step's cumulative program step index (<see cref="MachiningStep.StepIndex"/>).</summary>
        public int StepIndex { get; init; } = StepIndex;

        /// <summary>The step's <see cref="MachiningStep.ToolId"/>.</summary>
        public int ToolId { get; init; } = ToolId;

        /// <summary>The step's source sentence (<see cref="MachiningStep.SourceCommand"/>) — the warning's anchor.</summary>
        public ISentenceCarrier? Carrier { get; init; } = Carrier;

        /// <summary>Whether the step's milling produced a cutting contact (<see cref="MachiningStep.IsTouched"/>).</summary>
        public bool IsTouched { get; init; } = IsTouched;

        /// <summary>
        /// Which tool parts collided with the milling body — a subsequence of
        /// <see cref="s_toolPartKeys"/>, empty when none.
        /// </summary>
        public IReadOnlyList<string> CollidingToolParts { get; init; } = CollidingToolParts;

        /// <summary>Whether the step is a rapid move. A rapid step is not counted as a cutting step.</summary>
        public bool IsRapid { get; init; } = IsRapid;
    }

    /// <summary>Projects a rendered step into the monitor's fact set.</summary>
    public static Sample SampleOf(MachiningStep step)
        => new(
            step.StepIndex,
            step.ToolId,
            step.SourceCommand,
            step.IsTouched,
            CollidingToolPartsOf(step.CollidedKeyPairs),
            step.MachineMotionStep?.IsRapid ?? false);

    // The current section's state.
    private bool _active;                    // one tool selection is in force
    private int _activeToolId;
    private int _sectionFirstIndex;          // first sample's StepIndex
    private ISentenceCarrier? _sectionFirstCarrier; // first sample's sentence
    private int _sectionLastIndex;           // last sample's StepIndex
    private int _sectionSteps;               // all its steps
    private int _cuttingSteps;               // non-rapid steps after the first
    private int _touchCount;
    private bool _warned;                    // this section already warned of a collision
    private bool _touchSeen;                 // some step since the last reset touched
    private List<PendingSection>? _await;    // no-touch sections held back

    /// <summary>Creates a monitor with no open section.</summary>
    public ToolSectionTouchMonitor() {}

    /// <summary>
    /// Observes one step: closes the open section when the tool id changes,
    /// tracks the current section's statistics, and warns — once per section —
    /// when an untouched section's step after the first collided with tool
    /// parts. The first touching step releases the held no-touch warnings.
    /// </summary>
    public void Observe(in Sample sample, IProgress<StepDiagnostic>? sink)
    {
        if (_active && sample.ToolId != _activeToolId)
            EmitPending(sink);   // the outgoing section's story first, then the next starts

        if (!_active)
        {
            _active = true;
            _activeToolId = sample.ToolId;
            _sectionFirstIndex = sample.StepIndex;
            _sectionFirstCarrier = sample.Carrier;
            _sectionSteps = 0;
            _cuttingSteps = 0;
            _touchCount = 0;
            _warned = false;
        }

        _sectionLastIndex = sample.StepIndex;
        _sectionSteps++;
        // A rapid move doesn't count as a cutting step.
        if (!sample.IsRapid && _sectionSteps > 1) _cuttingSteps++;
        if (sample.IsTouched)
        {
            _touchCount++;
            if (!_touchSeen)
            {
                _touchSeen = true;
                EmitDelays(sink);   // the held no-touch warnings
            }
        }

        if (_warned || _touchCount > 0 || _sectionSteps < 2
            || sample.CollidingToolParts == null || sample.CollidingToolParts.Count == 0)
            return;
        _warned = true;

        if (sink == null)
            return;

        var toolNum = _activeToolId;
        var steps = _sectionSteps;
        var firstIdx = _sectionFirstIndex;
        var lastIdx = sample.StepIndex;
        var parts = string.Join(App.Localization.StringTable.CachedText145(), sample.CollidingToolParts);
        Hi.Common.Messages.MessageUtil.ValidationWarningFmt(
            StepDiagnosticAnchorUtil.AnchoredToStep(sink, lastIdx, sample.Carrier),
            CollisionMessageId,
            $"[ToolCollision] {toolNum}番工具 {steps}ステップ目 ({firstIdx}～{lastIdx} サイクル目) で {parts} と衝突");
    }

    /// <summary>
    /// Closes the still-open section as if its tool selection had just ended,
    /// warning if it qualifies, then drops the no-touch warnings still held.
    /// </summary>
    public void Flush(IProgress<StepDiagnostic>? sink)
    {
        if (_active)
            EmitPending(sink);
        _await?.Clear();
    }

    /// <summary>
    /// Abandons the open section without judging it.
    /// </summary>
    public void DropOpenSection()
    {
        _active = false;
    }

    /// <summary>
    /// Back to the initial state: the open section, the touch record and the
    /// held warnings all start over.
    /// </summary>
    public void Reset()
    {
        _active = false;
        _activeToolId = 0;
        _sectionFirstIndex = 0;
        _sectionFirstCarrier = null;
        _sectionLastIndex = 0;
        _sectionSteps = 0;
        _cuttingSteps = 0;
        _touchCount = 0;
        _warned = false;
        _touchSeen = false;
        _await?.Clear();
    }

    private void EmitPending(IProgress<StepDiagnostic>? sink)
    {
        _active = false;

        // A section that touched, already warned of a collision, or never
        // cut reports nothing.
        if (_touchCount > 0 || _warned || _cuttingSteps == 0)
            return;

        var section = new PendingSection(_activeToolId, _sectionFirstIndex, _sectionFirstCarrier, _sectionLastIndex, _sectionSteps);
        if (_touchSeen)
        {
            EmitNow(sink, in section);
            return;
        }

        (_await ??= new List<PendingSection>()).Add(section);
    }

    private static void EmitNow(IProgress<StepDiagnostic>? sink, in PendingSection section)
    {
        if (sink == null)
            return;

        var toolNum = section.ToolId;
        var firstIdx = section.StartStep;
        var lastIdx = section.LastStep;
        var steps = section.StepCount;
        Hi.Common.Messages.MessageUtil.ValidationWarningFmt(
            StepDiagnosticAnchorUtil.AnchoredToStep(sink, firstIdx, section.Carrier),
            TouchNoneMessageId,
            $"[ToolTouch] {toolNum}番工具 {firstIdx}～{lastIdx} サイクル目 で 計{steps}回 加工したが 接触なし");
    }

    /// <summary>
    /// Emits the held no-touch warnings and clears them.
    /// </summary>
    private void EmitDelays(IProgress<StepDiagnostic>? sink)
    {
        if (_await == null)
            return;

        foreach (var entry in _await)
            EmitNow(sink, in entry);
        _await.Clear();
    }
}
