/*
 * Keeps the XML names of the runner's saved form in the nested Names class and republishes them as
 * the runner's *XName constants, so the writer and the reader share a single string per name.
 */
namespace Hi.NcParsers;

public partial class SoftNcRunner
{
    /// <summary>XML names written by <see cref="MakeXmlSource"/>; the reader's *XName constants refer to them.</summary>
    public static class Names
    {
        public const string VER = nameof(VER);
        public const string Dependencies = nameof(Dependencies);
        public const string Conventions = nameof(Conventions);
        public const string Initializations = nameof(Initializations);
        public const string Syntaxes = nameof(Syntaxes);
        public const string Semantics = nameof(Semantics);
    }

    /// <summary>
    /// Unlike the others, this one is not taken from Names; its value is its own identifier.
    /// </summary>
    public const string SoftNcRunnerXName = nameof(SoftNcRunnerXName);
    /// <summary>
    /// Reader names map onto writer names; for example, ApiVersionXName reads "VER" and
    /// SegmenterXName reads "Conventions".
    /// </summary>
    public const string ApiVersionXName = Names.VER;
    public const string DependeciesXName = Names.Dependencies;
    public const string SegmenterXName = Names.Conventions;
    public const string NcInitializationXName = Names.Initializations;
    public const string TranslationParsingIntentXName = Names.Syntaxes;
    public const string MeasuringIntentXName = Names.Semantics;
}
