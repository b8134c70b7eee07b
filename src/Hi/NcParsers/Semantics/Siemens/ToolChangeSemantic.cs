namespace Hi.NcParsers.Semantics.Siemens;

/// <summary>Element name of the Siemens tool change semantic, read back as a <see cref="ToolingTeleportSemantic"/>; the value is a placeholder naming its member.</summary>
public static class ToolChangeSemantic
{
    public static string XName => nameof(Siemens) + nameof(ToolChangeSemantic);
}
