using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// <see cref="SyntaxPiece"/> 列から文字列列（<see cref="string"/>列）への変換
/// を提供する静的ユーティリティです。
/// </summary>
public static class NcPieceTextUtil
{
    /// <summary>
    /// <see cref="SyntaxPiece"/> 列から文字列列を生成します。
    /// １要素に複数行がある場合は <c>\n</c> で分解します。
    /// </summary>
    /// <param name="syntaxPieces">変換元</param>
    /// <returns>Enumerable of <see cref="string"/></returns>
    public static IEnumerable<string> ToLines(this IEnumerable<SyntaxPiece> syntaxPieces)
    {
        if (syntaxPieces is null)
            yield break;

        foreach (var p in syntaxPieces)
        {
            var sentence = p?.Sentence;
            if (sentence is null)
                continue;

            var text = sentence.BlockText ?? string.Empty;
            if (text.IndexOf('\n') < 0)
            {
                yield return text;
                continue;
            }

            var parts = text.Split('\n');
            foreach (var part in parts)
                yield return part.TrimEnd('\r');
        }
    }
}
