/*
 * Checks the numeric entries of a phrase against stroke limits from the first IStrokeLimitConfig
 * dependency and reports overruns as diagnostics. Resolve never yields an act. Because it is an
 * iterator, the checks run only when the caller enumerates the result. Entries whose value equals
 * the same key in the previous phrase are skipped, so a held position is reported once, not on
 * every phrase.
 */
using Hi.Common.Collections;
using Hi.NcParsers.Dependencys;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Semantics;

public class StrokeLimitCheckSemantic : INcSemantic, Hi.Common.XmlUtils.IMakeXmlSource {

    public static void Reg( Hi.Common.XmlUtils.XFactory? factory = null ) {
        factory ??= Hi.Common.XmlUtils.XFactory.Default;
        factory.Generators.TryAdd( XName, (
    (node, baseDirectory, relFile, messenger, parameters) => {
        return new StrokeLimitCheckSemantic();
    }) );
    }

    public static string XName => NcAddress.E._StrokeLimitCheckSemantic.ToString();

    public System.Xml.Linq.XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly ) {

        return new System.Xml.Linq.XElement( XName );
    }

    public string DisplayName => XName;

    public System.Collections.Generic.IEnumerable<Numerical.Acts.IAct> Resolve(
        LazyLinkedListNode<Syntaxs.SyntaxPiece> syntaxPieceNode,
        List<INcDependency> dependencyList,
        NcDiagnosticProgress ncDiagnosticProgress ) {

        var jo = syntaxPieceNode.Value.JsonObject[ NcAddress.E.PhraseJsonEntries.ToString() ]
            ?.AsObject();
        if ( jo is null ) {
            yield break;
        }

        // Only the first matching config is used, and without one no check runs.
        var slc = dependencyList.OfType<IStrokeLimitConfig>()
            .FirstOrDefault();
        if ( slc is null ) {
            yield break;
        }

        var prevJo = syntaxPieceNode.Previous?.Value.JsonObject[
            NcAddress.E.PhraseJsonEntries.ToString() ]?.AsObject();

        // Every entry that reads as a double is checked, whatever its key. A side whose limit
        // comes back null is simply not checked.
        foreach ( var kv in jo ) {
            if ( kv.Value is not JsonValue jv
                || !jv.TryGetValue<double>( out var value ) ) {
                continue;
            }

            // Skip position keys whose value did not change from the previous
            // phrase, so unchanged axes do not raise the stroke-limit warning again.
            var key = kv.Key;
            if ( prevJo?[ key ] is JsonValue prevJv
                && prevJv.TryGetValue<double>( out var prevValue )
                && prevValue == value ) {
                continue;
            }

            var posLimit = slc.GetPositiveLimit( key );
            // The 0.0001 tolerance absorbs rounding: with a limit of 100, 100.00005 passes while
            // 100.0002 raises E0.
            if ( posLimit.HasValue && value > posLimit.Value + 0.0001 ) {
                ncDiagnosticProgress.SystemErrorFmt(
                    syntaxPieceNode.Value,
                    "E0",
                    $"Axis '{key}': command value {value} exceeds positive limit {posLimit.Value}",
                    null );
            }

            var negLimit = slc.GetNegativeLimit( key );
            // The same tolerance applies below: with a limit of -50, -50.00005 passes and -50.0002
            // raises E5.
            if ( negLimit.HasValue && value < negLimit.Value - 0.0001 ) {
                ncDiagnosticProgress.SystemErrorFmt(
                    syntaxPieceNode.Value,
                    "E5",
                    $"Axis '{key}': command value {value} exceeds negative limit {negLimit.Value}",
                    null );
            }
        }

        yield break;
    }
}
