/*
 * Wraps an APT parameter source as a cutter profile. The (z, r) list comes from the general APT
 * that the source yields, and the solid is a Cylindroid spun from that list. XML loading reads the
 * child element as an IGetGeneralApt, and saving writes it back under the XName element.
 */
using System.Xml.Linq;
using Hi.Cbtr;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.Milling.Apts;

namespace Hi.Milling.Cutters;

/// <summary>Cutter profile given by APT parameters.</summary>
public class AptProfile : IShaperProfile
{
    public static string XName => nameof(AptProfile);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // Registers GeneralApt in the same factory before this generator, whose child element it
        // reads.
        GeneralApt.Reg(factory);
        // TryAdd keeps any generator already under this name, so repeated calls change nothing.
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res)
            => new AptProfile { Apt = XFactory.GenByChild<IGetGeneralApt>(src, baseDirectory, progress, true, res) });
    }

    public IGetGeneralApt Apt { get; set; }

    /// <summary>Whether the parameters give no realisable cutter (<see cref="GeneralApt.RefusesGeometry"/>).</summary>
    public bool RefusesGeometry => Apt?.GetGeneralApt()?.RefusesGeometry ?? true;

    public List<PairZr> GetZrList() => Apt?.GetGeneralApt()?.GetZrList();

    public Stl GenStl(IPolarResolution2d resolution) => GetZrList() is { } zrs ? new Cylindroid([.. zrs]).GenStl(resolution) : null;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, (Apt as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly));

    /// <summary>
    /// When duplication gives null or a non-IGetGeneralApt, the copy shares the original Apt
    /// instance.
    /// </summary>
    public object Duplicate(params object[] res) => new AptProfile { Apt = Apt?.GetGeneralApt()?.Duplicate(res) as IGetGeneralApt ?? Apt };

    public void ClearCache() { }

    /// <summary>The profile's solid as a convex body for single-pose removal; null with a <paramref name="warning"/> when there is none.</summary>
    public InitStickConvex GetInitStickConvex(out string warning)
    {
        // Meshes at a fixed resolution, and only when the parameters do not refuse geometry.
        var tris = RefusesGeometry ? null : GenStl(new PolarResolution2d(0.01, Math.PI / 90))?.Tris;
        // A null or empty mesh sets the warning, and then no convex body is built.
        warning = tris is { Count: > 0 } ? null : nameof(RefusesGeometry);
        return warning == null ? new InitStickConvex(tris) : null;
    }
}
