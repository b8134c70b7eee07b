/*
 * A machining chain extended with XYZABC axes, display, bounding-box, naming and collision-pair
 * contracts. It also gives access to the spindle's DynamicRotation.
 */
using Hi.Collision;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;

namespace Hi.NcMech.Xyzabc
{
	public interface IXyzabcMachineTool : IMachiningChain, IMechanism, ITopo, IGetAsmb, IGetTopoIndex, IGetAnchor, IGetAnchoredDisplayeeList, IGetAnchorToSolidDictionary, IMakeXmlSource, DrameLio.Xyzabc.IXyzabcAxes, IDisplayee, IExpandToBox3d, INameNote, IGetCollisionIndexPairs
	{
		DynamicRotation GetSpindleTransformer();
	}
}
