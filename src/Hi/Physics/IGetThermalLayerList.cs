/*
 * Exposes one method returning a list of ThermalLayer1D.
 */
using System.Collections.Generic;

namespace Hi.Physics
{
    public interface IGetThermalLayerList
    {
        List<ThermalLayer1D> GetThermalLayerList();
    }
}
