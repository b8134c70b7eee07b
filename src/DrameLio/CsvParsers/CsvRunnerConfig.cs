/*
 * Holds the column names and prefixes that mark reserved columns in a machining CSV, reads and
 * writes them as XML, and lists them so the header reader can tell reserved columns from
 * machine-axis ones. Reg lets the factory build an instance through the XElement constructor, and
 * MakeXmlSource writes the same eleven element names that constructor reads, so saving and loading
 * round-trip every tag.
 */
namespace DrameLio.CsvParsers;

using Hi.Common;
using Hi.NcParsers.Dependencys;
using Hi.Common.XmlUtils;
using System.Xml.Linq;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis.CSharp;
using Hi.NcParsers;
using Hi.Common.Messages;
using Hi.Common.FileLines;
using System.Diagnostics.CodeAnalysis;
using App.Localization;

public class CsvRunnerConfig : INcDependency, IMakeXmlSource
{
    /// <summary>
    /// Registers a generator under XName on the given factory, or on XFactory.Default when none is
    /// passed; TryAdd leaves an already registered generator in place, so repeated calls keep the
    /// first one.
    /// </summary>
    public static void Reg(XFactory factory = default)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(CsvRunnerConfig.XName, (f, d1, d2, _, _) => new CsvRunnerConfig(f));
    }
    public static string XName => StringTable.CachedString2153();

    public CsvRunnerConfig()
    {
    }

    /// <summary>
    /// Each child element is optional: when it is missing, its property keeps the default from its
    /// initializer, so a partial XML still yields a usable config.
    /// </summary>
    public CsvRunnerConfig(XElement src)
    {
        if (src.Element(StringTable.CachedString2160())?.Value is { } v_1)
        {
            v_1.SelfInvoke(f => LineBeginCsScriptTag = f);
        }
        if (src.Element(StringTable.CachedString2161())?.Value is { } v_2)
        {
            v_2.SelfInvoke(f => LineEndCsScriptTag = f);
        }
        if (src.Element(StringTable.GetString1350())?.Value is { } v_3)
        {
            v_3.SelfInvoke(f => MachineCoordinatePrefix = f);
        }
        if (src.Element(StringTable.CachedString2162())?.Value is { } v_4)
        {
            v_4.SelfInvoke(f => CutterLocationPrefix = f);
        }
        if (src.Element(StringTable.CachedString2163())?.Value is { } v_5)
        {
            v_5.SelfInvoke(f => ToolIdTag = f);
        }
        if (src.Element(StringTable.CachedString2164())?.Value is { } v_6)
        {
            v_6.SelfInvoke(f => SpindleSpeedTag_rpm = f);
        }
        if (src.Element(StringTable.CachedString2165())?.Value is { } v_7)
        {
            v_7.SelfInvoke(f => SpindleDirectionTag = f);
        }
        if (src.Element(StringTable.CachedString2166())?.Value is { } v_8)
        {
            v_8.SelfInvoke(f => FeedrateTag_mmdmin = f);
        }
        if (src.Element(StringTable.CachedString2167())?.Value is { } v_9)
        {
            v_9.SelfInvoke(f => DurationTag = f);
        }
        if (src.Element(StringTable.GetString1348())?.Value is { } v_10)
        {
            v_10.SelfInvoke(f => ActualTimeTag = f);
        }
        if (src.Element(StringTable.CachedString2168())?.Value is { } v_11)
        {
            v_11.SelfInvoke(f => CoolantTag = f);
        }
    }
    /// <summary>
    /// Writes every tag, defaults included, under the same element names the XElement constructor
    /// looks up; keep the two lists in step when adding a tag.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName,
        new XElement(StringTable.CachedString2160(), LineBeginCsScriptTag),
        new XElement(StringTable.CachedString2161(), LineEndCsScriptTag),
        new XElement(StringTable.GetString1350(), MachineCoordinatePrefix),
        new XElement(StringTable.CachedString2162(), CutterLocationPrefix),
        new XElement(StringTable.CachedString2163(), ToolIdTag),
        new XElement(StringTable.CachedString2164(), SpindleSpeedTag_rpm),
        new XElement(StringTable.CachedString2165(), SpindleDirectionTag),
        new XElement(StringTable.CachedString2166(), FeedrateTag_mmdmin),
        new XElement(StringTable.CachedString2167(), DurationTag),
        new XElement(StringTable.GetString1348(), ActualTimeTag),
        new XElement(StringTable.CachedString2168(), CoolantTag)
    );
    /// <summary>
    /// These defaults apply when no config is supplied or an XML element is absent; header columns
    /// are compared to the tags exactly, so case matters.
    /// </summary>
    public string LineBeginCsScriptTag { get; set; } = @"##csharp";
    public string LineEndCsScriptTag { get; set; } = "##";
    public string MachineCoordinatePrefix { get; set; } = "M_";
    public string CutterLocationPrefix { get; set; } = "CL_";
    public string ToolIdTag { get; set; } = "ToolId";
    public string SpindleSpeedTag_rpm { get; set; } = "Spindle_Speed_rpm";
    public string SpindleDirectionTag { get; set; } = "Spindle_Direction";
    public string FeedrateTag_mmdmin { get; set; } = "Feedrate_mmdmin";
    public string DurationTag { get; set; } = "Duration";
    public string ActualTimeTag { get; set; } = "Actual_Time";
    public string CoolantTag { get; set; } = "Coolant";
    /// <summary>
    /// Starts empty and is neither written by MakeXmlSource nor read by the XElement constructor.
    /// </summary>
    private Dictionary<string, Func<string, object>> _ParsingDictionary = [];
    /// <summary>
    /// Lazily yields every header name treated as reserved, reading the property values when
    /// enumeration runs rather than when the method is called; CutterLocationPrefix is not among
    /// them.
    /// </summary>
    internal IEnumerable<string> EnumerateTags()
    {
        yield return LineBeginCsScriptTag;
        yield return LineEndCsScriptTag;
        yield return ToolIdTag;
        yield return SpindleSpeedTag_rpm;
        yield return SpindleDirectionTag;
        yield return FeedrateTag_mmdmin;
        yield return DurationTag;
        yield return ActualTimeTag;
        yield return CoolantTag;
        // Machine-coordinate columns are the prefix joined to each axis name, so with the default
        // prefix an axis named X gives M_X.
        foreach (var source in RowToMachineCoordinateSyntax.AxisNames)
        {
            var target = MachineCoordinatePrefix + source;
            yield return target;
        }
    }
    public Dictionary<string, Func<string, object>> ParsingDictionary { get => _ParsingDictionary; set => _ParsingDictionary = value; }


}
