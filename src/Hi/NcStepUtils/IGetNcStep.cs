/*
 * Contract for objects that can supply an INcStep0 instance.
 */
using Hi.MachiningSteps;

namespace Hi.NcStepUtils {

    public interface IGetNcStep {
        INcStep0 GetNcStep();
    }
}
