namespace Hi.Common;

/// <summary>
/// Localisation of text; with no translation table loaded the text is returned as given.
/// </summary>
public static class LC
{
    public static Func<string, string?>? Translator { get; set; }

    public static string L(string text) => Translator?.Invoke(text) ?? text;
}
