namespace Hi.NcParsers;

/// <summary>Older element name of the runner's dependency list; the value is a placeholder naming its member.</summary>
public static class PipelineNcDependency
{
    public const string XName = nameof(PipelineNcDependency);
}
