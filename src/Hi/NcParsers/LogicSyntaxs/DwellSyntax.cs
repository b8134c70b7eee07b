/*
 * Reads a dwell command from a parsed NC piece's JSON and, if it gives a positive duration, stores
 * it as the piece's motion entry. Build visits each configured section key. A section given only
 * as a flag is turned into an empty object. BuildSection then takes values under the seconds,
 * milliseconds and revolution prefixes, removing each key it reads. Seconds are preferred over
 * milliseconds, which are preferred over revolutions, and revolutions are converted using the
 * spindle speed in the piece's machine state. The key and prefix lists start from defaults or come
 * from an XML element, and MakeXmlSource writes them back in the same layout.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// Converts dwell commands given in seconds, milliseconds or spindle revolutions into a dwell time in seconds.
/// </summary>
public class DwellSyntax : ISituNcSyntax, INcSyntax, IMakeXmlSource
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under this name, so a second registration
        // has no effect.
        factory.Generators.TryAdd(XName, static (src, baseDirectory, relFile, progress, args) => new DwellSyntax(src));
    }
    public static string XName
        => StringTable.DwellSyntaxName();


    public XElement? MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName
            , MakeListElement(StringTable.SectionKeysTag(), SectionKeys)
            , MakeListElement(StringTable.SecondsPrefixesTag(), SecondsPrefixes)
            , MakeListElement(StringTable.MillisecondsPrefixesTag(), MillisecondsPrefixes)
            , MakeListElement(StringTable.SpindleRevPrefixesTag(), SpindleRevPrefixes)
            );
    static private XElement MakeListElement(string key, List<string> list)
        => new(key, list.Select(i => new XElement(StringTable.StringItemTag(), i)));
    /// <summary>
    /// If the list element is missing, the current list i is kept. If the element is present but
    /// has no items, the result is an empty list rather than the default.
    /// </summary>
    static private List<string> ReadStringList(XElement src, string key, List<string> i)
        => src.Element(key)?.Elements(StringTable.StringItemTag())
            .Select(x => x.Value).ToList()
            ?? i;

    public DwellSyntax()
    {}

    /// <summary>
    /// Each list holds its initializer default before this body runs, so a tag missing from src
    /// leaves that default in place.
    /// </summary>
    public DwellSyntax(XElement src)
    {
        SectionKeys = ReadStringList(src, StringTable.SectionKeysTag(), SectionKeys);
        SecondsPrefixes = ReadStringList(src, StringTable.SecondsPrefixesTag(), SecondsPrefixes);
        MillisecondsPrefixes = ReadStringList(src, StringTable.MillisecondsPrefixesTag(), MillisecondsPrefixes);
        SpindleRevPrefixes = ReadStringList(src, StringTable.SpindleRevPrefixesTag(), SpindleRevPrefixes);
    }

    public List<string> SectionKeys { get; set; } = [StringTable.DwellSectionKey(), StringTable.DwellSectionKeyAlt()];
    public List<string> SecondsPrefixes { get; set; } = [StringTable.CachedText152(), StringTable.CachedText334()];
    public List<string> MillisecondsPrefixes { get; set; } = [StringTable.CachedText316()];
    public List<string> SpindleRevPrefixes { get; set; } = [StringTable.CachedText151()];

    #region ISituNcSyntax
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var wrJo = syntaxPieceNode.Value.JsonObject;
        var joC = wrJo[StringTable.CachedText293()]?.AsObject();
        if(joC is null) return;

        foreach(var sectionKey in SectionKeys){
            var joSection = joC[sectionKey] as JsonObject;
            if(joSection is null){
                // A bare flag becomes an empty object, so BuildSection finds no value, removes the
                // section again and prunes it, and no motion is produced.
                if(!SoftNcUtil.HasFlagInArray(joC, sectionKey))
                    continue;
                SoftNcUtil.RemoveFlagFromArray(joC, sectionKey);
                joC[sectionKey] = joSection = new JsonObject();
            }
            BuildSection(wrJo, joC, sectionKey, joSection, syntaxPieceNode, ncDiagnosticProgress);
        }
    }
    #endregion

    private void BuildSection(JsonObject wrJo, JsonObject joC, string sectionKey, JsonObject joSection, LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var piece = syntaxPieceNode.Value;
        var secValue = ReadPrefixedValue(joSection, SecondsPrefixes, piece, ncDiagnosticProgress);
        var msValue = ReadPrefixedValue(joSection, MillisecondsPrefixes, piece, ncDiagnosticProgress);
        var revValue = ReadPrefixedValue(joSection, SpindleRevPrefixes, piece, ncDiagnosticProgress);

        // Milliseconds are divided by 1000, so 500 gives 0.5 seconds. RevToSeconds runs only when
        // neither seconds nor milliseconds were found.
        var targetValue = secValue ?? msValue / 1000 ?? RevToSeconds(wrJo, sectionKey, revValue, piece, ncDiagnosticProgress);

        // The section is dropped only once all its keys are consumed. Any key that is not a known
        // prefix keeps it in place.
        if(joSection.Count == 0)
            joC.Remove(sectionKey);
        SoftNcUtil.PruneEmptyEntries(wrJo);

        // The negated comparison also returns for null, because a lifted comparison with null is
        // false. It returns for zero and negative values too.
        if(!(targetValue > 0))
            return;

        // A piece holds only one motion. If one is already set, the dwell is reported as a
        // conflict and dropped, even though its keys have already been removed.
        if(wrJo[StringTable.MotionKey()] is not null){
            ncDiagnosticProgress?.ValidationWarningFmt(piece, StringTable.DwellConflictWarningId(),
                FormattableStringFactory.Create(StringTable.DwellConflictWarningFormat(), sectionKey), null);
            return;
        }

        wrJo[StringTable.MotionKey()] = new JsonObject{
            [StringTable.MotionNameKey()] = sectionKey,
            [StringTable.MotionArgsKey()] = new JsonArray{
                MotionJsonBuilder.BuildSpeedNode(targetValue.Value),
            },
        };
    }

    /// <summary>
    /// The first prefix in list order whose value parses supplies the result. Every matching key is
    /// removed anyway, so later duplicates are discarded.
    /// </summary>
    private static double? ReadPrefixedValue(JsonObject joSection, List<string> prefixes, ISentenceCarrier carrier, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var value = (double?)null;
        foreach(var key in prefixes){
            if(joSection[key] is not null){
                value ??= SoftNcUtil.GetParsedDouble(joSection, key, carrier, ncDiagnosticProgress);
                joSection.Remove(key);
            }
        }
        return value;
    }

    private static double? RevToSeconds(JsonObject wrJo, string sectionKey, double? revValue, ISentenceCarrier carrier, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        if(revValue is null)
            return null;

        var stateNode = wrJo[StringTable.CachedText218()];
        double? spindleSpeed = stateNode is null
            ? null
            : SoftNcUtil.GetMachineStateDouble(stateNode.AsObject(), StringTable.SpindleSpeedKey());

        // With the speed treated as revolutions per minute, 3 revolutions at 1200 gives 3 * 60 /
        // 1200 = 0.15 seconds. The comparison is false for a missing, zero or negative speed,
        // which avoids dividing by zero.
        if(spindleSpeed > 0)
            return revValue.Value * 60d / spindleSpeed.Value;

        // Returning null after the report leaves targetValue null, so BuildSection adds no motion.
        ncDiagnosticProgress?.UnsupportedMessageFmt(carrier, StringTable.DwellRevUnsupportedId(),
            FormattableStringFactory.Create(StringTable.DwellRevUnsupportedFormat(), sectionKey, revValue.Value), null);
        return null;
    }
}
