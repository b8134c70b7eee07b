/*
 * Turns the spindle speed and direction columns of a CSV row into a spindle object for NC
 * processing. The columns are moved out of the row's nested row object into a spindle object
 * placed beside it. Reg registers the syntax with an XML factory, which rebuilds it from an
 * element that carries only its name. Build runs once per syntax piece and reads the column keys
 * from the first CsvRunnerConfig in the dependency list, or from a default config.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Common.Collections;
using App.Motion;

namespace DrameLio.CsvParsers;

/// <summary>
/// 將 CSV 列內的主軸速度/方向欄位加工為 SpindleInformationSyntax。
/// </summary>
public class RowToSpindleSyntax : ISituNcSyntax
{
    /// <summary>
    /// 註冊 XML 工廠。
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under this name, so registering twice does
        // no harm.
        factory.Generators.TryAdd(
            XName,
            (d, _, _, _, _) => new RowToSpindleSyntax());
    }

    /// <summary>XML 名稱。</summary>
    public static string XName => nameof(RowToSpindleSyntax);

    public System.Xml.Linq.XElement MakeXmlSource(
        string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // The element holds only the name because this syntax has no fields to save.
        return new System.Xml.Linq.XElement(XName);
    }

    /// <summary>
    /// 語法名稱。
    /// </summary>
    public string Name => XName;

    /// <summary>
    /// 語法建置方法。
    /// </summary>
    /// <param name="syntaxPieceNode">當前語法節點。</param>
    /// <param name="ncDependencyList">設定依賴列表。</param>
    /// <param name="ncDiagnosticProgress">進度回報器。</param>
    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        // 取得 RowInformation 標籤
        var rowInfoJson = JsonHelper.GetNestedObject(jsonObject);
        // Rows without the nested object are left unchanged, and the config is not looked up.
        if (rowInfoJson == null) return;

        // 取得設定
        var config = ncDependencyList
            ?.OfType<CsvRunnerConfig>().FirstOrDefault()
            ?? new CsvRunnerConfig();

        // 嘗試讀取主軸欄位
        bool hasRpm = rowInfoJson.TryGetDouble(
            config.SpindleSpeedTag_rpm, out var rpm);
        string dirRaw = rowInfoJson.GetString(config.SpindleDirectionTag);

        // 從 RowInformation JSON 中移除（已被消化）
        rowInfoJson.Remove(config.SpindleSpeedTag_rpm);
        // Both keys are removed before the early return, even when their values could not be read,
        // so later steps never see these columns.
        rowInfoJson.Remove(config.SpindleDirectionTag);

        // 解析方向
        SpindleDirection? dir = null;
        // Parsing ignores case, and text that does not parse leaves dir null. After this, a row
        // with neither column is skipped. A row with a speed but no direction is written as
        // Forward. A row with only a direction gets speed 0.
        if (dirRaw != null
            && System.Enum.TryParse<SpindleDirection>(dirRaw, true, out var d))
            dir = d;

        // 兩欄皆無時不附加
        if (!hasRpm && dir == null) return;

        // 將 SpindleInformation 作為同層標籤插入 RowInformation 同層
        jsonObject[App.Localization.StringTable.CachedText218()] = new JsonObject
        {
            [App.Localization.StringTable.Eo()] = hasRpm ? rpm : 0d,
            [NcAddress.E.SpindleDirection.ToString()] = (dir ?? (hasRpm
                ? SpindleDirection.Forward
                : SpindleDirection.Stop)).ToString()
        };
    }
}
