using System.Globalization;

namespace Hi.Common;

/// <summary>Invariant-culture formatting.</summary>
public static class FormatUtil
{
    /// <summary><see cref="string.Format(IFormatProvider, string, object[])"/> with the invariant culture.</summary>
    public static string f(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
}
