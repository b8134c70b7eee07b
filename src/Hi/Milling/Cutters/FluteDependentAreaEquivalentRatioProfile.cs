/*
 * Scales the radii of an externally supplied z–r profile by a ratio looked up from the flute count
 * and the flute section family, then reuses the scaled list until the cache is cleared or the
 * ratio changes. GetZrList builds and caches the list, and GenStl turns it into a mesh. ClearCache
 * drops the cache and bumps a token so a computation already running does not store its result.
 * XML keeps only the family, and the two source delegates must be set again after loading.
 */
using App.Motion;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.Resources;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.Milling.Cutters.Resources;
using Hi.Milling.FluteContours;
using Hi.Milling.FluteContours.WcsFluteContours;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace Hi.Milling.Cutters;

/// <summary>
/// 刃数と刃部ファミリ（高強度／汎用高速）に応じた径比で外形を縮尺する断面プロファイルを表します。
/// <para>刃数 0〜7 は表値、8 以上は一定値を用います。</para>
/// </summary>
[DisplayName("Flute Dependent Area-Equivalent Ratio Profile")]
public class FluteDependentAreaEquivalentRatioProfile
    : IShaperProfile
    , IMakeXmlSource
    , IAbstractNote
    , IGetZrList
    , IGenStl
    , IDuplicate
    , IClearCache
    , global::Hi.Milling.FluteContours.IFluteNumSourceProperty
    , global::Hi.Geom.IZrListSourceProperty
{
    #region 登録

    /// <summary>
    /// 指定された <see cref="XFactory"/> に登録します。
    /// </summary>
    /// <param name="factory">
    /// 対象 <see cref="XFactory"/>。
    /// <para>省略時は <see cref="XFactory.Default"/> を使用します。</para>
    /// </param>
    public static void Reg(XFactory factory = null)
    {
        // A null argument falls back to the shared default factory.
        factory ??= XFactory.Default;

        // TryAdd keeps any generator already registered under this name.
        factory.Generators.TryAdd(XName, (element, source, relFile, progress, args) => new FluteDependentAreaEquivalentRatioProfile(element, source));
    }

    public static string XName => Strings.FluteDependentAreaEquivalentRatioProfileXName;

    #endregion

    #region コンストラクター・デストラクター

    /// <summary>
    /// <see cref="FluteDependentAreaEquivalentRatioProfile"/> の新しいインスタンスを生成します。
    /// </summary>
    /// <param name="element"></param>
    /// <param name="baseDirectory"></param>
    public FluteDependentAreaEquivalentRatioProfile(XElement element, string baseDirectory)
    {
        // Only the family is read back from XML; ZrListSource and FluteNumSource start out null.
        Family = FluteSectionFamilyConversion.ParseFamily(element);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // The family element is left out when it is the default value, and the ratio is written
        // only as an XML comment.
        return new XElement(XName,
            Family == default ? null : new XElement(Strings.FluteSectionFamilyName, Family),
            new XComment(new ConstRatioProfile(RadiusRatio).MakeXmlSource(baseDirectory, null, exhibitionOnly).ToString()));
    }

    #endregion

    #region プロパティ

    public Func<IGetZrList> ZrListSource { get; set; }

    public Func<int> FluteNumSource { get; set; }

    /// <summary>
    /// 刃部ファミリ（高強度／汎用高速）を指定します。
    /// </summary>
    public FluteSectionFamily Family
    {
        get => m_family;
        set => m_family = FluteSectionFamilyConversion.ValidateFamily(value);
    }
    private FluteSectionFamily m_family;

    #endregion

    /// <summary>
    /// <see cref="FluteDependentAreaEquivalentRatioProfile"/> の新しいインスタンスを生成します。
    /// </summary>
    public FluteDependentAreaEquivalentRatioProfile()
    {
    }

    #region 断面率

    /// <summary>
    /// Example: 4 flutes give 0.85 for HighStrength and 0.77 otherwise; 9 flutes give 0.9 or 0.81.
    /// Negative counts also reach the last two arms.
    /// </summary>
    internal static double GetRadiusRatio(int flutNum, FluteSectionFamily family) => (flutNum, family) switch
    {
        (0, _) => 1,
        (1, _) => 0.68,
        (2, FluteSectionFamily.HighStrength) => 0.82,
        (2, _) => 0.71,
        (3, FluteSectionFamily.HighStrength) => 0.82,
        (3, _) => 0.74,
        (4, FluteSectionFamily.HighStrength) => 0.85,
        (4, _) => 0.77,
        (5, FluteSectionFamily.HighStrength) => 0.87,
        (5, _) => 0.78,
        (6, FluteSectionFamily.HighStrength) => 0.88,
        (6, _) => 0.79,
        (7, FluteSectionFamily.HighStrength) => 0.89,
        (7, _) => 0.80,
        (_, FluteSectionFamily.HighStrength) => 0.9,
        (_, _) => 0.81,
    };

    /// <summary>
    /// 断面縮尺係数。刃数・ファミリから表で引いた値。
    /// </summary>
    public double RadiusRatio => GetRadiusRatio(FluteNumSource?.Invoke() ?? 0, Family);

    private sealed record ProfileCacheEntry(int Version, double Radius, List<PairZr> ZrList);

    ProfileCacheEntry cached;

    public List<PairZr> GetZrList()
    {
        var entry = cached;
        // Reads the token atomically by swapping 0 for 0, which leaves the value unchanged.
        var ec_token = Interlocked.CompareExchange(ref exchangeToken, 0, 0);
        var radiusRatio = RadiusRatio;

        // The cache is reused only if the token and the ratio both match, so a changed flute count
        // is caught even without ClearCache.
        if (entry != null && entry.Version == ec_token && entry.Radius.Equals(radiusRatio))
        {
            return entry.ZrList;
        }
        else
        {
            // With no source or no list, null is returned and nothing is cached.
            var externalList = ZrListSource?.Invoke()?.GetZrList();
            if (externalList == null) return null;
            // Z stays unchanged and each radius is multiplied, so R 5 with ratio 0.77 becomes
            // 3.85.
            var resultList = externalList.Select(pair => new PairZr(pair.Z, pair.R * radiusRatio)).ToList();

            // Stores the result only if no ClearCache ran during the computation.
            if (ec_token == Interlocked.CompareExchange(ref exchangeToken, 0, 0))
            {
                cached = new ProfileCacheEntry(ec_token, radiusRatio, resultList);
            }

            return resultList;
        }
    }

    public Stl GenStl(IPolarResolution2d resolution)
    {
        // Returns null when there is no profile list.
        return GetZrList() is not List<PairZr> zr ? null : new Cylindroid(zr.ToArray()).GenStl(resolution);
    }

    #endregion

    #region IDuplicate

    /// <summary>
    /// The copy shares the same source delegates and starts with an empty cache.
    /// </summary>
    public object Duplicate(params object[] res)
        => new FluteDependentAreaEquivalentRatioProfile
        {
            ZrListSource = ZrListSource,
            FluteNumSource = FluteNumSource,
            Family = Family,
        };

    #endregion

    #region IAbstractNote

    /// <summary>
    /// The note reflects the ratio at the moment it is read.
    /// </summary>
    public string AbstractNote => Strings.FluteDependentAreaEquivalentRatioProfileAbstractNote(RadiusRatio);

    #endregion

    #region IClearCache

    int exchangeToken;

    public void ClearCache()
    {
        // Clears the entry before bumping the token, so any computation that read the old token
        // skips storing.
        cached = default;
        Interlocked.Increment(ref exchangeToken);
    }

    #endregion
}
