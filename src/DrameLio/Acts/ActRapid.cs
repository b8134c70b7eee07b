/*
 * Marks a rapid move; the rapid feedrate goes unchanged to the ActFeedrate base.
 */
using Hi.Geom;
using DrameLio.Acts;
using Hi.Common;

namespace DrameLio.Acts
{
    public class ActRapid : ActFeedrate
    {
        public ActRapid(double rapidFeedrate_mmds) : base(rapidFeedrate_mmds)
        {
        }

        public override string ToString() => $"R: V = {CommandedClFeedrate_mmdmin}";
    }
}
