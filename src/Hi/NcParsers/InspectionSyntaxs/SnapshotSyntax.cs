/*
 * Copies every top-level entry of the current block's JSON, except the Snapshot entry itself, into
 * Snapshot.{SectionName}. Several instances with different section names can run on one block, and
 * each adds its own section while earlier sections stay. IsEnabled lets a configured instance be
 * switched off.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.InspectionSyntaxs;

/// <summary>
/// カレントブロック JSON の各キー/値ペアを、JSON の `Snapshot.{SectionName}` 子オブジェクトへ複製する。
/// 干渉チェック等の Syntax の前段に置き、用途別の状態スナップショット領域を確保する用途。
/// </summary>
public class SnapshotSyntax : ISituNcSyntax
{
    public const string SnapshotKey = "Snapshot";

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(
            XName,
            static (d, baseDirectory, relFile, progress, options)
                => new SnapshotSyntax(d));
    }

    public static string XName => SnapshotSyntax_.Name;

    /// <summary>書き込み先 `jsonObject["Snapshot"]["{SectionName}"]` の section 名。空文字は不可。</summary>
    public string SectionName { get; set; }

    /// <summary>有効フラグ。false で本 Syntax の処理を完全スキップする。</summary>
    public bool IsEnabled { get; set; } = true;

    public SnapshotSyntax() { }

    public SnapshotSyntax(string sectionName)
    {
        SectionName = sectionName;
    }

    /// <summary>
    /// A null element or a missing SectionName leaves SectionName null. An IsEnabled value that
    /// bool.TryParse rejects keeps the default of true.
    /// </summary>
    public SnapshotSyntax(XElement? src)
    {
        if (src is null) return;
        var sectionNameElement = src.Element(SnapshotSyntax_.SectionName);
        SectionName = sectionNameElement?.Value;
        var isEnabledElement = src.Element(SnapshotSyntax_.IsEnabled);
        if (isEnabledElement != null && bool.TryParse(isEnabledElement.Value, out var enabled))
            IsEnabled = enabled;
    }

    public XElement MakeXmlSource(
        string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // A null SectionName is saved as an empty string, which Build still rejects after
        // reloading. The bool is written as "true" or "false", which the XML constructor parses
        // back.
        return new XElement(XName,
            new XElement(SnapshotSyntax_.SectionName, SectionName ?? string.Empty),
            new XElement(SnapshotSyntax_.IsEnabled, IsEnabled));
    }

    public string Name => XName;

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        if (!IsEnabled)
            return;
        if (string.IsNullOrEmpty(SectionName))
            throw new InvalidOperationException(SnapshotSyntax_.EmptySectionNameException);

        var sourceJson = syntaxPieceNode.Value.JsonObject;

        // 現在値スナップショット: Snapshot 除外のコピーを取る（親 JSON は共有しない）
        var snapshot = new JsonObject();
        // Each value is deep-cloned because a System.Text.Json node can belong to only one parent.
        // Skipping Snapshot keeps earlier sections from being nested inside the new copy.
        foreach (var kv in sourceJson)
        {
            if (kv.Key == SnapshotKey) continue;
            snapshot[kv.Key] = kv.Value?.DeepClone();
        }

        // Snapshot 領域の既存値を保護しつつ、本 Syntax の section に書き込む
        var snapshotRoot = sourceJson[SnapshotKey] as JsonObject;
        // An existing Snapshot object is reused, so other sections survive and only a section with
        // the same name is replaced. For example, {"X":1,"Snapshot":{"A":{}}} with SectionName "B"
        // ends with Snapshot {"A":{},"B":{"X":1}}.
        if (snapshotRoot is null)
        {
            snapshotRoot = new JsonObject();
            sourceJson[SnapshotKey] = snapshotRoot;
        }
        snapshotRoot[SectionName] = snapshot;
    }
}
