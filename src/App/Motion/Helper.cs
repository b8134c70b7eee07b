/*
 * Parses bounded "#N" index strings and JSON numbers, and defines a single-use walker over syntax
 * pieces. The walker knows its owner piece and the parent walker found through that owner. It
 * keeps skip and stop flags and a pending piece sequence, and counts per name and index.
 * ScopeBinding pairs a piece sequence with a two-piece handler and compares by value.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.NcParsers.Syntaxs;

namespace App.Motion;

internal static class ValueParser
{
    /// <summary>
    ///     解析局部變數名稱，僅接受 <c>#NNNN</c> 格式
    ///     <para>回 true 表示輸入合法且落在允許範圍，並 out 該整數；其餘為 false</para>
    /// </summary>
    public static bool TryParseHashIndex(
        string text,
        int minIndex,
        int maxIndex,
        out int index)
    {
        // A false result leaves index at 0, except on a range failure, where index still holds the
        // parsed number.
        index = 0;
        if (string.IsNullOrEmpty(text) || text[0] != '#')
        {
            return false;
        }

        // The span skips the '#'. NumberStyles.Integer also accepts a sign and surrounding
        // whitespace, so "#-3" parses to -3 and then faces the range test.
        if (!int.TryParse(text.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
        {
            return false;
        }

        // Both bounds are inclusive. With min 1 and max 10, "#10" passes and "#12" fails.
        return index >= minIndex && !(index > maxIndex);
    }

    public static bool TryParseNumber(JsonNode node, out double value)
    {
        value = 0d;
        if (node == null)
        {
            return false;
        }

        // A numeric JSON value is read straight as a double.
        if (node is JsonValue jsonValue && jsonValue.TryGetValue(out value))
        {
            return true;
        }

        // Otherwise the node is read as a string, so a quoted number such as " 2.5 " is still
        // accepted after trimming.
        string text = node.GetValue<string>();

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The invariant culture expects a dot decimal separator, so "1,5" fails. The Float style
        // allows exponents, so "1e3" gives 1000.
        return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

internal sealed partial class SyntaxPieceWalker(
    int level,
    SyntaxPiece owner,
    Func<int, SyntaxPieceWalker.ScopeBinding> bindingFactory,
    CancellationToken cancellationToken
) : IEnumerable<SyntaxPiece>
{
    private readonly int depth = level;

    private readonly CancellationToken cancellation = cancellationToken;

    /// <summary>
    /// This is null when there is no owner.
    /// </summary>
    private readonly SyntaxPieceWalker parentWalker = owner?.GetPieceStatus();

    private readonly SyntaxPiece ownerPiece = owner;

    /// <summary>
    /// Set on the first GetEnumerator call so the walker can be enumerated only once.
    /// </summary>
    private bool enumerated;

    /// <summary>
    /// The constructor rejects a null factory immediately.
    /// </summary>
    private Func<int, ScopeBinding> factory = bindingFactory ?? throw new ArgumentNullException(nameof(bindingFactory));

    private IEnumerator<SyntaxPiece> enumerator;

    private bool skipRequested;

    /// <summary>
    /// Counters keyed by name and index, created on first use by Increment.
    /// </summary>
    private Dictionary<(string, int), int> indexCounts;

    private Dictionary<(string, int), int> otherIndexCounts;

    private IEnumerable<SyntaxPiece> pendingPieces;

    private bool stopRequested;

    private SyntaxPiece currentPiece;

    public SyntaxPiece Owner => ownerPiece;

    public SyntaxPieceWalker Parent => parentWalker;

    public SyntaxPiece Current
    {
        get => currentPiece;
        private set => currentPiece = value;
    }

    /// <summary>
    /// Returns the walker only while it has a live enumerator whose Current is this same piece
    /// instance. Otherwise it returns null.
    /// </summary>
    public static SyntaxPieceWalker FindWalker(SyntaxPiece piece)
    {
        SyntaxPieceWalker walker = piece?.GetPieceStatus();

        return walker?.enumerator == null || !ReferenceEquals(walker.Current, piece) ? null : walker;
    }

    public void SetPieces(IEnumerable<SyntaxPiece> pieces)
    {
        pendingPieces = pieces ?? throw new ArgumentNullException(nameof(pieces));
    }

    public void RequestSkip()
    {
        skipRequested = true;
    }

    public void RequestStop()
    {
        stopRequested = true;
    }

    /// <summary>
    /// Returns the count after incrementing. The first call for ("X", 1) gives 1 and the next gives
    /// 2. These counts are separate from NextOtherIndex.
    /// </summary>
    public int NextIndex(string name, int index)
    {
        return Increment(ref indexCounts, (name, index));
    }

    public int NextOtherIndex(string name, int index)
    {
        return Increment(ref otherIndexCounts, (name, index));
    }

    /// <summary>
    /// The next NextOtherIndex call for this key restarts at 1. This does nothing if no counter
    /// exists yet.
    /// </summary>
    public void RemoveOtherIndex(string name, int index)
    {
        otherIndexCounts?.Remove((name, index));
    }

    private static int Increment(ref Dictionary<(string, int), int> counts, (string, int) key)
    {
        counts ??= [];

        // A missing key leaves count at 0.
        counts.TryGetValue(key, out int count);

        // The assignment yields the stored value, which is the new count.
        return counts[key] = count + 1;
    }

    public IEnumerator<SyntaxPiece> GetEnumerator()
    {
        if (enumerated)
        {
            // A second enumeration attempt throws instead of restarting.
            throw new InvalidOperationException(StringTable.AlreadyEnumeratedMessage());
        }

        enumerated = true;

        return EnumeratePieces();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    internal readonly struct ScopeBinding(
        IEnumerable<SyntaxPiece> pieces,
        Action<SyntaxPiece, SyntaxPiece> handler
    ) : IEquatable<ScopeBinding>
    {
        private readonly IEnumerable<SyntaxPiece> boundPieces = pieces;

        private readonly Action<SyntaxPiece, SyntaxPiece> boundHandler = handler;

        public IEnumerable<SyntaxPiece> Pieces
        {
            get => boundPieces;
            init => boundPieces = value;
        }

        public Action<SyntaxPiece, SyntaxPiece> Handler
        {
            get => boundHandler;
            init => boundHandler = value;
        }

        public override string ToString()
        {
            StringBuilder? buffer = new();
            buffer.Append("SubstituteTuple");
            buffer.Append(" { ");
            // PrintMembers always returns true, so a space always precedes the closing brace,
            // giving "SubstituteTuple { Pieces = ..., Handler = ... }".
            if (PrintMembers(buffer))
            {
                buffer.Append(' ');
            }

            buffer.Append('}');
            return buffer.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append($"{nameof(Pieces)} = ");
            builder.Append(Pieces);
            builder.Append($", {nameof(Handler)} = ");
            builder.Append(Handler);
            return true;
        }

        public static bool operator !=(ScopeBinding left, ScopeBinding right)
        {
            return !(left == right);
        }

        public static bool operator ==(ScopeBinding left, ScopeBinding right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Null members hash as 0 under the default comparer.
            return -1521134295 * EqualityComparer<IEnumerable<SyntaxPiece>>.Default.GetHashCode(boundPieces) +
                   EqualityComparer<Action<SyntaxPiece, SyntaxPiece>>.Default.GetHashCode(boundHandler);
        }

        public override bool Equals([NotNullWhen(true)] object obj)
        {
            return obj is ScopeBinding other && Equals(other);
        }

        public bool Equals(ScopeBinding other)
        {
            // Delegates are equal when they share method and target. Sequences use their own
            // Equals, which is reference equality unless the type overrides it.
            return EqualityComparer<IEnumerable<SyntaxPiece>>.Default.Equals(boundPieces, other.boundPieces) &&
                   EqualityComparer<Action<SyntaxPiece, SyntaxPiece>>.Default.Equals(boundHandler, other.boundHandler);
        }

        /// <summary>
        /// Lets a binding be unpacked into its sequence and handler in one call.
        /// </summary>
        public void Split(out IEnumerable<SyntaxPiece> pieces, out Action<SyntaxPiece, SyntaxPiece> handler)
        {
            pieces = Pieces;
            handler = Handler;
        }
    }
}
