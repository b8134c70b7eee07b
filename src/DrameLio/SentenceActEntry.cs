namespace DrameLio;
/// <summary>
/// The sentence-act-entry record.
/// </summary>
/// <param name="Sentence">The NC parser <paramref name="Sentence"/>.</param>
/// <param name="Act">The numerical core  <paramref name="Act"/>.</param>
public record SentenceActEntry(Hi.NcParsers.Sentence Sentence, Acts.IAct Act);
