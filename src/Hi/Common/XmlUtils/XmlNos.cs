namespace Hi.Common.XmlUtils;

/// <summary>
/// The XML namespace of older files, as the prefix of an expanded name; a name-derived placeholder.
/// </summary>
public static class XmlNos
{
    public const string Xn = "{" + nameof(Xn) + "}";

    /// <summary>The expanded name of <paramref name="localName"/> in <see cref="Xn"/>.</summary>
    public static string ToXmlNamespace(this string localName) => Xn + localName;
}
