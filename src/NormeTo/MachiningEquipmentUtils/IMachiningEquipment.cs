/*
 * A machining equipment contract: a mechanism that also supplies an anchor, anchored displayees,
 * an anchor-to-solid dictionary and a machining chain. It holds a settable tool, fixture,
 * workpiece with display and collision forms, and a table-to-comp transformer.
 */
using Hi.Collision;
using Hi.CutterLocations;
using Hi.Disp;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;

namespace NormeTo.MachiningEquipmentUtils
{
    public interface IMachiningEquipment :
        IMechanism,
        IGetAnchor,
        IGetAnchoredDisplayeeList,
        IGetAnchorToSolidDictionary,
        IGetMachiningChain
    {
        IMachiningTool MachiningTool { get; set; }
        Fixture Fixture { get; set; }
        Workpiece Workpiece { get; set; }
        IDisplayee WorkpieceDisplayee { get; set; }
        ICollidable WorkpieceCollidable { get; set; }
        ITransformer TableToComp { get; set; }

        void Rewire();
    }
}
