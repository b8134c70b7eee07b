/*
 * Holds one force vector, in newtons, recorded at a time given in seconds.
 */
using Hi.Geom;

namespace Hi.MillingForces.Fittings
{
    public class TimeForce
    {
        public double Time_s { get; set; }
        public vec3d_t Force_N { get; set; }

        public TimeForce(double time_sec, vec3d_t force_N)
        {
            Time_s = time_sec;
            Force_N = force_N;
        }
    }
}
