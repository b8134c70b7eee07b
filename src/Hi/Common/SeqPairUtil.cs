using Hi.Geom;

namespace Hi.Common;

/// <summary>Helpers on <see cref="SeqPair{T}"/>.</summary>
public static class SeqPairUtil
{
    /// <summary>The change from pre to cur.</summary>
    public static vec3d_t Delta(SeqPair<vec3d_t> seq) => seq.cur - seq.pre;
}
