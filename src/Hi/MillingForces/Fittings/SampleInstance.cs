/*
 * Identifies one sample by its step index and local division index, with value equality so that
 * instances can serve as dictionary or set keys.
 */
#nullable enable
using System;
using Hi.MillingForces.RakeFaceCuttingParas;

namespace Hi.MillingForces.Fittings;

public class SampleInstance: IEquatable<SampleInstance>
{

    public SampleInstance()
    {
    }

    public SampleInstance(int stepIndex, int localDivisionIndex)
    {
        StepIndex = stepIndex;
        LocalDivisionIndex = localDivisionIndex;
    }

    public int StepIndex { get; set; }
    public int LocalDivisionIndex { get; set; }


    public override bool Equals(object? obj)
    {
        return Equals(obj as SampleInstance);
    }

    /// <summary>
    /// Two instances are equal when both indices match, and null is never equal; Equals(object)
    /// turns any object that is not a SampleInstance into null, so such objects compare unequal.
    /// </summary>
    public bool Equals(SampleInstance? other)
    {
        return other is not null &&
               StepIndex == other.StepIndex &&
               LocalDivisionIndex == other.LocalDivisionIndex;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(StepIndex, LocalDivisionIndex);
    }
    public override string ToString()
    {
        return $"(StepIndex,LocalDivisionIndex):({StepIndex},{LocalDivisionIndex})";
    }
}
