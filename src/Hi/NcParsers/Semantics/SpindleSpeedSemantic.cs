/*
 * Turns one parsed NC phrase into spindle acts. It emits a direction act when the phrase's spindle
 * direction differs from the previous phrase's. It then emits a speed act when a non-negative
 * speed is read and differs from the speed in the previous phrase's machine state. The instance
 * holds no state, so Resolve depends only on the node, its Previous node and the progress object.
 * Reg and MakeXmlSource share XName, so a written element is read back as a new instance.
 */
namespace Hi.NcParsers.Semantics;

public class SpindleSpeedSemantic :
    INcSemantic,
    Hi.Common.XmlUtils.IMakeXmlSource {

    public static void Reg( Hi.Common.XmlUtils.XFactory? factory = null ) {
        factory ??= Hi.Common.XmlUtils.XFactory.Default;
        // TryAdd keeps any generator already registered under this name, and this one is then
        // ignored.
        factory.Generators.TryAdd( XName, (
    (node, baseDirectory, relFile, messenger, parameters) => {
        return new SpindleSpeedSemantic();
    }) );
    }

    public static string XName => NcAddress.E.SpindleSpeedSemantic.ToString();

    public System.Xml.Linq.XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly ) {

        return new System.Xml.Linq.XElement( XName );
    }

    public string DisplayName => XName;

    public System.Collections.Generic.IEnumerable<Numerical.Acts.IAct> Resolve(
        Hi.Common.Collections.LazyLinkedListNode<Hi.NcParsers.Syntaxs.SyntaxPiece>
            syntaxPieceNode,
        System.Collections.Generic.List<Dependencys.INcDependency> dependencyList,
        NcDiagnosticProgress ncDiagnosticProgress ) {

        var syntaxPiece = syntaxPieceNode.Value;
        var jo = syntaxPiece.JsonObject;
        var jo1 = jo[NcAddress.E.PhraseJsonEntries.ToString()]?.AsObject();
        // Without the phrase entries object neither direction nor speed is examined, so no act is
        // produced.
        if ( jo1 is null ) {
            yield break;
        }

        // Direction: preceding phrase's spindle direction vs this one, mirroring the
        // spindle-speed block below.
        var prevJo = GetPrevJsonObject( syntaxPieceNode );
        var direction = GetPhraseDirection( jo1 );
        var prevDirection = GetPhraseDirection( prevJo );
        // A null previous direction counts as a change, so the first phrase that names a direction
        // emits it. The direction act is always yielded before any speed act.
        if ( direction is not null && direction != prevDirection ) {
            yield return new Numerical.Acts.ActSpindleDirection( direction.Value );
        }

        var json_value_SS = global::App.Motion.RapidMotionMath.ReadParsedRate(
            jo, syntaxPiece, ncDiagnosticProgress );

        // The >= test is also false for NaN, so such a value stops here as well.
        if ( json_value_SS is null // No spindle-speed specification.
            || !( json_value_SS >= 0 ) ) { // Negative or 'p' (Dependent value).
            yield break;
        }

        // Get previous phrase.
        // Motion state spindle speed is used for comparison,
        // not raw JSON from previous phrase.
        var slp = syntaxPieceNode.Previous;
        var prev_jo_SS = slp?.Value.JsonObject[NcAddress.E.PhraseJsonEntries.ToString()]?.AsObject();

        if ( prev_jo_SS != null ) {
            var motionStateSS = SoftNcUtil.GetMachineStateDouble(
                prev_jo_SS,
                NcAddress.E.SpindleSpeed_rpm.ToString() );
            // Equality is exact: previous state 1200 and new 1200 emits nothing, while 1200.5
            // emits a speed act.
            if ( motionStateSS.HasValue && motionStateSS.Value == json_value_SS.Value ) {
                yield break; // No change.
            }
        }

        yield return new Numerical.Acts.ActSpindleSpeed() {
            SpindleSpeed_rpm = json_value_SS.Value
        };
    }

    private static Numerical.SpindleDirection? GetPhraseDirection(
        System.Text.Json.Nodes.JsonObject? jo ) {
        // Enum.TryParse here is case-sensitive and also accepts numeric text; a missing or
        // unparsable value gives null.
        var value = jo?[NcAddress.E.SpindleDirection.ToString()]?.GetValue<string>();
        if ( value is not null
            && System.Enum.TryParse<Numerical.SpindleDirection>( value, out var direction ) ) {
            return direction;
        }
        return null;
    }

    private static System.Text.Json.Nodes.JsonObject? GetPrevJsonObject(
        Hi.Common.Collections.LazyLinkedListNode<Hi.NcParsers.Syntaxs.SyntaxPiece>
            syntaxPieceNode ) {
        return syntaxPieceNode.Previous?.Value.JsonObject[
            NcAddress.E.PhraseJsonEntries.ToString()]?.AsObject();
    }
}
