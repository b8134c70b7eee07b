/*
 * Top-level data shape for a parsed line: the text still left unhandled, a Siemens value, and,
 * under common, strings and flag lists for content that was skipped, ignored, unsupported,
 * unexpected or unknown. All are plain pass-through properties.
 */
using DrameLio;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.CmdBased;

public class Root
{
    string? unManagedText;
    public string? UnManagedText { get => unManagedText; set => unManagedText = value; }
    /// <summary>
    /// Typed as object rather than the Siemens class, so any value can be stored; with no
    /// initializer it reads null until set.
    /// </summary>
    object siemens;
    public object Siemens { get => siemens; set => siemens = value; }
    #region common
    List<string>? skippedFlags;
    public List<string>? SkippedFlags { get => skippedFlags; set => skippedFlags = value; }

    string? skipped;
    public string? Skipped { get => skipped; set => skipped = value; }

    string? ignored;
    public string? Ignored { get => ignored; set => ignored = value; }

    List<string>? unSupportedFlags;
    public List<string>? UnSupportedFlags { get => unSupportedFlags; set => unSupportedFlags = value; }

    string? unSupported;
    public string? UnSupported { get => unSupported; set => unSupported = value; }

    List<string>? unExpectedFlags;
    public List<string>? UnExpectedFlags { get => unExpectedFlags; set => unExpectedFlags = value; }

    List<string>? unknownFlags;
    public List<string>? UnknownFlags { get => unknownFlags; set => unknownFlags = value; }
    #endregion
}
