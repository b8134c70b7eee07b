/*
 * Folders where sub-program and macro files are looked up: the internal folder for M98/G65 calls
 * and the external folder for M198 calls. Relative folders resolve against the project folder.
 */
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Generic;

/// <summary>
/// 子程序与宏程序文件所在的文件夹。
/// </summary>
public class SubProgramFolderConfig : INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new SubProgramFolderConfig(d));

    public static string XName => nameof(SubProgramFolderConfig);

    /// <summary>内部子程序文件夹；null 时按项目根目录查找。</summary>
    public string InternalFolder { get; set; }

    /// <summary>外部子程序（M198）文件夹；null 时外部调用按内部调用处理。</summary>
    public string ExternalFolder { get; set; }

    public SubProgramFolderConfig() { }

    public SubProgramFolderConfig(XElement src)
    {
        InternalFolder = src?.Element(StringTable.InternalFolderOptionName())?.Value;
        ExternalFolder = src?.Element(nameof(ExternalFolder))?.Value;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            InternalFolder is null ? null : new XElement(StringTable.InternalFolderOptionName(), InternalFolder),
            ExternalFolder is null ? null : new XElement(nameof(ExternalFolder), ExternalFolder));
}
