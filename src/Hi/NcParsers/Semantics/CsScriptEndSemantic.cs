/*
 * Marks the end of a C# script block. It differs from the begin marker only in its XML element
 * name and in the ScriptKey that CsScriptSemantic.Resolve reads from a line's script section. The
 * inherited Resolve does the rest, and Reg lets the factory build it from XML.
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
    /// C#スクリプトブロック終端セマンティック.
    /// </summary>
    public class CsScriptEndSemantic : CsScriptSemantic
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
            // An already registered generator for this name is not overwritten by TryAdd.
            factory.Generators.TryAdd(
                XName,
                new XFactory.XGeneratorDelegate(
                    (XElement source, string baseDirectory, string relFile, IProgress<IMessage> messageReceiver, object[] menory) =>
                    {
                        // Each call returns a fresh instance with ExternalScripts unset, so
                        // external script files are consulted only once a caller assigns that
                        // delegate.
                        return new CsScriptEndSemantic();
                    }));
        }

        /// <summary>
        /// XML ひな型の要素名を返します.
        /// </summary>
        public static string XName => StringTable.CachedString2998();

        /// <inheritdoc />
        protected override string ScriptKey => StringTable.CachedString2845();

        /// <summary>
        /// XML ひな型を作ります.
        /// </summary>
        /// <param name="baseDirectory">XML ひな型を作る基底フォルダーを指定します.</param>
        /// <param name="relFile">XML ひな型を作る基底フォルダーからの相対ファイルパスを指定します.</param>
        /// <param name="exhibitionOnly">展示専用とする場合は true を指定します.</param>
        /// <returns>XML ひな型を返します.</returns>
        public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // The empty element carries no settings because the class has none to save; its name
            // is what the factory keys on when rebuilding the object.
            return new XElement(XName);
        }

        /* *******************************************
         * 内部仕様.
         * ******************************************/
        /// <inheritdoc />
        public override string DisplayName => XName;
    }
}
