/*
 * Defines how source syntax pieces are turned into output text lines for a target brand, with
 * extra lines emitted after all pieces.
 */
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback
{
    public interface INcSentenceComposer
    {
        string TargetBrand { get; }
        IEnumerable<string> ComposeLines(
            SyntaxPiece srcPiece,
            NcDiagnosticProgress conversionProgress);
        IEnumerable<string> ComposeTrailerLines(
            NcDiagnosticProgress conversionProgress);
        /// <summary>
        /// Defaults to null unless an implementation overrides it.
        /// </summary>
        SyntaxPiece? SourcePieceOfTheLineYielded => null;
    }
}
