/*
 * Plain data holder pairing a nullable marker symbol with an integer number that defaults to 0.
 */
using DrameLio;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.CmdBased;

public class IndexNote
{
    string? symbol;
    public string? Symbol { get => symbol; set => symbol = value; }

    int number;
    public int Number { get => number; set => number = value; }
}
