/*
 * Gives RakeFaceCuttingPara2d private aliases for names in XN, one per field; AnchorRakeAngle_deg
 * maps to XN.AnchorRakeAngleDeg.
 */
namespace Hi.MillingForces.RakeFaceCuttingParas;

public partial class RakeFaceCuttingPara2d
{
    const string Name_XName = XN.Name;
    const string Note_XName = XN.Note;
    const string Ksc_XName = XN.Ksc;
    const string Ksn_XName = XN.Ksn;
    const string Kpc_XName = XN.Kpc;
    const string Kpn_XName = XN.Kpn;
    const string AnchorRakeAngle_deg_XName = XN.AnchorRakeAngleDeg;
}
