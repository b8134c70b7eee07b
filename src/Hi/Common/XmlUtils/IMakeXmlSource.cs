using System.Xml.Linq;

namespace Hi.Common.XmlUtils;

/// <summary>
/// Writes an object as XML that <see cref="XFactory"/> rebuilds it from.
/// </summary>
public interface IMakeXmlSource
{
    /// <param name="baseDirectory">Directory that relative file paths are resolved against.</param>
    /// <param name="relFile">File of this object relative to <paramref name="baseDirectory"/>, or null when it is inline.</param>
    /// <param name="exhibitionOnly">True when the XML is only shown: no referenced files are written.</param>
    XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly);
}
