/*
 * Adapts a supplied IXyzabcChain into an ICoordinateConverter by wrapping it in a
 * ReflectedXyzabcChain and forwarding every conversion and axis query to the resulting
 * XyzabcSolver. The XML form holds only the element name, so the chain is not stored and must be
 * supplied again through the factory arguments when reading.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace DrameLio.Xyzabc;

public class XyzabcChainMillingCoordinateConverter : ICoordinateConverter, IMakeXmlSource
{
    public static string XName;

    readonly XyzabcSolver          _solver;
    public   XyzabcSolver XyzabcSolver => _solver;

    static XyzabcChainMillingCoordinateConverter()
    {
        XName = nameof(DrameLio.Xyzabc.XyzabcChainMillingCoordinateConverter);
        // Reading CodeXyzabcChain.XName runs that type's static initialization before this factory
        // is registered.
        _ = CodeXyzabcChain.XName;

        // The factory takes the chain from args[0]; an argument that is not an IXyzabcChain
        // becomes null, which the constructor rejects with ArgumentNullException.
        XFactory.Regs.Add(XName,
            (src, baseDirectory, relFile, args) => new XyzabcChainMillingCoordinateConverter((args[0] as IXyzabcChain)!));
    }

    public XyzabcChainMillingCoordinateConverter(IXyzabcChain chain)
    {
        if (chain is null) throw new ArgumentNullException(nameof(chain));
        _solver = new XyzabcSolver(new ReflectedXyzabcChain(chain));
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);

    public DVec3d AttacherPnToMc(DVec3d np, out bool isConverted)
        => XyzabcSolver.AttacherPnToMc(np, out isConverted);

    public bool IsAxisAExisted() => XyzabcSolver.IsAxisAExisted();

    public bool IsAxisBExisted() => XyzabcSolver.IsAxisBExisted();

    public bool IsAxisCExisted() => XyzabcSolver.IsAxisCExisted();

    public DVec3d McToAttacherPn(DVec3d mc)
        => XyzabcSolver.McToAttacherPn(mc);

    public Mat4d McToAttacherMat(DVec3d mc)
        => XyzabcSolver.McToAttacherMat(mc);

    public bool TiltMatToMcAbc(Mat4d tiltMat, out Vec3d mcAbc_rad)
        => ((ICoordinateConverter)XyzabcSolver).TiltMatToMcAbc(tiltMat, out mcAbc_rad);

    public Mat4d McAbcToTiltMat(Vec3d mcAbc_rad)
        => ((ICoordinateConverter)XyzabcSolver).McAbcToTiltMat(mcAbc_rad);
}
