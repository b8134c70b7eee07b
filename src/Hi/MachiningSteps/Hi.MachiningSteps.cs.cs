/*
 * Declares a host that keeps a concurrent, string-keyed table of MachiningStep property accessors
 * and registers step variables.
 */
using System;
using System.Collections.Concurrent;

namespace Hi.MachiningSteps;

public interface IStepPropertyAccessHost
{
    ConcurrentDictionary<string, PropertyAccess<MachiningStep>>
        StepPropertyAccessDictionary { get; }
    void RegisterStepVariable(
        string key, string name, string unit, string formatString,
        Func<MachiningStep, object> variableFunc = null);
    /// <summary>
    /// The default body does nothing, so implementers need not override it.
    /// </summary>
    void NotifyStepValuesWritten() { }
}
