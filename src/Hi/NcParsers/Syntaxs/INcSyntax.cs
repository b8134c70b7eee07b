/*
 * Base contract for syntax steps: a Name plus IMakeXmlSource.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Syntaxs;

public interface INcSyntax : IMakeXmlSource
{
  string Name { get; }
}
