using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Milling.Cutters;

/// <summary>A revolved profile of a cutter part: its (z, r) list and the solid it spins.</summary>
public interface IShaperProfile : IGetZrList, IGenStl, IMakeXmlSource, IDuplicate, IClearCache
{
}
