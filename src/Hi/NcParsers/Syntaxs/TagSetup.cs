namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// Tag with its setup text and the original source text.
/// </summary>
/// <param name="Tag">The tag.</param>
/// <param name="Setup">The setup text of the tag.</param>
/// <param name="OriginalText">The original source text.</param>
public record TagSetup(string Tag, string Setup, string OriginalText);
