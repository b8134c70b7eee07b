/*
 * Converts syntax pieces into an NcConversion for TargetBrand, using the given piece factory and
 * reporting to the progress.
 */
using System.Collections.Generic;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback
{
    public interface INcPieceConverter
    {
        string TargetBrand { get; }

        NcConversion Convert(
            IEnumerable<SyntaxPiece> syntaxPieces,
            NcDstPieceFactory dstPieceFactory,
            NcDiagnosticProgress conversionProgress);
    }
}
