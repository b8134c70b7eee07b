/*
 * Text keys for the acts' messages and the native handles; each constant equals its own member
 * name through nameof, so Spindle holds "Spindle".
 */
namespace App.Motion;

/// <summary>Resource strings of the acts' texts and the native handles (name-derived placeholders).</summary>
internal static class SR
{
    internal const string Spindle = nameof(Spindle);
    internal const string OpSet = nameof(OpSet);
    internal const string Direction = nameof(Direction);
    internal const string Orientation = nameof(Orientation);
    internal const string Speed = nameof(Speed);
    internal const string ToolingStep = nameof(ToolingStep);
    internal const string ToolingTeleport = nameof(ToolingTeleport);
    internal const string Unknown = nameof(Unknown);
    internal const string OpSkip = nameof(OpSkip);
    internal const string FailedToAllocateNativeMemoryForKernel = nameof(FailedToAllocateNativeMemoryForKernel);
}
