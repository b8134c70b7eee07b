using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// 変換元の <see cref="SyntaxPiece"/> 群を変換先の <see cref="SyntaxPiece"/> 群へ紐づけるためのヘルパです。
/// 値は <see cref="dstPiecesBySrcIndex"/> と <see cref="srcPieceByDstIndex"/> で双方向に保持します。
/// </summary>
public class NcPieceMap
{
    /// <summary>
    /// <c>SourceRef</c> セクションの名前
    /// </summary>
    public const string SourceRefSectionName = "SourceRef";

    /// <summary>
    /// 変換元の文番号と変換先の <see cref="SyntaxPiece"/> 群を紐づける
    /// </summary>
    private readonly Dictionary<int, List<SyntaxPiece>> dstPiecesBySrcIndex = [];

    /// <summary>
    /// 変換先の文番号と変換元の <see cref="SyntaxPiece"/> を紐づける
    /// </summary>
    private readonly Dictionary<int, SyntaxPiece> srcPieceByDstIndex = [];

    /// <summary>
    /// 変換元の<see cref="SyntaxPiece"/>を変換先の<see cref="SyntaxPiece"/>と紐づける
    /// </summary>
    /// <param name="srcPiece">変換元</param>
    /// <param name="dstPiece">変換先</param>
    public void Register(SyntaxPiece srcPiece, SyntaxPiece dstPiece)
    {
        if (srcPiece is null || dstPiece is null) return;

        if (!dstPiecesBySrcIndex.TryGetValue(srcPiece.SentenceIndex, out var l))
            dstPiecesBySrcIndex[srcPiece.SentenceIndex] = l = [];
        l.Add(dstPiece);
        srcPieceByDstIndex[dstPiece.SentenceIndex] = srcPiece;

        if (dstPiece.JsonObject is { } dstObj)
        {
            // 変換先文の json に SourceRef セクションを書き出す。
            // 記録するのは変換元の文番号とその出自（ファイル番号と行番号）とする。
            var sourceRef = new JsonObject{[JsonConst.SentenceIndex] = srcPiece.SentenceIndex};
            if (srcPiece.Sentence?.CharIndexSegment?.Begin is { } begin)
            {
                sourceRef[JsonConst.SentenceFileIndex] = begin.FileIndex;
                sourceRef[JsonConst.SentenceLineIndex] = begin.LineIndex;
            }
            dstObj[JsonConst.SectionSourceRef] = sourceRef;
        }
    }

    /// <summary>
    /// 変換元の文番号から変換先の<see cref="SyntaxPiece"/>を返す
    /// </summary>
    /// <param name="srcSentenceIndex">変換元の文番号</param>
    /// <returns></returns>
    public IReadOnlyList<SyntaxPiece> GetDstPieces(int srcSentenceIndex)
        => dstPiecesBySrcIndex.TryGetValue(srcSentenceIndex, out var l)
        ? l
        : [];

    /// <summary>
    /// 変換先の文番号から変換元の<see cref="SyntaxPiece"/>を返す
    /// </summary>
    /// <param name="dstSentenceIndex">変換先の文番号</param>
    public SyntaxPiece? GetSrcPiece(int dstSentenceIndex)
        => srcPieceByDstIndex.TryGetValue(dstSentenceIndex, out var p)
        ? p
        : null;

    /// <summary>
    /// 変換元文番号の列挙出力
    /// </summary>
    public IReadOnlyCollection<int> SrcSentenceIndices => dstPiecesBySrcIndex.Keys;

    /// <summary>
    /// 変換先文番号の列挙出力
    /// </summary>
    public IReadOnlyCollection<int> DstSentenceIndices => srcPieceByDstIndex.Keys;
}
