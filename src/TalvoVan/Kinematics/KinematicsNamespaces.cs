// The kinematics namespaces that files import; the kinematics types stand in DrameLio.Xyzabc (IMachineKinematics, XyzabcSolver).
namespace TalvoVan.Kinematics { }
namespace TalvoVan.Kinematics.Io { }
namespace Hi.NcMech.Kinematics.Io { }
