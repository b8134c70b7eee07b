using Microsoft.CodeAnalysis.Scripting;

namespace Hi.SessionShellUtils;

/// <summary>
/// The host's shell for the C# scripts of an NC program: the scripts run with the shell as their
/// globals, compiled with <see cref="ScriptOptions"/>.
/// </summary>
public interface ISessionShell
{
    /// <summary>The references and imports the scripts are compiled with.</summary>
    ScriptOptions ScriptOptions { get; }
}
