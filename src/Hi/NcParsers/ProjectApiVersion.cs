namespace Hi.NcParsers;

/// <summary>
/// The API version a project was written with. Given among the resources of the runner's XML constructor,
/// it brings an older runner configuration up to date.
/// </summary>
public record ProjectApiVersion(Version Version);
