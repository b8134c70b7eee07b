/*
 * Supplies the project folder that relative program and sub-program paths resolve against. The
 * host sets the provider at run time; the XML element is empty.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using Common.XmlUtils;
using System;
using System.Xml.Linq;

/// <summary>
/// 项目根目录。由宿主在运行时通过 <see cref="BaseDirectoryProvider"/> 提供。
/// </summary>
public class ProjectFolderDependency : INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new ProjectFolderDependency());
    }

    public static string XName => nameof(ProjectFolderDependency);

    public Func<string> BaseDirectoryProvider { get; set; }

    /// <summary>每次读取都调用提供者；未设置时为 null。</summary>
    public string BaseDirectory => BaseDirectoryProvider?.Invoke();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);
}
