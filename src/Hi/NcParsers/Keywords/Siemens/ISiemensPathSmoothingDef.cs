/*
 * Adds to IPathSmoothingDef a nullable Tolerance, so an unset value differs from zero, plus eight
 * string-valued settings.
 */
namespace Hi.NcParsers.Keywords.Siemens;

public interface ISiemensPathSmoothingDef : IPathSmoothingDef
{
    double? Tolerance { get; set; }

    string Mode { get; set; }

    string PathControl { get; set; }

    string ExactStopCriterion { get; set; }

    string FeedProfile { get; set; }

    string AccelProfile { get; set; }

    string FeedForward { get; set; }

    string Compressor { get; set; }

    string PathReference { get; set; }
}
