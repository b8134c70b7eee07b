/*
 * Declares a single settable positioning mode string for implementers to expose.
 */
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface IPositioningModeDef
{
    string PositioningMode { get; set; }
}
