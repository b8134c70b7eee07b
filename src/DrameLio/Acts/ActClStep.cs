/*
 * Holds one cutter-location position reached by a step of a move, together with the time that step
 * takes.
 */
using App.Localization;
using Hi.Geom;
using System;

namespace DrameLio.Acts
{
    public class ActClStep : IActMachineStep
    {
        private TimeSpan anA;
        private dvec3d_t ana;

        /// <summary>
        /// 所要時間.
        /// </summary>
        public TimeSpan ActDuration
        {
            get { return anA; }
            set { anA = value; }
        }

        public dvec3d_t Cl
        {
            get { return ana; }
            set { ana = value; }
        }

        public ActClStep(dvec3d_t cl, TimeSpan? timeSpan = null)
        {
            Cl = cl;
            // A null time span becomes TimeSpan.Zero, so ActDuration is never unset.
            ActDuration = timeSpan ?? TimeSpan.Zero;
        }

        public override string ToString()
        {
            return $"{StringTable.CachedString2966()}{StringTable.GetString677()}{Cl}{StringTable.CachedText110()}";
        }
    }
}
