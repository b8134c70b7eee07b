/*
 * Adds a fixed JSON object to the interpreter state at initialization, filling in only keys the
 * state lacks. The object is stored in XML as compact JSON text inside an Initialization element,
 * and the XElement constructor parses it back. Each static preset builds a fresh instance on every
 * access, so changing one never affects another. The ISO and Siemens presets differ in just one
 * nested value, and the Heidenhain preset is empty like Default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;


namespace Hi.NcParsers.Initializers;


/// <summary>
/// 静态注入数据；在 NC语句 下添加下面的这段话用于初始化
/// <![CDATA[
/// <StaticInitializer>
///   <Initialization>
///     {
///       "_回零代码":
///       {
///         "U":0.0,
///         "M":899.0,
///         "Z":0.0
///       }
///     }
///   </Initialization>
/// </StaticInitializer>
/// ]]>
/// </summary>
public class StaticInitializer : INcInitializer, IMakeXmlSource
{
    // -------------------------------------------------------------------------
    #region XFactory
    /// <summary>
    /// 向工厂注册这个类型的解析；已注册时不覆盖。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        // TryAdd leaves any generator already registered under this name in place.
        factory.Generators.TryAdd(XName, (d, _,_, _, _) => new StaticInitializer(d));
    }
    #endregion
    

    // -------------------------------------------------------------------------
    #region 序列化与反序列化
    /// <summary>
    /// 生成XML源。
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        XElement? rt = new XElement(XName,
            new XElement(nameof(Initialization), Initialization.ToJsonString()));
        return rt;
    }
    public static string XName => nameof(StaticInitializer);

    /// <summary>
    /// 读取<see cref="MakeXmlSource"/>生成的XML源
    /// </summary>
    public StaticInitializer(XElement src)
    {

        XElement? ele = src.Element(nameof(Initialization));
        if (ele is not null)
        {
            // A missing Initialization element keeps the empty object from the property
            // initializer, and JSON text null also becomes an empty object.
            Initialization = (JsonNode.Parse(ele.Value)?.AsObject()) ?? [];
        }

    }

    public StaticInitializer()
    {

    }
    #endregion


    // -------------------------------------------------------------------------
    #region USER INTERFACE
    /// <summary>
    /// 用于反序列化的初始化变量
    /// </summary>
    public JsonObject Initialization { get; set; } = new();
    public string Name => XName;
    #endregion


    // -------------------------------------------------------------------------
    #region Core
    public void Initialize(JsonObject jsonObject, List<INcDependency> ncDependencyList)
    {
        // Initialization is only read here, so one instance can initialize any number of states.
        Merge(jsonObject, Initialization);
    }

    private static void Merge(JsonObject dst, JsonObject src)
    {
        foreach (var kvp in src)
        {
            // Objects present on both sides merge recursively, while any other existing value
            // wins, even over a source object. Example: dst {"a":{"x":1}} and src
            // {"a":{"x":2,"y":3},"b":4} give {"a":{"x":1,"y":3},"b":4}.
            if (kvp.Value is JsonObject srcChild && dst[kvp.Key] is JsonObject dstChild)
            {
                Merge(dstChild, srcChild);
            }
            else if (!dst.ContainsKey(kvp.Key))
            {
                // A JsonNode can belong to only one parent, so the source value is deep-cloned
                // before it is attached. This also keeps later edits of the state away from
                // Initialization. A key in dst whose value is null counts as set and is kept.
                dst[kvp.Key] = kvp.Value?.DeepClone();
            }
        }
    }
    
    /// <summary>
    /// 一个默认值生成器
    /// </summary>
    public static StaticInitializer Default => 
        new StaticInitializer { Initialization = new() };

    /// <summary>
    /// 一个准备ISO代码解释器的生成器
    /// </summary>
    public static StaticInitializer IsoDefault =>
        new StaticInitializer
        {
            Initialization = new()
            {
                [StringTable.GetString566()] = new JsonObject
                {
                    [StringTable.GetString567()] = IsoKeywords.G54
                },
                [StringTable.GetString509()] = new JsonObject
                {
                    [StringTable.GetString447()] = StringTable.GetString506()
                }
            }
        };

    /// <summary>
    /// 一个准备SiemensNC代码解释器的生成器
    /// </summary>
    public static StaticInitializer SiemensDefault =>
        new StaticInitializer
        {
            Initialization = new()
            {
                [StringTable.GetString566()] = new JsonObject
                {
                    [StringTable.GetString567()] = StringTable.GetString686()
                },
                [StringTable.GetString509()] = new JsonObject
                {
                    [StringTable.GetString447()] = StringTable.GetString506()
                }
            }
        };

    /// <summary>
    /// 一个准备Heidenhain NC代码解释器的生成器，与 Default 相同
    /// </summary>
    public static StaticInitializer HeidenhainDefault => Default;

    #endregion
}
