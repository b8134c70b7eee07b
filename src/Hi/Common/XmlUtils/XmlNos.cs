using System.Xml.Linq;

namespace Hi.Common.XmlUtils;

/// <summary>
/// The XML namespace of older files; a name-derived placeholder.
/// </summary>
public static class XmlNos
{
    public static XNamespace Xn { get; } = XNamespace.Get(nameof(Xn));

    /// <summary>The name <paramref name="localName"/> in <see cref="Xn"/>.</summary>
    public static XName ToXmlNamespace(this string localName) => Xn + localName;
}
