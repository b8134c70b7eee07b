using System;
using System.Collections.Generic;
using System.Linq;
using NormeTo;
using Hi.NcMech.Workpieces;

namespace Hi.MachiningProcs;

/// <summary>
/// Record of the physics-relevant fingerprints of the tools, the workpiece and the environment,
/// captured as steps are simulated. Guarded by its own lock.
/// </summary>
public sealed class PhysicsInputFingerprintTable
{
    private readonly object _lock = new();
    private readonly Dictionary<int, List<ToolPhysicsFingerprint>> _tools = [];
    private readonly List<WorkpiecePhysicsFingerprint> _workpieces = [];
    private readonly List<EnvironmentPhysicsFingerprint> _environments = [];
    private readonly SortedSet<int> _staleChainStarts = [];
    private int _recordedFromStepIndex;

    /// <summary>
    /// The step index from which this table records. <see cref="Clear"/> resets it to <c>0</c>;
    /// <see cref="BeginRecordAt"/> sets it.
    /// </summary>
    public int RecordedFromStepIndex
    {
        get { lock (_lock) return _recordedFromStepIndex; }
    }

    /// <summary>
    /// Begins recording at <paramref name="stripStepCount"/>, clamped to zero.
    /// </summary>
    public void BeginRecordAt(int stripStepCount)
    {
        lock (_lock) _recordedFromStepIndex = Math.Max(0, stripStepCount);
    }

    /// <summary>
    /// Every tool recorded so far, by tool id — the table's most recent observation of each.
    /// Rebuilt on each access.
    /// </summary>
    public IReadOnlyDictionary<int, ToolPhysicsFingerprint> Tools
    {
        get { lock (_lock) return _tools.ToDictionary(kv => kv.Key, kv => kv.Value[^1]); }
    }

    /// <summary>
    /// Every distinct state recorded for the tool, the most recently recorded last. Empty when
    /// the tool was never observed by this table.
    /// </summary>
    public IReadOnlyList<ToolPhysicsFingerprint> GetToolHistory(int toolId)
    {
        lock (_lock) return _tools.TryGetValue(toolId, out var history) ? history.ToArray() : [];
    }

    /// <summary>
    /// The most recently recorded workpiece fingerprint (<c>null</c> when none was recorded).
    /// </summary>
    public WorkpiecePhysicsFingerprint? Workpiece
    {
        get { lock (_lock) return _workpieces.Count > 0 ? _workpieces[^1] : null; }
    }

    /// <summary>
    /// Every distinct workpiece state recorded, the most recently recorded last.
    /// </summary>
    public IReadOnlyList<WorkpiecePhysicsFingerprint> WorkpieceHistory
    {
        get { lock (_lock) return _workpieces.ToArray(); }
    }

    /// <summary>
    /// The most recently recorded environment fingerprint (<c>null</c> when none was recorded).
    /// </summary>
    public EnvironmentPhysicsFingerprint? Environment
    {
        get { lock (_lock) return _environments.Count > 0 ? _environments[^1] : null; }
    }

    /// <summary>
    /// Every distinct environment state recorded, the most recently recorded last.
    /// </summary>
    public IReadOnlyList<EnvironmentPhysicsFingerprint> EnvironmentHistory
    {
        get { lock (_lock) return _environments.ToArray(); }
    }

    /// <summary>
    /// The greatest step index noted by <see cref="NoteStoppedRecompute"/>; <c>-1</c> when none
    /// was noted.
    /// </summary>
    public int StaleChainFromStepIndex
    {
        get { lock (_lock) return _staleChainStarts.Count == 0 ? -1 : _staleChainStarts.Max; }
    }

    /// <summary>
    /// Records that a feed recompute stopped at <paramref name="endStepIndex"/>; see
    /// <see cref="StaleChainFromStepIndex"/>.
    /// </summary>
    public void NoteStoppedRecompute(int endStepIndex)
    {
        lock (_lock) _staleChainStarts.Add(endStepIndex);
    }

    /// <summary>
    /// Whether the tool was recorded, and the last state recorded for it; <c>false</c> (with
    /// <c>null</c>) when the table never saw it.
    /// </summary>
    public bool TryGetTool(int toolId, out ToolPhysicsFingerprint? fingerprint)
    {
        lock (_lock)
        {
            if (_tools.TryGetValue(toolId, out var history))
            {
                fingerprint = history[^1];
                return true;
            }
            fingerprint = null;
            return false;
        }
    }

    /// <summary>
    /// Records the tool under <paramref name="toolId"/>, fingerprinting it from its current state.
    /// </summary>
    public void RecordTool(int toolId, IMachiningTool tool) =>
        RecordTool(toolId, PhysicsInputFingerprints.OfTool(tool));

    /// <summary>
    /// Records an already-captured tool fingerprint under <paramref name="toolId"/>.
    /// </summary>
    public void RecordTool(int toolId, ToolPhysicsFingerprint fingerprint)
    {
        lock (_lock)
        {
            if (!_tools.TryGetValue(toolId, out var history))
            {
                _tools[toolId] = history = [];
            }

            Remember(history, fingerprint);
        }
    }

    /// <summary>
    /// Records the workpiece and the environment, fingerprinted from their current state.
    /// </summary>
    public void RecordWorkpieceAndEnvironment(
        Workpiece? workpiece,
        NormeTo.MachiningEquipmentUtils.MachiningEquipment? equipment,
        MachiningActRunnerConfig? config) =>
        RecordWorkpieceAndEnvironment(
            PhysicsInputFingerprints.OfWorkpiece(workpiece),
            PhysicsInputFingerprints.OfEnvironment(equipment, config));

    /// <summary>
    /// Records the workpiece, fingerprinted from its current state; the environment is left
    /// untouched.
    /// </summary>
    public void RecordWorkpiece(Workpiece? workpiece) =>
        RecordWorkpieceAndEnvironment(PhysicsInputFingerprints.OfWorkpiece(workpiece), null);

    /// <summary>
    /// Records a captured environment fingerprint.
    /// </summary>
    public void RecordEnvironment(EnvironmentPhysicsFingerprint? environment) =>
        RecordWorkpieceAndEnvironment(null, environment);

    /// <summary>
    /// Records a captured workpiece/environment fingerprint pair; a <c>null</c> one is skipped.
    /// </summary>
    public void RecordWorkpieceAndEnvironment(
        WorkpiecePhysicsFingerprint? workpiece, EnvironmentPhysicsFingerprint? environment)
    {
        lock (_lock)
        {
            if (workpiece is not null)
            {
                Remember(_workpieces, workpiece);
            }
            if (environment is not null)
            {
                Remember(_environments, environment);
            }
        }
    }

    /// <summary>
    /// Records the workpiece and the environment fingerprints, each only when that store already
    /// holds a recorded state.
    /// </summary>
    public void RecordBesideEarlier(
        WorkpiecePhysicsFingerprint? workpiece, EnvironmentPhysicsFingerprint? environment)
    {
        lock (_lock)
        {
            if (workpiece is not null && _workpieces.Count > 0)
            {
                Remember(_workpieces, workpiece);
            }
            if (environment is not null && _environments.Count > 0)
            {
                Remember(_environments, environment);
            }
        }
    }

    /// <summary>
    /// Moves <paramref name="value"/> to the end of <paramref name="history"/>, adding it when
    /// absent, so each distinct state is held once with the latest recording last
    /// (<c>_lock</c> held).
    /// </summary>
    private static void Remember<TFingerprint>(List<TFingerprint> history, TFingerprint value)
    {
        history.Remove(value);
        history.Add(value);
    }

    /// <summary>
    /// Replaces the history of each given tool, the workpiece and the environment with the given
    /// single state (a <c>null</c> argument leaves its store as is), and forgets the stopped
    /// recomputes noted at or past <paramref name="chainStartStepIndex"/>.
    /// </summary>
    public void Overwrite(
        IReadOnlyDictionary<int, ToolPhysicsFingerprint>? toolFingerprints,
        WorkpiecePhysicsFingerprint? workpiece,
        EnvironmentPhysicsFingerprint? environment,
        int chainStartStepIndex = 0)
    {
        lock (_lock)
        {
            if (toolFingerprints is not null)
            {
                foreach (var (toolId, fingerprint) in toolFingerprints)
                {
                    _tools[toolId] = [fingerprint];
                }
            }
            if (workpiece is not null)
            {
                _workpieces.Clear();
                _workpieces.Add(workpiece);
            }
            if (environment is not null)
            {
                _environments.Clear();
                _environments.Add(environment);
            }
            _staleChainStarts.RemoveWhere(start => start >= chainStartStepIndex);
        }
    }

    /// <summary>
    /// Discards everything recorded and resets <see cref="RecordedFromStepIndex"/> to <c>0</c>.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _tools.Clear();
            _workpieces.Clear();
            _environments.Clear();
            _staleChainStarts.Clear();
            _recordedFromStepIndex = 0;
        }
    }
}
