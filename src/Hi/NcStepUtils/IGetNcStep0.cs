/*
 * Lets an object hand out an INcStep0 through a single method.
 */
namespace Hi.NcStepUtils
{
    public interface IGetNcStep0
    {
        INcStep0 GetNcStep();
    }
}
