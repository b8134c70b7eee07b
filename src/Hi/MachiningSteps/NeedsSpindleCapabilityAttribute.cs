using System;

namespace Hi.MachiningSteps;

/// <summary>
/// Declares that a <see cref="MachiningStep"/>'s property requires
/// a specific <see cref="SpindleCapabilityNeed"/> level from the parser to be populated.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class NeedsSpindleCapabilityAttribute : Attribute
{
    private readonly SpindleCapabilityNeed _need;

    public NeedsSpindleCapabilityAttribute(SpindleCapabilityNeed need)
    {
        _need = need;
    }

    public SpindleCapabilityNeed Need => _need;
}
