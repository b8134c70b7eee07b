using System.Xml.Linq;

namespace Hi.Common.XmlUtils;

/// <summary>
/// Converts an object to a self-contained XML element.
/// </summary>
public interface IToXElement
{
    XElement ToXElement();
}
