/*
 * Wraps an XyzabcSolver built from a chain code string to convert between machine coordinates and
 * attacher positions and tilt matrices. Setting ChainCode rebuilds the chain, the solver and the
 * A, B and C axis flags together, so they always describe the same code. The type registers itself
 * with XFactory under XName, and ToXElement writes the chain code back in the form the XElement
 * constructor reads.
 */
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace DrameLio.Xyzabc;

public class SimpleChainCoordinateConverter : ICoordinateConverter, IToXElement
{
    internal XyzabcSolver?    Solver { get; private set; }
    internal CodeXyzabcChain? Chain  { get; private set; }

    string? _chainCode;

    public string? ChainCode
    {
        get => _chainCode;
        set
        {
            _chainCode = value;
            Chain = new CodeXyzabcChain(_chainCode, forceUse: true);
            Solver = new XyzabcSolver(Chain);

            IsChainExisted = Chain.TransformerA is  { };
            IsChainBExisted = Chain.TransformerB is  { };
            IsChainCExisted = Chain.TransformerC is  { };
        }
    }

    public SimpleChainCoordinateConverter()
    {
    }

    public SimpleChainCoordinateConverter(string chainCode)
    {
        ChainCode = chainCode;
    }

    /// <summary>
    /// Requires a ChainCode child element; if it is absent, a NullReferenceException is thrown.
    /// </summary>
    public SimpleChainCoordinateConverter(XElement src)
    {
        ChainCode = src.Element(nameof(ChainCode))!.Value;
    }

    public static string XName;

    static SimpleChainCoordinateConverter()
    {
        XName = nameof(DrameLio.Xyzabc.SimpleChainCoordinateConverter);
        XFactory.Regs.Add(XName, (src, baseDirectory, relFile, args) => new SimpleChainCoordinateConverter(src));
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile)
        => ToXElement();

    public XElement ToXElement()
        => new(XName,
            new XElement(nameof(ChainCode), ChainCode)
        );

    /// <summary>
    /// Set in the ChainCode setter from whether the chain has a transformer for each axis.
    /// </summary>
    bool IsChainExisted,
         IsChainBExisted,
         IsChainCExisted;

    public bool IsAxisAExisted() => IsChainExisted;

    public bool IsAxisBExisted() => IsChainBExisted;

    public bool IsAxisCExisted() => IsChainCExisted;

    /// <summary>
    /// The parameterless constructor leaves Solver null, so every conversion below needs ChainCode
    /// to be set first.
    /// </summary>
    public DVec3d  AttacherPnToMc(DVec3d np, out bool isConverted)
        => ((ICoordinateConverter)Solver!).AttacherPnToMc(np, out isConverted);

    public DVec3d McToAttacherPn(DVec3d mc)
        => ((ICoordinateConverter)Solver!).McToAttacherPn(mc);

    public Mat4d McToAttacherMat(DVec3d mc)
        => ((ICoordinateConverter)Solver!).McToAttacherMat(mc);

    public bool TiltMatToMcAbc(Mat4d tiltMat, out Vec3d mcAbc_rad)
        => ((ICoordinateConverter)Solver!).TiltMatToMcAbc(tiltMat, out mcAbc_rad);

    public Mat4d McAbcToTiltMat(Vec3d mcAbc_rad)
        => ((ICoordinateConverter)Solver!).McAbcToTiltMat(mcAbc_rad);
}
