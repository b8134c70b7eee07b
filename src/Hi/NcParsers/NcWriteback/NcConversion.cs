/*
 * Collects destination pieces in output order and records each one's source piece in a map, so
 * output can be traced back to its source.
 */
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback
{
    public class NcConversion
    {
        private readonly List<SyntaxPiece> dstPieces = new();
        private readonly NcPieceMap map = new();
        public string? SrcFilePath { get; set; }
        public string? DstFilePath { get; set; }
        public IReadOnlyList<SyntaxPiece> DstPieces => dstPieces;
        public NcPieceMap Map => map;
        public void Add(
            SyntaxPiece? srcPiece,
            SyntaxPiece? dstPiece)
        {
            // A null destination is dropped and leaves both the list and the map unchanged; a null
            // source is still registered.
            if (dstPiece == null)
                return;
            dstPieces.Add(dstPiece);
            Map.Register(srcPiece, dstPiece);
        }
    }
}
