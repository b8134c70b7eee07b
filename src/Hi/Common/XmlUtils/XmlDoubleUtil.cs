using System.Xml;
using System.Xml.Linq;

namespace Hi.Common.XmlUtils;

/// <summary>
/// Optional double elements: read with a fallback value, written only when present.
/// </summary>
public static class XmlDoubleUtil
{
    /// <summary>The value of element <paramref name="name"/> of <paramref name="src"/>, or <paramref name="original"/> when it is absent.</summary>
    public static double Original(XElement src, string name, double original)
        => Original(src, name, original, out _);

    /// <param name="absent">True when the element is absent.</param>
    public static double Original(XElement src, string name, double original, out bool absent)
    {
        var e = src.Element(name);
        absent = e == null;
        return absent ? original : XmlConvert.ToDouble(e.Value);
    }

    /// <summary>The element of <paramref name="value"/>, or null when <paramref name="absent"/>.</summary>
    public static XElement Optional(string name, double value, bool absent)
        => absent ? null : new XElement(name, value);
}
