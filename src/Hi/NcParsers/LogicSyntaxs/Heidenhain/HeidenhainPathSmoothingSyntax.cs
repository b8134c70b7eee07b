/*
 * Turns the smoothing parameters of a cycle-32 block into a path smoothing object for the line,
 * inheriting whatever the previous line held. Build reads the current block section of the line's
 * JsonObject. Only when its cycle number is 32 does it take the smoothing cycle sub-object, set
 * the enabled flag and tolerances, strip the consumed cycle keys and write the result under the
 * path smoothing key. Other lines are left unchanged, except the first line, which gets an
 * explicit disabled entry so that later lines have something to inherit.
 */
using Hi.NcParsers.Syntaxs;

using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// パス平滑化サイクル (CYCL DEF 32) の構文。
/// <para>
/// サイクル番号 32 の行の状態量から平滑化の設定を取り出し、
/// 前行の設定を引き継いだ上で行の JsonObject に格納する。
/// </para>
/// </summary>
public class HeidenhainPathSmoothingSyntax : ISituNcSyntax
{
    /// <summary>サイクル定義の語。</summary>
    public const string Term = "CYCL DEF 32";

    #region XML
    public static void Reg( XFactory factory = default )
    {
        // A null factory falls back to the default one, and TryAdd keeps any generator already
        // registered under the same name.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( _, _, _, _, _ ) => new HeidenhainPathSmoothingSyntax() );
    }

    public static string XName => StringTable.HeidenhainPathSmoothingSyntaxName();

    public HeidenhainPathSmoothingSyntax()
    {
    }

    /// <summary>
    /// The element is ignored because the syntax holds no configurable state.
    /// </summary>
    public HeidenhainPathSmoothingSyntax( XElement src )
    {
    }

    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
        => new( XName );

    /// <inheritdoc/>
    public string Name => XName;
    #endregion

    /// <inheritdoc/>
    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var cur = json[ StringTable.CachedText293() ]?.AsObject();
        // stat stays null unless the cycle number equals 32 and a smoothing cycle object is
        // present.
        JsonObject? stat = cur?[ StringTable.CycleNumberKey() ]?.GetValue<int>() == 32
            ? cur![ StringTable.SmoothingCycleKey() ]?.AsObject() : default;

        // Lines other than the first, when they have no cycle-32 data, keep whatever smoothing
        // entry they already have.
        if ( stat == null )
        {
            // 先頭行で平滑化状態が無い場合は、無効な状態を明示して置く。
            if ( syntaxPieceNode.Previous is null && json[ StringTable.PathSmoothingKey() ] == null )
                json[ StringTable.PathSmoothingKey() ] = new JsonObject {
                    [ StringTable.EnabledKey() ] = false, [ StringTable.ModeKey() ] = StringTable.PathSmoothingModeText(),
                };
            return;
        }

        // The previous line's object is deep-cloned so that edits here never change that line, and
        // so the copy can be given a new parent in this line's tree. With no previous entry, the
        // line starts from an empty object.
        var anc = syntaxPieceNode.Previous?.Value.JsonObject[ StringTable.PathSmoothingKey() ]
                    ?.AsObject()?.DeepClone()?.AsObject()
               ?? new JsonObject( default( JsonNodeOptions? ) );

        anc.Remove( StringTable.ObsoleteEntryKey() );
        anc[ StringTable.ModeKey() ] = StringTable.PathSmoothingModeText();
        // Example: a tolerance of 0.05 gives enabled true with arc tolerance 0.05. A missing, zero
        // or negative tolerance gives enabled false and clears the three inherited tolerance and
        // speed keys.
        var stByX0 = SoftNcUtil.GetMachineStateDouble( stat, StringTable.CachedText322() );
        if ( stByX0 is { } sy && sy > 0.0 ) {
            anc[ StringTable.EnabledKey() ] = true;
            anc[ StringTable.ArcToleranceKey() ] = sy;
        } else {
            // 公差が正でなければ平滑化は無効: 前行から引き継いだ値を残さない。
            anc[ StringTable.EnabledKey() ] = false;
            anc.Remove( StringTable.ArcToleranceKey() );
            anc.Remove( StringTable.CornerToleranceKey() );
            anc.Remove( StringTable.MaxTraverseSpeedKey() );
        }
        // These copies run after the reset, so a corner tolerance or traverse speed given on this
        // cycle is kept even when smoothing is disabled. They are cloned because the source nodes
        // remain attached to stat.
        if ( stat[ StringTable.CornerToleranceKey() ] is { } z ) anc[ StringTable.CornerToleranceKey() ] = z.DeepClone();
        if ( stat[ StringTable.MaxTraverseSpeedKey() ] is { } x ) anc[ StringTable.MaxTraverseSpeedKey() ] = x.DeepClone();

        // The consumed cycle keys are removed and empty sections pruned before the result is
        // attached, so the new entry is not affected by the pruning.
        cur!.Remove( StringTable.SmoothingCycleKey() );
        cur.Remove( StringTable.CycleNumberKey() );
        cur.Remove( StringTable.CycleParametersKey() );
        SoftNcUtil.PruneEmptyEntries( json );
        json[ StringTable.PathSmoothingKey() ] = anc;
    }
}
