using Hi.Geom;

namespace Hi.Coloring
{
    /// <summary>
    /// A fixed colour, used as the state of a step that has no quantities yet.
    /// </summary>
    public class RgbSeed : IGetRgb
    {
        public RgbSeed(vec3d_t rgb) { Rgb = rgb; }

        public vec3d_t Rgb { get; }

        public bool TryGetRgb(ref vec3d_t rgb)
        {
            rgb = Rgb;
            return true;
        }
    }
}
