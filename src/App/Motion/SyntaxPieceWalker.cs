using Hi.NcParsers.Syntaxs;

namespace App.Motion;

/// <summary>
/// Walks the pieces of a called program <c>depth</c> times (the call's repetition count), one
/// scope from the binding factory per repetition. Each piece gets the binding's handler (with the
/// piece walked before it, null for the first), is marked with this walker and becomes Current
/// while the layers work on it. A skip request ends the current repetition, a stop request the
/// whole walk, and SetPieces replaces the rest of the current repetition's pieces.
/// </summary>
internal sealed partial class SyntaxPieceWalker
{
    private IEnumerator<SyntaxPiece> EnumeratePieces()
    {
        SyntaxPiece previous = null;
        for (int idx = 0; idx < depth && !stopRequested && !cancellation.IsCancellationRequested; idx++)
        {
            factory(idx).Split(out var pieces, out var handler);
            skipRequested = false;
            enumerator = pieces.GetEnumerator();
            try
            {
                while (!skipRequested && !stopRequested && !cancellation.IsCancellationRequested)
                {
                    if (pendingPieces is { } replacement)
                    {
                        pendingPieces = null;
                        enumerator.Dispose();
                        enumerator = replacement.GetEnumerator();
                    }
                    if (!enumerator.MoveNext())
                        break;
                    var piece = enumerator.Current;
                    handler?.Invoke(piece, previous);
                    piece.SetPieceStatus(this);
                    Current = previous = piece;
                    yield return piece;
                }
            }
            finally
            {
                enumerator.Dispose();
                enumerator = null;
            }
        }
        Current = null;
    }
}
