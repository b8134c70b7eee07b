/*
 * Combines several material interfaces with a settable friction coefficient.
 */
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Physics
{
    public interface ISurfaceMaterial : IMakeXmlSource, IDuplicate, INameNote, IStructureMaterial
    {
        double FrictionCoefficient { get; set; }
    }
}
