using App.Localization;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// JSON keys of the Siemens logic syntaxes (placeholders naming themselves). The code group is the
/// block's parsed-word object and the code list its flag array, where the parsing syntaxes put them.
/// </summary>
public partial class SyntaxPiece
{
    public static string NameUnparsedText => StringTable.CachedText307();
    public static string xml_codeGroup => StringTable.CachedText293();
    public static string xml_codes => StringTable.CachedText306();
    public const string xml_alignAxises = nameof(xml_alignAxises), xml_bufdep = nameof(xml_bufdep), xml_endcode = nameof(xml_endcode),
        xml_frame = nameof(xml_frame), xml_gC = nameof(xml_gC), xml_gCA = nameof(xml_gCA), xml_gCC = nameof(xml_gCC),
        xml_gCF = nameof(xml_gCF), xml_gCJ = nameof(xml_gCJ), xml_illings = nameof(xml_illings),
        xml_isCarryForward = nameof(xml_isCarryForward), xml_lS = nameof(xml_lS), xml_pathSmoothing = nameof(xml_pathSmoothing),
        xml_positionOnPath = nameof(xml_positionOnPath), xml_setvalue = nameof(xml_setvalue), xml_source = nameof(xml_source),
        xml_sourceCode = nameof(xml_sourceCode), xml_stopInfo = nameof(xml_stopInfo),
        xml_toollengthcompensation = nameof(xml_toollengthcompensation), xml_trajs = nameof(xml_trajs),
        xml_trajsType = nameof(xml_trajsType), xml_transl = nameof(xml_transl), xml_value = nameof(xml_value);
}
