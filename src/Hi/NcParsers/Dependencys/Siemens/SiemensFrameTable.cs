/*
 * Siemens settable frames ($P_UIFR[n]) by frame number, axis and component (TR translation, RT
 * rotation, ...). As a coordinate config it answers the work offsets G54-G57 (frames 1-4) and
 * G505-G599 (frames 5-99) from the X/Y/Z translations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// Siemens 可设定框架表。
/// </summary>
public class SiemensFrameTable : IIsoCoordinateConfig, IMakeXmlSource
{
    public const string Translation = "TR";
    public const string Rotation = "RT";
    /// <summary>
    /// Index 0, 1, 2 maps to the vec3d_t components used by TryGetCoordinateOffset and
    /// SetCoordinateOffset.
    /// </summary>
    static readonly string[] XyzAxes = ["X", "Y", "Z"];

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new SiemensFrameTable(d));

    public static string XName => nameof(SiemensFrameTable);

    /// <summary>(框架号, 轴名, 分量) → 值。</summary>
    public Dictionary<(int Frame, string Axis, string Component), double> Values { get; set; } = new();

    public SiemensFrameTable() { }

    /// <summary>
    /// Every element needs Frame, Axis, Component and value attributes, or it throws. A repeated
    /// key takes the last value.
    /// </summary>
    public SiemensFrameTable(XElement src)
    {
        foreach (var e in src.Elements(nameof(Values)))
            Values[(XmlConvert.ToInt32(e.Attribute(nameof(ValueKey.Frame)).Value), e.Attribute(nameof(ValueKey.Axis)).Value,
                e.Attribute(nameof(ValueKey.Component)).Value)] = XmlConvert.ToDouble(e.Attribute(StringTable.aValue()).Value);
    }

    /// <summary>
    /// Serves only to give the XML attribute names through nameof.
    /// </summary>
    enum ValueKey { Frame, Axis, Component }

    /// <summary>
    /// Returns null rather than 0 for an unset entry, so a caller can tell "absent" apart from an
    /// explicit zero.
    /// </summary>
    public double? GetValue(int frame, string axis, string component)
        => Values.TryGetValue((frame, axis, component), out var v) ? v : null;

    public void SetValue(int frame, string axis, string component, double value) => Values[(frame, axis, component)] = value;

    /// <summary>G54-G57 → 1-4，G505-G599 → 5-99，其他为 null。</summary>
    public static int? FrameOf(string coordId)
    {
        var gWord = StringTable.CachedText314();
        // Only ids that start with the StringTable.CachedText314 prefix followed by an integer are
        // considered. Anything else, including null, gives no frame.
        if (coordId is null || !coordId.StartsWith(gWord, StringComparison.Ordinal) || !int.TryParse(coordId.AsSpan(gWord.Length), out int g)) return null;
        // For example, 54 maps to frame 1 and 57 maps to frame 4.
        if (g >= 54 && g <= 57) return g - 53;
        // For example, 505 maps to frame 5 and 599 maps to frame 99. Numbers such as 58 or 500 to
        // 504 fall through to null.
        if (g >= 505 && g <= 599) return g - 500;
        return null;
    }

    /// <summary>
    /// Inverse of FrameOf for frames 1 to 99. Frame 2 gives 55, and frame 5 gives 505.
    /// </summary>
    static string CoordIdOf(int frame) => StringTable.CachedText314() + (frame <= 4 ? frame + 53 : frame + 500);

    /// <summary>
    /// A frame is listed once, in ascending order, if it has any stored value for any axis or
    /// component. Frames outside 1 to 99 are left out.
    /// </summary>
    public IEnumerable<string> CoordinateIds
        => Values.Keys.Select(k => k.Frame).Where(f => f >= 1 && f <= 99).Distinct().OrderBy(f => f).Select(CoordIdOf);

    public bool TryGetCoordinateOffset(string coordId, out vec3d_t offset)
    {
        offset = default;
        // Succeeds for any frame that has some stored value, even one with only RT entries.
        // Missing translations read as 0, so a frame holding only X TR 10 yields (10, 0, 0).
        if (FrameOf(coordId) is not int frame || !Values.Keys.Any(k => k.Frame == frame)) return false;
        offset = new vec3d_t(GetValue(frame, XyzAxes[0], Translation) ?? 0, GetValue(frame, XyzAxes[1], Translation) ?? 0,
            GetValue(frame, XyzAxes[2], Translation) ?? 0);
        return true;
    }

    public void SetCoordinateOffset(string coordId, vec3d_t offset)
    {
        // Ids that FrameOf does not recognize are ignored without storing anything. Otherwise all
        // three translations are overwritten, while rotation entries are left as they are.
        if (FrameOf(coordId) is not int frame) return;
        for (int i = 0; i < 3; i++)
            SetValue(frame, XyzAxes[i], Translation, offset.At(i));
    }

    /// <summary>
    /// Sorts by frame, then axis, then component, so the written order does not depend on the
    /// dictionary's insertion order.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, Values.OrderBy(p => p.Key.Frame).ThenBy(p => p.Key.Axis).ThenBy(p => p.Key.Component)
            .Select(p => new XElement(nameof(Values),
                new XAttribute(nameof(ValueKey.Frame), p.Key.Frame), new XAttribute(nameof(ValueKey.Axis), p.Key.Axis),
                new XAttribute(nameof(ValueKey.Component), p.Key.Component), new XAttribute(StringTable.aValue(), p.Value))));
}
