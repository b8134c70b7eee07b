namespace Hi.NcParsers;
/// <summary>
/// 数控语句与其在代码文件中的索引。
/// </summary>
/// <param name="Sentence">数控语句。</param>
/// <param name="SentenceIndex">数控代码块在代码文件中的行索引。</param>
public record IndexedSentence(Sentence Sentence, int SentenceIndex) : ISentenceCarrier
{
    /// <summary>
    /// 获取数控语句。
    /// </summary>
    /// <returns>数控语句。</returns>
    public Sentence GetSentence() => Sentence;
}
