/*
 * Describes one flute as a side edge and a bottom edge kept unturned, plus an offset angle about
 * the cutter axis. The turned edges are built on each access by wrapping a base edge in
 * ShiftedContour, which adds the offset to every point's polar angle and leaves radius, height and
 * rake untouched. XML loading, saving and duplication work on the base edges and the angle, while
 * the bounding box uses the turned edges. Reg must run on a factory before loading so it can build
 * this type and helical edges.
 */
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Milling.FluteContours.WcsFluteContours;

namespace Hi.Milling.FluteContours;

/// <summary>
/// One flute: a side and a bottom cutting edge in the cutter's polar coordinates, turned by the flute offset angle.
/// </summary>
public class FluteContour : IMakeXmlSource, IExpandToBox3d, IClearCache
{
    public static string XName => nameof(FluteContour);

    /// <summary>
    /// Registers helical edges first, then this type. TryAdd keeps any generator already under the
    /// name, so repeated calls keep the first one.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        HelicalEdgeContour.Reg(factory);
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new FluteContour(src, baseDirectory, progress, res));
    }

    public FluteContour() { }

    public FluteContour(ISideContour baseSideContour, IWorkingContour baseBottomContour, double fluteOffsetAngle_rad)
    {
        BaseSideContour = baseSideContour;
        BaseBottomContour = baseBottomContour;
        FluteOffsetAngle_rad = fluteOffsetAngle_rad;
    }

    /// <summary>The same edges as <paramref name="src"/> at another offset angle.</summary>
    public FluteContour(FluteContour src, double fluteOffsetAngle_rad)
        : this(src.BaseSideContour, src.BaseBottomContour, fluteOffsetAngle_rad) { }

    /// <param name="res">An <see cref="IGetZrList"/> among them is the profile host of the loaded edges.</param>
    public FluteContour(XElement src, string baseDirectory, IProgress<IMessage> progress, object[] res)
    {
        FluteOffsetAngle_rad = XmlDoubleUtil.Original(src, nameof(FluteOffsetAngle_rad), 0);
        // An edge is read only when its child element exists; otherwise it stays null, and the
        // shifted properties, box expansion and cache clearing all skip null edges.
        if (src.Element(nameof(BaseSideContour)) is { } s)
            BaseSideContour = XFactory.GenByChild<ISideContour>(s, baseDirectory, progress, true, res);
        if (src.Element(nameof(BaseBottomContour)) is { } b)
            BaseBottomContour = XFactory.GenByChild<IWorkingContour>(b, baseDirectory, progress, true, res);
    }

    /// <summary>
    /// Saves the base edges and the angle, not the turned edges, so loading applies the turn once
    /// again rather than twice. A null edge yields null content, which XElement drops.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(FluteOffsetAngle_rad), FluteOffsetAngle_rad),
            BaseSideContour == null ? null : new XElement(nameof(BaseSideContour), BaseSideContour.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
            BaseBottomContour == null ? null : new XElement(nameof(BaseBottomContour), BaseBottomContour.MakeXmlSource(baseDirectory, null, exhibitionOnly)));

    public double FluteOffsetAngle_rad { get; set; }
    /// <summary>
    /// Only radians are stored; the degree view converts on each get and set.
    /// </summary>
    public double FluteOffsetAngle_deg { get => MathUtil.ToDeg(FluteOffsetAngle_rad); set => FluteOffsetAngle_rad = MathUtil.ToRad(value); }

    /// <summary>Side edge at offset angle 0.</summary>
    public ISideContour BaseSideContour { get; set; }

    /// <summary>Bottom edge at offset angle 0.</summary>
    public IWorkingContour BaseBottomContour { get; set; }

    /// <summary>Side edge turned by <see cref="FluteOffsetAngle_rad"/>.</summary>
    public IWorkingContour ShiftedSideContour => BaseSideContour == null ? null : new ShiftedContour(BaseSideContour, FluteOffsetAngle_rad);

    /// <summary>Bottom edge turned by <see cref="FluteOffsetAngle_rad"/>.</summary>
    public IWorkingContour ShiftedBottomContour => BaseBottomContour == null ? null : new ShiftedContour(BaseBottomContour, FluteOffsetAngle_rad);

    /// <summary>A copy whose edges follow the profile of <paramref name="zrListHost"/>.</summary>
    public FluteContour Duplicate(IGetZrList zrListHost)
        => new((ISideContour)BaseSideContour?.Duplicate(zrListHost), BaseBottomContour?.Duplicate(zrListHost), FluteOffsetAngle_rad);

    /// <summary>
    /// Uses the turned edges, so the box covers the flute at its offset angle; each call builds
    /// fresh wrappers and recomputes their points.
    /// </summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        ShiftedSideContour?.ExpandToBox3d(ref dst);
        ShiftedBottomContour?.ExpandToBox3d(ref dst);
    }

    /// <summary>
    /// Only the base edges hold caches; the shifted wrappers are rebuilt on each access and keep
    /// none of their own.
    /// </summary>
    public void ClearCache()
    {
        BaseSideContour?.ClearCache();
        BaseBottomContour?.ClearCache();
    }

    /// <summary>An edge turned about the cutter axis.</summary>
    sealed class ShiftedContour(IWorkingContour src, double angle_rad) : ISideContour
    {
        /// <summary>
        /// Turning about the axis changes neither radius nor height, so the source key range still
        /// holds.
        /// </summary>
        public Range<double> KeyRange => src.KeyRange;

        /// <summary>
        /// For example, a point at R 5, angle 0.1 with offset 0.5 becomes R 5, angle 0.6, with the
        /// same Z and rake; a null source list stays null.
        /// </summary>
        public List<SpanContourPos4d> GetSpanContourPosList()
            => src.GetSpanContourPosList()?.Select(p => new SpanContourPos4d(
                new Polar3d(p.Polar.R, p.Polar.Angle_rad + angle_rad, p.Polar.Z), p.RadialAngle_rad)).ToList();

        public IWorkingContour Duplicate(IGetZrList zrListHost) => new ShiftedContour(src.Duplicate(zrListHost), angle_rad);

        /// <summary>
        /// Writes only the source, so the turn is not saved here; the owning flute saves its angle
        /// separately.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => src.MakeXmlSource(baseDirectory, relFile, exhibitionOnly);

        public void ExpandToBox3d(ref box3d_t dst)
        {
            foreach (var p in GetSpanContourPosList() ?? [])
                dst = dst.Expanded(new vec3d_t(p.Polar));
        }

        public void ClearCache() => src.ClearCache();
    }
}
