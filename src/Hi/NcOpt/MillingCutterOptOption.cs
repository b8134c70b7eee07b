/*
 * Holds optimization settings for a milling cutter and converts them to and from XML. These
 * settings are an on/off switch, a yielding safety factor, two limit switches and a feed-per-tooth
 * range. Reg registers a generator with an XFactory under four element names, so the factory can
 * build an instance from any of them. The XML constructor reads each child element when it is
 * present and keeps the default otherwise. ToXElement writes all six values under XName in the
 * layout the constructor reads. Duplicate makes a property-by-property copy.
 */
using System.Xml;
using System.Xml.Linq;

using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Milling.Cutters;

using static App.Localization.StringTable;

namespace Hi.NcOpt;

/// <summary>
/// ミリング工具のオプション条件をあらわす。
/// </summary>
public class MillingCutterOptOption : IMakeXmlSource, ICutterOptOption, IFeedPerToothOptLimit
{
    #region レジストレータ
    /// <summary>
    /// XElements にロードできるモデルであることを登録する。
    /// </summary>
    /// <param name="factory">ファクトリ。</param>
    public static void Reg(XFactory? factory = null)
    {
        // A null factory falls back to the shared default, so Reg() with no argument registers
        // into XFactory.Default.
        if (factory is null) factory = XFactory.Default;

        // The four limit types are registered into the same factory before this type's own
        // generators are added.
        FixedFeedPerToothOptLimit.Reg(factory);

        FixedFeedPerCycleOptLimit.Reg(factory);

        ShapeBasedCutterOptLimit.Reg(factory);

        CuttingVelocityOptLimit.Reg(factory);


        // TryAdd keeps an existing generator for the same name, so calling Reg again neither
        // replaces nor duplicates entries. The first extra argument is cast to MillingCutter, and
        // anything else yields null.
        factory.Generators.TryAdd(XName,
            (d, e, f, g, h) => new MillingCutterOptOption(d, e, f, h[0] as MillingCutter));


        // The same constructor is registered under three further element names, so an element with
        // any of them is read with the same child layout.
        factory.Generators.TryAdd(xnMillingCutterOptOptionInInputData(),
            (d, e, f, g, h) => new MillingCutterOptOption(d, e, f, h[0] as MillingCutter));

        factory.Generators.TryAdd(xnMillingCutterOptOptionInPrj(),
            (d, e, f, g, h) => new MillingCutterOptOption(d, e, f, h[0] as MillingCutter));

        factory.Generators.TryAdd(xnMillingCutterOptOptionInOpt(),
             (d, e, f, g, h) => new MillingCutterOptOption(d, e, f, h[0] as MillingCutter));
    }

    #region XML スキーマ用プロパティ
    /// <inheritdoc/>
    public static string XName => xnMillingCutterOptOption();
    #endregion
    #endregion

    #region 生成
    /// <summary>
    /// XML 要素から生成する。
    /// </summary>
    /// <param name="src">XML 要素。</param>
    /// <param name="baseDirectory">ファイルが書き込まれているディレクトリ。</param>
    /// <param name="relFile">現在処理中のファイルの相対パス。不明な場合は null を入力。</param>
    public MillingCutterOptOption(XElement src, string baseDirectory, string relFile, MillingCutter cutter)
    {
        // Each child is optional, and a missing one leaves its property at the initializer value.
        // For example, a source holding only the max element keeps EnableOpt true and the safety
        // factor 3. XmlConvert.ToBoolean accepts true, false, 1 or 0 and throws FormatException
        // for any other text.
        if (src.Element(CachedString768()) is not null)
            EnableOpt = XmlConvert.ToBoolean(src.Element(CachedString768())!.Value);

        if (src.Element(CachedString786()) is not null)
            YieldingSafetyFactor = XmlConvert.ToDouble(src.Element(CachedString786())!.Value);

        if (src.Element(xnEnableLimitByMinimumUncutChipThickness()) is not null)
            EnableLimitByMinimumUncutChipThickness = XmlConvert.ToBoolean(src.Element(xnEnableLimitByMinimumUncutChipThickness())!.Value);

        if (src.Element(xnEnableLimitByReliefAngle()) is not null)
            EnableLimitByReliefAngle = XmlConvert.ToBoolean(src.Element(xnEnableLimitByReliefAngle())!.Value);

        if (src.Element(CachedString776()) is not null)
            MinFeedPerTooth_mm = XmlConvert.ToDouble(src.Element(CachedString776())!.Value);

        if (src.Element(CachedString777()) is not null)
            MaxFeedPerTooth_mm = XmlConvert.ToDouble(src.Element(CachedString777())!.Value);
    }

    /// <summary>
    /// 既定値で生成する。
    /// </summary>
    public MillingCutterOptOption()
    {
    }
    #endregion

    #region メソッド

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
     => ToXElement();

    /// <inheritdoc/>
    public XElement ToXElement()
    {
        // All six values are written even when they equal the defaults. LINQ to XML formats bool
        // and double in the XmlConvert way, so the constructor can read this output back.
        return
            new(XName,
                new XElement(CachedString768(), EnableOpt),
                new XElement(CachedString786(), YieldingSafetyFactor),
                new XElement(xnEnableLimitByMinimumUncutChipThickness(), EnableLimitByMinimumUncutChipThickness),
                new XElement(xnEnableLimitByReliefAngle(), EnableLimitByReliefAngle),
                new XElement(CachedString776(), MinFeedPerTooth_mm),
                new XElement(CachedString777(), MaxFeedPerTooth_mm)
                );
    }

    /// <inheritdoc/>
    public object Duplicate(params object[] res)
    {
        var factory = res[0] as XFactory;
        // Only the six stored properties are copied. YieldingUtilizationFactor needs no copy
        // because it is computed from YieldingSafetyFactor.
        MillingCutterOptOption dum = new()
        {
            EnableOpt = EnableOpt,
            YieldingSafetyFactor = YieldingSafetyFactor,
            EnableLimitByMinimumUncutChipThickness = EnableLimitByMinimumUncutChipThickness,
            EnableLimitByReliefAngle = EnableLimitByReliefAngle,
            MinFeedPerTooth_mm = MinFeedPerTooth_mm,
            MaxFeedPerTooth_mm = MaxFeedPerTooth_mm,
        };
        // All copied values are value types, so later changes to the copy do not affect this
        // instance.
        return dum;
    }
    #endregion

    #region 公開プロパティ

    /// <summary>
    /// オプションを有効にするかどうか。
    /// </summary>
    public bool EnableOpt { get; set; } = true;

    /// <summary>
    /// 工具の降伏点に対する安全率。
    /// 工具径が0の場合は、降伏点に関する制約は課されないものとする。
    /// </summary>
    public double YieldingSafetyFactor { get; set; } = 3;

    /// <summary>
    /// 工具の降伏点に対する利用率。降伏点を超えると壊れる前提。
    /// </summary>
    public double YieldingUtilizationFactor
    {
        // The utilization is the reciprocal of the safety factor, so the default 3 gives about
        // 0.333. Because this is double division, a safety factor of 0 gives positive infinity
        // instead of throwing.
        get => 1 / YieldingSafetyFactor;
        // Setting stores only the safety factor, e.g. a utilization of 0.5 stores 2.
        set => YieldingSafetyFactor = 1 / value;
    }

    /// <summary>
    /// 最小境界を考慮するかどうか。
    /// </summary>
    public bool EnableLimitByMinimumUncutChipThickness { get; set; } = true;

    /// <summary>
    /// 逃げ角を考慮して最大境界を定めるかどうか。
    /// </summary>
    public bool EnableLimitByReliefAngle { get; set; } = true;


    /// <summary>
    /// 1刃あたりの一番小さい送り量。
    /// 工具径が0の場合は、この制約は課されないものとする。
    /// </summary>
    public double MinFeedPerTooth_mm { get; set; } = 0;

    /// <summary>
    /// 1刃あたりの一番大きい送り量。
    /// 工具径が0の場合は、この制約は課されないものとする。
    /// </summary>
    public double MaxFeedPerTooth_mm { get; set; } = 999;
    #endregion

    #region ICutterOptOption

    /// <inheritdoc/>
    public double GetMinFeedPerTooth_mm()
    {
        // The stored value is returned unchanged, with a default of 0.
        return this.MinFeedPerTooth_mm;
    }

    /// <inheritdoc/>
    public double GetMaxFeedPerTooth_mm()
    {
        // The stored value is returned unchanged, with a default of 999.
        return this.MaxFeedPerTooth_mm;
    }

    /// <inheritdoc/>
    public void ClearCache()
    {
        // nop.
    }
    #endregion
}
