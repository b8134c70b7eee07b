using System.Collections.Generic;
using System.Linq;
using Hi.MachiningProcs;
using Hi.Milling;

namespace Hi.MachiningSteps
{
    /// <summary>Which read prerequisites are not met yet, for the non-mandatory ones — the spindle capability of a key that needs it
    /// (<see cref="StepPresentCatalog.KeysNeedingSpindleCapability"/>, keyed by the same strings as the catalog) — and a single structured account of why
    /// the capability check failed.</summary>
    public sealed class StepKeyAbsence {
        private static readonly IReadOnlySet<string> EmptyKeys = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>No absence — no key withheld, nothing at fault.</summary>
        public static StepKeyAbsence None { get; } = new StepKeyAbsence( SpindleCapabilityAbsence.None , EmptyKeys , null , null );

        private StepKeyAbsence(SpindleCapabilityAbsence spindleCapability , IReadOnlySet<string> keys , string spindleCapabilityFile , string fault) {
            this.SpindleCapability = spindleCapability;
            this.Keys = keys;
            this.SpindleCapabilityFile = spindleCapabilityFile;
            this.Fault = fault;
        }
        /// <summary>The state of the spindle capability the cache is built from.</summary>
        public SpindleCapabilityAbsence SpindleCapability { get; }
        /// <summary>The keys withheld because of the spindle capability; empty when nothing is withheld.</summary>
        public IReadOnlySet<string> Keys { get; }
        /// <summary>The spindle capability file in use, when that file could not be read — the thing the user should check; absent otherwise.</summary>
        public string SpindleCapabilityFile { get; }
        /// <summary>The message of the first exception thrown while building the spindle-speed cache, when the build failed that way;
        /// absent otherwise.</summary>
        public string Fault { get; }

        /// <summary>Whether no key is withheld.</summary>
        public bool IsEmpty => this.Keys.Count == 0;

        /// <summary>Whether this describes the same situation as <paramref name="other"/> — same state, same keys, same file in use, same
        /// underlying fault — so a caller checking state can tell a genuine change from a repeat.</summary>
        public bool IsSameAs(StepKeyAbsence other) {
            return other != null
                && other.SpindleCapability == this.SpindleCapability
                && (ReferenceEquals(other.Keys , this.Keys) || other.Keys.SetEquals(this.Keys))
                && other.SpindleCapabilityFile == this.SpindleCapabilityFile
                && other.Fault == this.Fault;
        }

        private static readonly System.Lazy<IReadOnlySet<string>> keysNeedingSpindleCapability
            = new System.Lazy<IReadOnlySet<string>>(() => new HashSet<string>(StepPresentCatalog.KeysNeedingSpindleCapability.Keys , System.StringComparer.Ordinal));
        private static readonly System.Lazy<IReadOnlySet<string>> keysNeedingSpindleCapabilityCache
            = new System.Lazy<IReadOnlySet<string>>(() => new HashSet<string>(
                StepPresentCatalog.KeysNeedingSpindleCapability.Where(entry => entry.Value == SpindleCapabilityNeed.SpeedCache).Select(entry => entry.Key)
                , System.StringComparer.Ordinal));

        /// <summary>Reads whether the spindle-speed cache can be built for <paramref name="spindleCapability"/>, trying a few spindle speeds.
        /// Without a capability every key that needs one is withheld; <paramref name="spindleCapabilityFile"/> keeps the "spindle capability is
        /// not set" case apart from a file that could not be read. <see cref="None"/> as soon as one build succeeds; otherwise the keys that
        /// depend on the cache are withheld, because the continuous condition is not set or because no build succeeded (then
        /// <see cref="Fault"/> keeps the first exception's message).</summary>
        public static StepKeyAbsence Of(Hi.Milling.SpindleCapability spindleCapability , string spindleCapabilityFile) {
            if (spindleCapability == null)
                return string.IsNullOrEmpty(spindleCapabilityFile)
                    ? new StepKeyAbsence( SpindleCapabilityAbsence.NotSet , keysNeedingSpindleCapability.Value , null , null )
                    : new StepKeyAbsence( SpindleCapabilityAbsence.FileUnreadable , keysNeedingSpindleCapability.Value , spindleCapabilityFile , null );
            string fault = null;
            foreach (var speed in EverySpindleSpeedOf(spindleCapability)) {
                try {
                    SpindleSpeedCacheWarning warning;
                    if (SpindleSpeedCache.Create(spindleCapability , speed , null , out warning) != null) return None;
                    if (warning == SpindleSpeedCacheWarning.ContinuousConditionNotSet)
                        return new StepKeyAbsence( SpindleCapabilityAbsence.NoContinuousCondition , keysNeedingSpindleCapabilityCache.Value , null , null );
                } catch (System.Exception e) {
                    if (fault == null) fault = e.Message;
                }
            }
            return new StepKeyAbsence( SpindleCapabilityAbsence.CacheNotBuilt , keysNeedingSpindleCapabilityCache.Value , null , fault );
        }

        /// <summary>The spindle speeds the cache build is tried with: half and twice the gear-shift spindle speed, converted by 2π, when
        /// the capability has a usable one; else a single fixed speed.</summary>
        private static IEnumerable<double> EverySpindleSpeedOf(Hi.Milling.SpindleCapability spindleCapability) {
            if (spindleCapability.GearShiftSpindleSpeed_cycleds is double speed && double.IsFinite(speed) && speed > 0) {
                yield return speed / 2 * 2 * System.Math.PI;
                yield return 2 * speed * 2 * System.Math.PI;
            } else {
                yield return 104.71975511965978;
            }
        }
    }
}
