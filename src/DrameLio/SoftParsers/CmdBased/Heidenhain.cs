/*
 * Data shape for Heidenhain-specific results: five nullable FN strings, a cycle number and title,
 * and two flag lists. Each property is a plain pass-through to its backing field with no checks,
 * so strings and lists stay null until a caller assigns them.
 */
using DrameLio;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.CmdBased;

public class Heidenhain
{
    #region FN functions
    string? fn0;
    public string? FN0 { get => fn0; set => fn0 = value; } // FN0

    string? fn1;
    public string? FN1 { get => fn1; set => fn1 = value; } // FN1

    string? fn2;
    public string? FN2 { get => fn2; set => fn2 = value; } // FN2

    string? fn3;
    public string? FN3 { get => fn3; set => fn3 = value; } // FN3

    string? fn4;
    public string? FN4 { get => fn4; set => fn4 = value; } // FN4

    string? fn5;
    public string? FN5 { get => fn5; set => fn5 = value; } // FN5
    #endregion

    /// <summary>
    /// Being an int, an unset cycle number reads as 0, not null, so 0 can't be told apart from no
    /// value.
    /// </summary>
    int cyclDef;
    /// <summary>
    /// ● ● 30 CYCL DEF 7.0 DATUM
    /// </summary>
    public int CyclDef { get => cyclDef; set => cyclDef = value; }

    string? cyclTitle;
    /// <summary>
    /// ● ● 30 CYCL DEF 7.0 DATUM (循环名称)
    /// </summary>
    public string? CyclTitle { get => cyclTitle; set => cyclTitle = value; }

    public class DatumSetting
    {
    }

    public class DatumShift
    {
    }


    List<string>? flags;
    public List<string>? Flags { get => flags; set => flags = value; }

    List<string>? unSupportedFlags;
    public List<string>? UnSupportedFlags { get => unSupportedFlags; set => unSupportedFlags = value; }
}
