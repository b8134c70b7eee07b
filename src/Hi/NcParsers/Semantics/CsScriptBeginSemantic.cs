/*
 * Marks the start of a C# script block by supplying only its XML element name and the ScriptKey
 * under which CsScriptSemantic.Resolve finds the inline script text. It inherits all resolution
 * from that base. Reg adds a generator so the factory can build it from an XML element of that
 * name.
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
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Nodes;
using App.Localization;

namespace Hi.NcParsers.Semantics
{
    /// <summary>
    /// C#スクリプトブロック開始セマンティック.
    /// </summary>
    public class CsScriptBeginSemantic : CsScriptSemantic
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
            // TryAdd leaves an existing generator under the same name in place.
            factory.Generators.TryAdd(
                XName,
                new XFactory.XGeneratorDelegate(
                    (XElement source, string baseDirectory, string relFile, IProgress<IMessage> messageReceiver, object[] menory) =>
                    {
                        // The generator ignores the XML source, so a created instance has no
                        // ExternalScripts delegate and emits only inline script text until a
                        // caller sets one.
                        return new CsScriptBeginSemantic();
                    }));
        }

        /// <summary>
        /// XML ひな型の要素名を返します.
        /// </summary>
        public static string XName => StringTable.CachedString2997();

        /// <inheritdoc />
        protected override string ScriptKey => StringTable.CachedString2844();

        /// <summary>
        /// XML ひな型を作ります.
        /// </summary>
        /// <param name="baseDirectory">XML ひな型を作る基底フォルダーを指定します.</param>
        /// <param name="relFile">XML ひな型を作る基底フォルダーからの相対ファイルパスを指定します.</param>
        /// <param name="exhibitionOnly">展示専用とする場合は true を指定します.</param>
        /// <returns>XML ひな型を返します.</returns>
        public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Only the element name is written, matching the key Reg registers, so the template
            // can be rebuilt through the factory; the path arguments and exhibitionOnly are
            // unused.
            return new XElement(XName);
        }

        /* *******************************************
         * 内部仕様.
         * ******************************************/
        /// <inheritdoc />
        public override string DisplayName => XName;
    }
}
