/*
 * Holds one machine XYZ target position together with the time it takes to reach it.
 */
using Hi.Common;
using Hi.Geom;
using System;
namespace DrameLio.Acts
{
    public class ActMcXyzStep : IActDuration, IAct, IActMachineStep
    {
        private vec3d_t mcXyz;

        public vec3d_t McXyz
        {
            get { return mcXyz; }
            set { mcXyz = value; }
        }

        private TimeSpan duration;

        public TimeSpan ActDuration
        {
            get { return duration; }
            set { duration = value; }
        }

        /// <summary>
        /// Leaves ActDuration at TimeSpan.Zero and McXyz at its default value until they are set.
        /// </summary>
        public ActMcXyzStep()
        {
        }

        public ActMcXyzStep(vec3d_t mcXyz, TimeSpan actDuration)
        {
            McXyz = mcXyz;
            ActDuration = actDuration;
        }

        public override string ToString() => $"S: {McXyz} --> {ActDuration.TotalSeconds}";
    }
}
