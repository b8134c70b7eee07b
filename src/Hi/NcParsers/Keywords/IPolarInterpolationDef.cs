/*
 * Declares two settable JsonObject properties holding polar interpolation data.
 */
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface IPolarInterpolationDef
{
    JsonObject PolarInterpolationState { get; set; }

    JsonObject ProgramPolarRxcz { get; set; }
}
