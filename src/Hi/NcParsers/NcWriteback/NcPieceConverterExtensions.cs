/*
 * Runs a piece converter over source pieces and returns the destination pieces as text lines. It
 * uses a fallback factory, so new pieces are numbered after the sources.
 */
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback
{
    public static class NcPieceConverterExtensions
    {
        extension(INcPieceConverter converter)
        {
            public IEnumerable<string> WriteLines(
                IEnumerable<SyntaxPiece> syntaxPieces,
                NcDiagnosticProgress conversionProgress)
            {
                // Input that is not a list is copied into one once, so the factory and the
                // converter see the same pieces. Null input becomes an empty list.
                var sourcePieces = syntaxPieces as IReadOnlyList<SyntaxPiece>;
                if (syntaxPieces is not IReadOnlyList<SyntaxPiece>)
                    sourcePieces = syntaxPieces?.ToList()
                        ?? new List<SyntaxPiece>();
                var sources = sourcePieces;
                var factory = NcDstPieceFactory.CreateFallback(sources);
                var conversion = converter.Convert(
                    sources,
                    factory,
                    conversionProgress);
                return conversion.DstPieces.ToLines();
            }
        }
    }
}
