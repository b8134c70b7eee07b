/*
 * Maps five controller brand names to SoftNcRunner presets and writes them out as XML files named
 * after the brand with the .Controller extension. WriteAllBrandPresetFiles walks BrandNames and
 * calls WriteBrandPresetFile for each name. That method resolves the preset through
 * CreateBrandPreset, builds the path with GetBrandPresetFileName and passes both to
 * XmlUtil.MakeXmlSourceToFile. BrandNames and the switch in CreateBrandPreset hold the same names,
 * so adding a brand means changing both.
 */
namespace Hi.NcParsers;

using Hi.Common.XmlUtils;

public static class ControllerPresetWriter
{
    public const string FileExtension = ".Controller";
    public const string ResourceCategoryFolder = "Controller";

    /// <summary>
    /// 内置的 SoftNcRunner 预设品牌名称列表。
    /// </summary>
    public static IReadOnlyList<string> BrandNames { get; }
        = ["Fanuc", "Siemens", "Heidenhain", "Syntec", "Mazak"];

    /// <summary>
    /// 根据品牌名称创建对应的 SoftNcRunner 预设实例。
    /// </summary>
    /// <param name="brand">品牌名称，支持 "Fanuc", "Siemens", "Heidenhain", "Syntec", "Mazak"。</param>
    /// <returns>品牌预设实例，名称不匹配则返回 null。</returns>
    public static SoftNcRunner? CreateBrandPreset(string brand)
    {
        // Matching is exact and case-sensitive, so "fanuc" or " Fanuc" yields null.
        return brand switch
        {
            "Fanuc" => SoftNcRunner.FanucNcRunner,
            "Siemens" => SoftNcRunner.SiemensNcRunner,
            "Heidenhain" => SoftNcRunner.HeidenhainNcRunner,
            "Syntec" => SoftNcRunner.SyntecNcRunner,
            "Mazak" => SoftNcRunner.MazakNcRunner,
            _ => null,
        };
    }

    /// <summary>
    /// 获取品牌预设文件名（不含目录路径），例如 "Fanuc.Controller"。
    /// </summary>
    public static string GetBrandPresetFileName(string brand)
    {
        // The name is not checked against BrandNames; any string just gets the extension appended.
        return brand + FileExtension;
    }

    /// <summary>
    /// 生成单个品牌预设的 XML 文件到指定目录。
    /// </summary>
    /// <param name="brand">品牌名称。</param>
    /// <param name="targetDirectory">目标输出目录。</param>
    /// <returns>生成的文件路径。</returns>
    /// <exception cref="ArgumentException">品牌名称不匹配任何预设。</exception>
    public static string WriteBrandPresetFile(string brand, string targetDirectory)
    {
        // A null, empty or whitespace-only directory is rejected with ArgumentNullException before
        // any preset lookup.
        if (string.IsNullOrWhiteSpace(targetDirectory))
            throw new ArgumentNullException(nameof(targetDirectory));

        var runner = CreateBrandPreset(brand)
            ?? throw new ArgumentException($"Unknown brand '{brand}'. Valid brands: {string.Join(", ", BrandNames)}.", nameof(brand));

        // For brand Fanuc and directory out, this gives out/Fanuc.Controller on a slash-separated
        // platform.
        var filePath = Path.Combine(targetDirectory, GetBrandPresetFileName(brand));
        XmlUtil.MakeXmlSourceToFile(runner, filePath, false);
        return filePath;
    }

    /// <summary>
    /// 生成全部五个品牌预设 XML 文件到指定目录。
    /// </summary>
    /// <param name="targetDirectory">目标输出目录。</param>
    /// <returns>生成的文件路径列表。</returns>
    public static IReadOnlyList<string> WriteAllBrandPresetFiles(string targetDirectory)
    {
        // Files are written in BrandNames order. If one write throws, the loop stops, and files
        // already written stay on disk.
        var paths = new List<string>(BrandNames.Count);
        foreach (var brand in BrandNames)
            paths.Add(WriteBrandPresetFile(brand, targetDirectory));
        return paths;
    }
}
