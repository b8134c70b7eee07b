/*
 * Writes each axis's machine home position into the machine-coordinate object of the interpreter state. Axis
 * names come from the first IMachineAxisConfig in the dependency list, or else a built-in
 * three-name default. Positions come from the first IHomeMcConfig. The class holds no state, so
 * its XML is an empty element.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;


namespace Hi.NcParsers.Initializers;


/// <summary>
/// 回零指令缺省填充。通过 INcInitializer + XFactory 向解释器写入机床零点坐标。
/// </summary>
/// <remarks>
/// 设计：
/// <list type="bullet">
///   <item>从 ncDependencyList 提取 IMachineAxisConfig 取轴清单；没有轴清单时使用缺省轴名</item>
///   <item>从 ncDependencyList 提取 IHomeMcConfig 取零点坐标；未知轴返回 0.0</item>
///   <item>输出为 jsonObject[机床坐标键] = { 轴名: double, ... }</item>
/// </list>
/// </remarks>
public class HomeMcInitializer : INcInitializer, IMakeXmlSource
{
    // -------------------------------------------------------------------------
    #region XFactory
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName, (d, _,_, _, _) => new HomeMcInitializer(d));
    }
    #endregion


    // -------------------------------------------------------------------------
    #region 属性
    public static string XName => nameof(HomeMcInitializer);

    public string Name => XName;
    #endregion


    // -------------------------------------------------------------------------
    #region 构造函数
    public HomeMcInitializer()
    {

    }

    /// <summary>
    /// XML 反序列化构造。
    /// HomeMcInitializer 无类型特定字段。
    /// </summary>
    public HomeMcInitializer(XElement src)
    {

    }
    #endregion


    // -------------------------------------------------------------------------
    #region INcInitializer 实现
    public void Initialize(JsonObject jsonObject, List<INcDependency> ncDependencyList)
    {
        // Only the first dependency of each type is used; any later ones of the same type are
        // ignored.
        var axisConfig = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
        var homeConfig = ncDependencyList.OfType<IHomeMcConfig>().FirstOrDefault();

        IEnumerable<string> axisNames = axisConfig?.AxisNames ?? DefaultAxisNames;

        JsonObject home = [];
        foreach (string axis in axisNames)
        {
            // Without an IHomeMcConfig every axis gets 0.0, and a repeated axis name keeps the
            // last value written. Example: axes ["A","B"] with no home config give
            // {"A":0.0,"B":0.0}.
            home[axis] = homeConfig?.GetHomePosition(axis) ?? 0.0;
        }

        // Any existing value under this key is replaced as a whole, not merged.
        jsonObject[StringTable.GetString442()] = home;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // The XElement constructor ignores all content, so this empty element round-trips.
        return new XElement(XName);
    }

    #endregion


    // -------------------------------------------------------------------------
    #region 硬编码常量
    private static readonly string[] DefaultAxisNames =
        [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154()];
    #endregion
}
