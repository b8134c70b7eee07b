/*
 * A monitored source with a settable colour guide that acquires an NC step, given a cancellation
 * token.
 */
using Hi.Common.XmlUtils;
using System.Threading;

namespace Hi.NcStepUtils
{
    public interface INcStepMonitee : IMakeXmlSource
    {
        Coloring.IColorGuide ColorGuide { get; set; }
        INcStep0 AquireNcStep(CancellationToken cancellationToken);
    }
}
