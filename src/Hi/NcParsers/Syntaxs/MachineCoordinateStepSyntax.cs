namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// Its name is the JSON key of the machine XYZ that <see cref="Semantics.MachineCoordinateStepSemantic"/> turns into a
/// step; callers use nothing else of it.
/// </summary>
public static class MachineCoordinateStepSyntax { }
