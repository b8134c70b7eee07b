/*
 * Base for the script markers, whose Resolve turns a parsed line into ActLineCsScript acts from
 * two sources. The first is inline text stored under the subclass's ScriptKey in the line's JSON.
 * The second is text keyed by the line's file position, taken from the ExternalScripts delegate.
 * Subclasses provide only ScriptKey, DisplayName and the XML template.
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
    /// C#スクリプトセクション情報.
    /// </summary>
    public abstract class CsScriptSemantic : INcSemantic, IMakeXmlSource
    {
        // 外部 C#スクリプトファイル情報取得デリゲート.
        private Func<Dictionary<FileLineIndex, string>> _ExternalScripts;

        /* *******************************************
         * 内部仕様.
         * ******************************************/
        /// <summary>
        /// スクリプト情報のキーを返します.
        /// </summary>
        protected abstract string ScriptKey { get; }

        /// <inheritdoc />
        public abstract string DisplayName { get; }

        /// <inheritdoc />
        public abstract XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly);

        /// <summary>
        /// 外部 C#スクリプトファイル情報辞書を返すデリゲートを取得または設定します.
        /// </summary>
        public Func<Dictionary<FileLineIndex, string>> ExternalScripts
        {
            get => _ExternalScripts;
            // Null is allowed and simply turns off the external-file lookup in Resolve.
            set => _ExternalScripts = value;
        }

        /// <inheritdoc />
        public IEnumerable<IAct> Resolve(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            // C#スクリプトセクションデリゲート(その場).
            {
                // Any string, even an empty one, is emitted; a missing section or key gives null
                // and skips this step.
                string scriptChunk = syntaxPieceNode.Value.JsonObject[StringTable.CachedString2846()]?[this.ScriptKey]?.GetValue<string>();

                if (scriptChunk is not null)
                {
                    yield return new ActLineCsScript(scriptChunk);
                }
            }

            // C#スクリプトセクションデリゲート(外部ファイル).
            {
                // C#スクリプトファイル情報.
                Dictionary<FileLineIndex, string> externalScripts = this.ExternalScripts?.Invoke();

                // The delegate is invoked anew on each Resolve call, and the lookup ignores
                // ScriptKey, so it depends only on the sentence's first indexed file line. A line
                // with both inline and external text yields two acts, inline first.
                if (externalScripts is not null && syntaxPieceNode.Value.Sentence?.FirstIndexedFileLine?.GetFileLineIndex() is FileLineIndex fileLineIndex && externalScripts.TryGetValue(fileLineIndex, out string scriptChunk))
                {
                    yield return new ActLineCsScript(scriptChunk);
                }
            }
        }
    }
}
