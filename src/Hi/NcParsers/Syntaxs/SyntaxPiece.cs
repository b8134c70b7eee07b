using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using App.Localization;
using App.Motion;

namespace Hi.NcParsers.Syntaxs;

public partial class SyntaxPiece : ISentenceCarrier, IGetSentence, ISentenceIndexed {
    private Sentence _sentence;


    public SyntaxPiece(Sentence sentence, JsonObject jsonObject, int sentenceIndex) {
        this.Sentence = sentence;
        JsonObject = jsonObject;
        SentenceIndex = sentenceIndex;
    }

    public override string ToString() => $"{StringTable.CachedString2996()}{this.Sentence.BlockText}{StringTable.CachedString2996()}{Environment.NewLine}{JsonObject.ToJsonString(NcSyntaxUtil.GetJsonOptions())}";


    public Sentence Sentence {
        get => _sentence;
        set => _sentence = value;
    }

    public JsonObject? JsonObject {
        get => Volatile.Read(in _obj) ?? (Volatile.Read(in _bytes) is { } b ? JsonNode.Parse(b)!.AsObject() : null);
        set { Volatile.Write(ref _obj, value); Volatile.Write(ref _bytes, null); }
    }

    private JsonObject? _obj;
    private byte[]? _bytes;

    private bool _carried;
    private SyntaxPieceWalker? _pieceStatus;
    private bool _pending;

    /// <summary>
    /// True when the token holds canonical JSON bytes with no live node graph -- the state
    /// reached after <see cref="Freeze"/>.
    /// </summary>
    public bool IsFrozen => Volatile.Read(in _obj) is null && Volatile.Read(in _bytes) is not null;

    /// <summary>
    /// Freeze-for-retention: switch the payload to its canonical UTF-8 JSON byte string, dropping
    /// the live node graph. Reading <see cref="JsonObject"/> afterwards inflates the bytes back
    /// into a node.
    /// </summary>
    public void Freeze() {
        if (Volatile.Read(in _obj) is not { } node) { return; }
        Volatile.Write(ref _bytes, JsonSerializer.SerializeToUtf8Bytes(node, Hi.Common.JsonUtil.CompactNanOptions));
        Volatile.Write(ref _obj, null);
    }

    /// <summary>
    /// The UTF-8 JSON byte string this token was <see cref="Freeze"/>d to, or a one-time
    /// serialisation of a live node (computed and returned without caching).
    /// </summary>
    internal ReadOnlyMemory<byte> GetJsonBytes(out bool hasJson) {
        if (Volatile.Read(in _obj) is not { } node) {
            if (Volatile.Read(in _bytes) is { } b) { hasJson = true; return b; }
            node = Volatile.Read(in _obj);
        }
        if (node is not null) { hasJson = true; return JsonSerializer.SerializeToUtf8Bytes(node, Hi.Common.JsonUtil.CompactNanOptions); }
        hasJson = false; return ReadOnlyMemory<byte>.Empty;
    }

    internal bool GetCarried() => _carried;
    internal void SetCarried(bool value) => _carried = value;

    internal SyntaxPieceWalker? GetPieceStatus() => _pieceStatus;
    internal void SetPieceStatus(SyntaxPieceWalker? value) => _pieceStatus = value;

    internal bool GetPending() => _pending;
    internal void SetPending(bool value) => _pending = value;

    public int PlayStepIndex { get; set; } = -1;
    public int PlayOrdinal { get; set; } = -1;

    public int SentenceIndex { get; }

    public Sentence GetSentence() => Sentence;
}
