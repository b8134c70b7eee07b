using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Cbtr;

/// <summary>
/// A cube-tree volume kept in a file, referred to by its path (relative paths from <see cref="BaseDirectory"/>).
/// </summary>
public class CubeTreeFile : IMakeXmlSource
{
	public CubeTreeFile(string sourceFile, string baseDirectory = null) { SourceFile = sourceFile; BaseDirectory = baseDirectory; }

	public string SourceFile { get; set; }
	public string BaseDirectory { get; set; }

	public static string XName => nameof(CubeTreeFile);

	public static void Reg(XFactory factory = null)
	{
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new CubeTreeFile(src.Element(nameof(SourceFile))?.Value, baseDirectory));
	}

	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		=> new(XName, new XElement(nameof(SourceFile), SourceFile));
}
