/*
 * Builds a delegate that makes a destination piece factory for each output path. Sentence and file
 * indices come from counter dependencies when present. Without them, numbering continues past the
 * highest values found in the source pieces. Every factory the delegate returns shares one
 * sentence allocator.
 */
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// 書き戻しセッションで使う、変換先の<see cref="NcDstPieceFactory"/>の生成などを扱う静的ユーティリティです。
/// </summary>
public static class NcWritebackSessionUtil
{
    /// <summary>
    /// 整形命令指定の置換キーワードのひとつ
    /// </summary>
    public const string RelNcFileTemplateReplacingKeyword = "[NcFile]";
    /// <summary>
    /// 整形命令指定の置換キーワードのひとつ
    /// </summary>
    public const string NcNameTemplateReplacingKeyword = "[NcName]";

    /// <summary>
    /// 転写先の<see cref="NcDstPieceFactory"/>生成器を生産するデリゲート
    /// </summary>
    /// <param name="dependencies">変換先ファイルの依存関係（文番号・ファイル番号の採番器を使用します）</param>
    /// <param name="srcPieces">変換対象の文</param>
    /// <returns>出力ファイルパスから<see cref="NcDstPieceFactory"/>生成器を生産するデリゲート</returns>
    public static Func<string, NcDstPieceFactory> CreateDstPieceFactoryProvider(IEnumerable<INcDependency>? dependencies, IEnumerable<SyntaxPiece> srcPieces)
    {
        var sentenceCounter = dependencies?.OfType<SentenceIndexCounterDependency>().FirstOrDefault();
        var fileCounter = dependencies?.OfType<FileIndexCounterDependency>().FirstOrDefault();
        Func<int> allocateSentenceIndex =
            sentenceCounter is not null
            ? sentenceCounter.Allocate
            : ((Func<Func<int>>)(() =>
            {
                // This runs immediately, not on first allocation. For indices 3, 7 and 5 the max
                // is 7, so allocation gives 8, 9 and so on. With no pieces it starts at 0.
                var sentenceIndexMax = srcPieces
                .Select(piece => piece.SentenceIndex)
                .DefaultIfEmpty(-1)
                .Max();
                var count = sentenceIndexMax;
                return () => ++count;
            }))();

        // Pieces without a begin position count as file -1.
        var dstFileIndex = -1;
        if (fileCounter is null)
            dstFileIndex = srcPieces
                .Select(piece => piece.Sentence?.CharIndexSegment?.Begin?.FileIndex ?? -1)
                .DefaultIfEmpty(-1)
                .Max();

        // Each call takes a new file index. If the source files are 0 and 2, the first output is
        // file 3 and the next is file 4.
        return dstFilePath
            => new()
            {
                DstFilePath = dstFilePath,
                DstFileIndex = fileCounter?.Allocate() ?? ++dstFileIndex,
                AllocateSentenceIndex = allocateSentenceIndex
            };
    }
}
