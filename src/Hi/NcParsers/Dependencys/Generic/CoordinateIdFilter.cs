/*
 * Tells whether a coordinate config already lists the id of one table entry; used to send each
 * entry of a loaded table to the config that owns that coordinate system.
 */
using System.Collections.Generic;
using System.Linq;
using Hi.Geom;

namespace Hi.NcParsers.Dependencys.Generic;

public class CoordinateIdFilter
{
    public KeyValuePair<string, vec3d_t> CoordinateEntry { get; set; }

    public bool HasCoordinateId(IIsoCoordinateConfig config)
        => config?.CoordinateIds?.Contains(CoordinateEntry.Key) == true;
}
