/*
 * Rewrites a Heidenhain tool-preselect command held in a syntax piece's JSON into a new section
 * object. Reg registers a generator under XName. Build copies the tool entry and two numeric
 * entries out of the command object, stores the result under the section key, then removes the
 * consumed command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

public class HeidenhainToolPreselectSyntax : ISituNcSyntax {

    #region 定数

    public const string SectionKey = "ToolPreselect";
    public const string ToolIdKey = "ToolId";
    public const string Term = "TOOL DEF";

    #endregion

    #region 静的メンバ

    /// <summary>
    /// Falls back to XFactory.Default when no factory is passed; TryAdd keeps any generator already
    /// registered under XName.
    /// </summary>
    public static void Reg(XFactory? factory = null) {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainToolPreselectSyntax());
    }

    public static string XName => "HeidenhainToolSyntax.ToolPreselect";

    #endregion

    #region コンストラクタ

    public HeidenhainToolPreselectSyntax() {
    }

    public HeidenhainToolPreselectSyntax(XElement src) {
    }

    #endregion

    #region インスタンスのプロパティ

    public string Name => XName;

    #endregion

    #region インスタンスのメソッド

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
        return new XElement(XName);
    }

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress
        ) {
        var src = syntaxPieceNode.Value.JsonObject;

        var ncNo = src[StringTable.CachedText293()]?.AsObject();
        var syntax = ncNo?[StringTable.CachedCommandText()] as JsonObject;
        // Pieces lacking the outer object or a command object are left unchanged.
        if (syntax is null)
            return;
        var jsonObject = new JsonObject() {
            [StringTable.CachedCommandKey()] = StringTable.CachedCommandText(),
        };

        var toolNode = syntax[StringTable.CachedText322()];
        if (toolNode is not null) {
            var toolNumber = JsonUtil.GetDouble(toolNode);
            if (toolNumber.HasValue) {
                // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                jsonObject[StringTable.CachedString820()] = (int)Math.Round(toolNumber.Value);
            }
            else {
                var text = toolNode.GetValue<string>();
                // Integer text is stored as an int, and any other text is kept as the string.
                jsonObject[StringTable.CachedString820()] = int.TryParse(text, out var toolId) ? (JsonNode)toolId : text;
            }
        }

        foreach (var key in new string[] { StringTable.CachedText323(), StringTable.CachedText333() }) {
            var node = syntax[key];
            if (node is null)
                continue;
            var value = JsonUtil.GetDouble(node);
            // The invariant culture makes "1.5" parse the same under any locale; values that parse
            // neither way are left out.
            if (!value.HasValue && double.TryParse(node.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                value = parsed;
            if (value.HasValue)
                jsonObject[key] = value.Value;
        }

        src[StringTable.CachedSectionKey()] = jsonObject;
        // Removal waits until every value is copied, and pruning runs last so it sees the command
        // gone.
        ncNo!.Remove(StringTable.CachedCommandText());
        SoftNcUtil.PruneEmptyEntries(src);
    }

    #endregion
}
