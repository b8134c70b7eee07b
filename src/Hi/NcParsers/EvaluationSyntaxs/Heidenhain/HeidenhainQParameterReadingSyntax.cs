/*
 * Takes Q and QR assignments out of a block's local variables and routes each by index. QR 0–499
 * and Q up to 99 go into the HeidenhainQParameterTable dependency, and Q100–199 are reported as
 * unsupported. Q200–1999 become global variables carried from block to block. The carried globals
 * are first copied from the previous block, so each block holds the accumulated values. Handled
 * keys are removed and emptied containers are pruned.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using App.Localization;
using App.Motion;

namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain;

public class HeidenhainQParameterReadingSyntax : Syntaxs.ISituNcSyntax, Common.XmlUtils.IMakeXmlSource
{
    #region XML

    public static void Reg( Common.XmlUtils.XFactory? factory = null )
    {
        if( factory == null ) factory = Common.XmlUtils.XFactory.Default;

        // The Q-parameter table's own XML generator is registered alongside, so a factory that
        // reads this syntax can also read that dependency.
        Dependencys.Heidenhain.HeidenhainQParameterTable.Reg( factory );

        factory.Generators.TryAdd( XName, ( src, baseDirectory, relFile, progress, arg ) =>
            new HeidenhainQParameterReadingSyntax( src ) );
    }

    public static string XName => "ParsingScript.EvaluationSyntaxs.Heidenhain.QParameterReadingSyntax";

    public HeidenhainQParameterReadingSyntax()
    {
    }

    /// <summary>
    /// The element content is ignored; this syntax has no configurable settings.
    /// </summary>
    public HeidenhainQParameterReadingSyntax( System.Xml.Linq.XElement src )
    {
    }

    public System.Xml.Linq.XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
    {
        return new System.Xml.Linq.XElement( XName );
    }

    #endregion XML

    public string Name => XName;

    public void Build(
        Common.Collections.LazyLinkedListNode<Syntaxs.SyntaxPiece> syntaxPieceNode,
        List<Dependencys.INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress )
    {
        var root = syntaxPieceNode.Value.JsonObject;

        // 前ブロックから引き継ぐグローバル値。
        var carried = new JsonObject();
        // Entries are deep-cloned so that changes made in this block do not alter the previous
        // block's nodes.
        if( syntaxPieceNode.Previous?.Value.JsonObject[ StringTable.CarriedSlotKey() ] is JsonObject previousSlot )
        {
            if( previousSlot[ StringTable.GlobalVariablesKey() ] is JsonObject previousVariables )
            {
                foreach( var entry in previousVariables )
                    carried[ entry.Key ] = entry.Value?.DeepClone();
            }
        }

        var rpn = SoftNcUtil.GetNestedObject( root )?[ XmlNames.LocalVariablesKey ] as JsonObject;
        var removed = false;
        if( rpn != null )
        {
            var table = ncDependencyList?.OfType<Dependencys.Heidenhain.HeidenhainQParameterTable>().FirstOrDefault();
            // Keys are collected and removed after the loop rather than changing rpn while it is
            // enumerated.
            var handledKeys = new List<string>();
            foreach( var entry in rpn )
            {
                if( QPrefixParser.TryParseQrNumber( entry.Key, out var qrIndex ) )
                {
                    // A QR entry is consumed only when a table exists, the index is within 0–499
                    // and the value is numeric; otherwise it stays in the local variables.
                    if( table != null && qrIndex >= 0 && qrIndex <= 499 && ValueParser.TryParseNumber( entry.Value, out var qrValue ) )
                    {
                        table.SetQRVariable( qrIndex, qrValue );
                        handledKeys.Add( entry.Key );
                    }
                }
                else if( QPrefixParser.TryParseQNumber( entry.Key, out var qIndex ) )
                {
                    // Without a table or a numeric value, a Q entry up to 99 is left in place.
                    if( qIndex <= 99 )
                    {
                        if( table != null && ValueParser.TryParseNumber( entry.Value, out var qValue ) )
                        {
                            table.SetVariable( qIndex, qValue );
                            handledKeys.Add( entry.Key );
                        }
                    }
                    else if( qIndex <= 199 )
                    {
                        // A numeric Q100–199 entry is warned about and then dropped, so it does
                        // not reach later syntaxes.
                        if( ValueParser.TryParseNumber( entry.Value, out _ ) )
                        {
                            ncDiagnosticProgress?.UnsupportedWarningFmt( syntaxPieceNode.Value,
                                StringTable.QParameterUnsupportedWarningId(),
                                FormattableStringFactory.Create( StringTable.QParameterUnsupportedWarningFormat(), entry.Key ), null );
                            handledKeys.Add( entry.Key );
                        }
                    }
                    else if( qIndex <= 1999 && ValueParser.TryParseNumber( entry.Value, out var globalValue ) )
                    {
                        // A value assigned in this block overwrites the inherited one; for
                        // example, Q1500 set to 4 replaces the carried entry for index 1500.
                        // Indices above 1999 are left untouched.
                        carried[ StringTable.CachedText332() + qIndex.ToString() ] = globalValue;
                        handledKeys.Add( entry.Key );
                    }
                }
            }

            foreach( var key in handledKeys )
                rpn.Remove( key );
            removed = handledKeys.Count > 0;
        }

        // The carried slot is created only when there is at least one global to store.
        if( carried.Count > 0 )
        {
            if( root[ StringTable.CarriedSlotKey() ] is not JsonObject slot )
            {
                slot = new JsonObject();
                root[ StringTable.CarriedSlotKey() ] = slot;
            }

            // If globals already exist in this block, their values win and carried entries only
            // fill in missing keys; otherwise the carried object is attached as a whole.
            if( slot[ StringTable.GlobalVariablesKey() ] is JsonObject variables )
            {
                foreach( var entry in carried )
                {
                    if( !variables.ContainsKey( entry.Key ) )
                        variables[ entry.Key ] = entry.Value?.DeepClone();
                }
            }
            else
                slot[ StringTable.GlobalVariablesKey() ] = carried;
        }

        // Pruning runs only when at least one entry was removed.
        if( removed )
            SoftNcUtil.PruneEmptyEntries( root );
    }
}
