/*
 * Turns one parsed line's coolant data into a cooling act by comparing it with the line just
 * before. Resolve reads a sub-object of the current node's JSON and maps its mode string to a
 * CoolantMode through _ModeCoolant. It does the same for the previous node through
 * _JsonObjectCoolant and yields an ActCooling only when the mode changes. Reg lets the factory
 * build an instance from an XML element named XName.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using DrameLio;
using DrameLio.Acts;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using System.Xml.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Nodes;
using App.Localization;

namespace Hi.NcParsers.Semantics
{
    /// <summary>
    /// 冷却液命令.
    /// </summary>
    public class CoolantSemantic : INcSemantic, IMakeXmlSource
    {
        /* ***************************************************************
         * ファクトリーメソッドの登録.
         * **************************************************************/
        /// <summary>
        /// ファクトリーメソッドを登録します.
        /// </summary>
        /// <param name="factory">登録先を指定します. 省略時 XFactory.Default.</param>
        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }
            // TryAdd keeps any generator already registered under XName, so a repeated Reg call
            // does not replace it.
            factory.Generators.TryAdd(
                XName,
                new XFactory.XGeneratorDelegate(
                    (XElement source, string baseDirectory, string relFile, IProgress<IMessage> messageReceiver, object[] menory) =>
                    {
                        // The source element and the other arguments are ignored; every instance
                        // is alike because the class holds no state.
                        return new CoolantSemantic();
                    }));
        }

        /// <summary>
        /// XML ひな型の要素名を返します.
        /// </summary>
        public static string XName => StringTable.CachedString2249();

        /// <summary>
        /// XML ひな型を作ります.
        /// </summary>
        /// <param name="baseDirectory">XML ひな型を作る基底フォルダーを指定します.</param>
        /// <param name="relFile">XML ひな型を作る基底フォルダーからの相対ファイルパスを指定します.</param>
        /// <param name="exhibitionOnly">展示専用とする場合は true を指定します.</param>
        /// <returns>XML ひな型を返します.</returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        /* *******************************************
         * 内部仕様.
         * ******************************************/
        /// <inheritdoc />
        public string DisplayName => XName;

        /// <inheritdoc />
        public IEnumerable<IAct> Resolve(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            {
                // jsonObject.
                JsonObject jsonObject = syntaxPieceNode.Value.JsonObject[StringTable.CachedText219()]?.AsObject();

                // mode.
                CoolantMode? currentMode = _ModeCoolant(jsonObject);

                // 前行情報.
                JsonObject previousJsonObject = _JsonObjectCoolant(syntaxPieceNode);

                // 前行 mode.
                CoolantMode? previousMode = _ModeCoolant(previousJsonObject);

                // 動作取得.
                if (currentMode is { } currentModeAvailable && previousMode != currentModeAvailable)
                {
                    // Emitted only when this line names a recognized mode that differs from the
                    // previous line's, so a missing or unknown mode emits nothing. Example: Mode1,
                    // then a line without coolant, then Mode1 again emits on the first and third
                    // lines, since only the immediately preceding line is compared.
                    yield return new ActCooling(currentModeAvailable);
                }
            }
        }

        // 冷却液モードの取得.
        private static CoolantMode? _ModeCoolant(JsonObject jsonObject)
        {
            // A null object, a missing key or a string matching none of the three entries all give
            // null, which Resolve treats as no coolant request.
            return jsonObject?[StringTable.CachedString842()]?.GetValue<string>() switch
            {
                var v when v == StringTable.CachedString758() => CoolantMode.Mode3,
                var v when v == StringTable.CachedString757() => CoolantMode.Mode2,
                var v when v == StringTable.CachedString759() => CoolantMode.Mode1,
                _ => null,
            };
        }

        // 前行情報のデーター値の取得.
        private static JsonObject _JsonObjectCoolant(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
        {
            // The first node has no Previous, which gives a null previous mode, so any recognized
            // mode on the first line is emitted.
            return syntaxPieceNode.Previous?.Value.JsonObject[StringTable.CachedText219()]?.AsObject();
        }
    }
}
