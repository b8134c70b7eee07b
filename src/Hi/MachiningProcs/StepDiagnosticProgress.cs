/*
 * Collects each reported step diagnostic into Messages and raises MessageAdded with the index it
 * was stored at; Clear empties the list first and then raises Cleared.
 */
using Hi.Common.Collections;

namespace Hi.MachiningProcs;

public class StepDiagnosticProgress : IProgress<StepDiagnostic>
{
    public SynList<StepDiagnostic> Messages { get; }
        = new(capacity: 8);

    public event Action<int, StepDiagnostic>? MessageAdded;

    public event Action? Cleared;

    public void Report(StepDiagnostic value)
    {
        int index = Messages.AddAndGetIndex(value);
        MessageAdded?.Invoke(index, value);
    }

    public void Clear()
    {
        Messages.Clear();
        Cleared?.Invoke();
    }
}
