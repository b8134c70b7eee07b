/*
 * Plain data holder implementing Cmds.ICmd for a parsed comment: its marker symbol, its text both
 * with and without that symbol, and OralContent. All four are nullable and stay null until
 * assigned.
 */
using DrameLio;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.CmdBased;

public class Comment : Cmds.ICmd
{
    string? symbol;
    public string? Symbol { get { return symbol; } set { symbol = value; } } // Symbol

    string? contentWithSymbol;
    public string? ContentWithSymbol { get => contentWithSymbol; set => contentWithSymbol = value; }
    string? contentWithoutSymbol;
    public string? ContentWithoutSymbol { get => contentWithoutSymbol; set => contentWithoutSymbol = value; }
    string? oralContent;
    public string? OralContent { get => oralContent; set => oralContent = value; }
}
