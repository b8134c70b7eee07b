namespace Hi.Scripting;

/// <summary>
/// How far the C# scripts of NC programs may reach (<see cref="ScriptAccess"/>).
/// </summary>
public sealed class ScriptingPolicy
{
    /// <summary>The policy in force.</summary>
    public static ScriptingPolicy Current { get; set; } = new ScriptingPolicy();

    public ScriptAccess Access { get; set; } = ScriptAccess.Normal;
}
