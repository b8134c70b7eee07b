/*
 * Turns a coolant record into a coolant setting on its syntax piece: Build checks the record type,
 * maps the first array item to one of three modes, writes a flag with the mode and removes the
 * child.
 */
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.IO;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using App.Motion;
using App.Localization;
namespace DrameLio.ClsfParsers
{
    /// <summary>
    /// 冷却レコードを冷却排出の指定に変換するクラス。
    /// </summary>
    public class RecordToCoolantSyntax :
            ISituNcSyntax
    {
        /// <summary>
        /// Registers a generator that ignores its arguments and returns a new instance under XName.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;

            factory.Generators.TryAdd
                (XName,
                delegate (XElement element, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] args)
                {
                    return new RecordToCoolantSyntax();
                });
        }

        public static string XName
        {
            get
            {
                return StringTable.aCd();
            }
        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }
        public string Name
        {
            get
            {
                return XName;
            }
        }
        /// <summary>
        /// NCコードのシンタクスを解析します。
        /// </summary>
        /// <param name="syntaxPieceNode">シンタクスの並び。</param>
        /// <param name="ncDependencyList">NCコードの依存関係のリスト。</param>
        /// <param name="ncDiagnosticProgress">さまざまなメッセージを返す干渉。</param>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var json = syntaxPiece.JsonObject;
            var itemsJson = JsonNodeExtensions.GetChildObject(json);

            // The type match ignores case, and any other type returns at once with the child left
            // in place.
            if (!string.Equals(JsonNodeExtensions.GetString(itemsJson), StringTable.aCE(), StringComparison.OrdinalIgnoreCase))
                return;

            // Only the first item is read and trimmed, and a null result falls through to the
            // warning branch.
            var rawMode = JsonNodeExtensions.GetStringAt(JsonNodeExtensions.GetOrCreateArray(itemsJson), 0)?.Trim();
            string mode;
            // Mode matches are exact and case-sensitive, unlike the type check, and two raw values
            // share CachedString758.
            if (rawMode == StringTable.aCe() || rawMode == StringTable.aCF())
            {
                mode = StringTable.CachedString758();
            }
            else if (rawMode == StringTable.aCf())
            {
                mode = StringTable.CachedString757();
            }
            else if (rawMode == StringTable.CachedText76())
            {
                mode = StringTable.CachedString759();
            }
            else
            {
                // An unrecognised mode is reported as a configuration warning and treated as
                // CachedString758 instead of being dropped.
                ncDiagnosticProgress.ConfigurationWarningFmt(syntaxPieceNode.Value, StringTable.aCG(), FormattableStringFactory.Create(StringTable.aCg(), rawMode));
                mode = StringTable.CachedString758();
            }

            // The VP flag is false only for CachedString759, so the fallback mode also sets it
            // true.
            json[StringTable.CachedText219()] = new JsonObject()
            {
                [StringTable.VP()] = mode != StringTable.CachedString759(),
                [StringTable.CachedString842()] = mode,
            };
            JsonNodeExtensions.RemoveChild(json);
        }
    }
}
