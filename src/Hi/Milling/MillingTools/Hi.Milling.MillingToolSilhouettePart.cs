using Hi.Geom;
using System.Collections.Generic;

namespace Hi.Milling.MillingTools;

/// <summary>
/// A single silhouette part of a milling tool, given as an outline in tool-local
/// (z, r) coordinates with the cutter axis along +Z.
/// </summary>
/// <param name="Outline">The outline points.</param>
/// <param name="IsEnvelope">Whether this part is the envelope band.</param>
public sealed record MillingToolSilhouettePart(IReadOnlyList<PairZr> Outline, bool IsEnvelope);
