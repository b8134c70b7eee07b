/*
 * Serves program text held in memory (a program played from a string) to the syntaxes that
 * re-read a program for GOTO, loops and sub-program calls. Registrations outlive session resets,
 * because the host registers the text before the run that resets the session.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using Common.XmlUtils;
using System.Collections.Generic;
using System.Xml.Linq;

/// <summary>
/// 内存中的数控程序文本来源，按程序路径登记。
/// </summary>
public class NcLineSourceDependency : INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new NcLineSourceDependency());
    }

    public static string XName => nameof(NcLineSourceDependency);

    readonly Dictionary<string, string[]> _linesByPath = new();

    /// <summary>登记（或替换）路径对应的程序行。</summary>
    public void Register(string path, string[] lines)
    {
        if (path != null)
            _linesByPath[path] = lines;
    }

    public bool Contains(string path) => path != null && _linesByPath.ContainsKey(path);

    public bool TryGetLines(string path, out string[] lines)
    {
        lines = null;
        return path != null && _linesByPath.TryGetValue(path, out lines) && lines != null;
    }

    // 登记的文本只属于运行时，不序列化。
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);
}
