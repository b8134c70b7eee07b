/*
 * Adds a motion segment and an event segment to every row that already carries a
 * machine-coordinate object. It reads no CSV columns and uses no config. It depends only on what
 * `RowToMachineCoordinateSyntax` wrote earlier in the same bundle.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.CsvParsers;

/// <summary>
/// CSV 运动事件语法：当段中已有机械坐标时，补写运动段与对应的事件段。
/// 无机械坐标 ⇒ 不构建。
/// </summary>
public class RowToMotionEventSyntax : ISituNcSyntax
{
    /// <summary>
    /// 将本类工厂项注册到 <paramref name="factory"/>(默认 <see cref="XFactory.Default"/>)。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // The generator ignores its XML because this syntax has no settings.
        factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, args) => new RowToMotionEventSyntax());
    }

    /// <summary>XML 根名。</summary>
    public static string XName => StringTable.CachedString2850();

    /// <summary>生成仅含根元素的 XML 源。</summary>
    public XElement? MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly) => new(XName);

    /// <inheritdoc />
    public string Name => XName;

    /// <summary>
    /// 构建：段中存在机械坐标 ⇒ 写入运动段与事件段；否则不构建。
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonObject obj = syntaxPieceNode.Value.JsonObject;
        // Checks the same key that `RowToMachineCoordinateSyntax` writes, and the value must be a
        // JSON object. If that syntax ran later or wrote nothing, this check fails and no segment
        // is added.
        if (obj[StringTable.GetString442()] is not JsonObject)
            return;   // 无机械坐标 ⇒ 不构建
        // Both segments are constant values: every row with coordinates gets the same motion type
        // and event value. Any existing entries under these keys are overwritten.
        obj[StringTable.GetString520()] = new JsonObject() {[StringTable.GetString447()] = StringTable.GetString517()};
        obj[StringTable.CachedText294()] = new JsonObject(){[StringTable.CachedText295()] = StringTable.GetString459()};
    }
}
