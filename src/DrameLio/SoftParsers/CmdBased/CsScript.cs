/*
 * Plain data holder for two nullable script strings, BeginScript and EndScript, with no logic or
 * validation.
 */
using DrameLio;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.CmdBased;

public class CsScript
{
    string? beginScript;
    public string? BeginScript { get => beginScript; set => beginScript = value; } // BeginScript

    string? endScript;
    public string? EndScript { get => endScript; set => endScript = value; } // EndScript
}
