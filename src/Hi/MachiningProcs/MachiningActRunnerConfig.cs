using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using DrameLio.MachiningMotionResolutionUtils;
using Hi.Licenses;
using Hi.Physics;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using App.Localization;

namespace Hi.MachiningProcs;

/// <summary>
/// マシニング アクト ランナー構築用の既定値を表します
/// </summary>
public class MachiningActRunnerConfig : IMakeXmlSource
{
    /// <summary>
    /// 機材のストローク量を逸脱しているかどうかチェック機能を有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableStrokeLimitCheck { get; set; } = true;
    /// <summary>
    /// 衝突検出チェック機能を有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableCollisionDetection { get; set; } = false;
    /// <summary>
    /// 解析の失敗時に一時停止するかどうかを取得、設定します
    /// </summary>
    public bool EnablePauseOnFailure { get; set; } = true;
    /// <summary>
    /// 連続切削量と早送り判定の閾値 (mm³) を取得、設定します
    /// </summary>
    public double RapidCutVolumeThreshold_mm3 { get; set; } = 0;
    /// <summary>
    /// 物理的動作を有効にする場合は、true を設定します
    /// </summary>
    public bool EnablePhysics { get; set; } = true;
    private int _RotationDivisionNum = 36;
    /// <summary>
    /// 1 回転あたりの分割数を取得、設定します
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">値が 1 未満</exception>
    public int RotationDivisionNum
    {
        get => _RotationDivisionNum;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1, StringTable.po());
            this._RotationDivisionNum = value;
        }
    }
    /// <summary>
    /// 狭角の円弧補間作業域の解析処理を有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableNarrowArcFineDivision { get; set; } = true;
    /// <summary>
    /// 刃の摩滅影響を有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableWearEffect { get; set; } = false;
    /// <summary>
    /// 係合角の円弧掃引を有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableEngagementAngleSweepingArc { get; set; } = true;
    /// <summary>
    /// たわみ変換機能を有効にするかどうかを取得、設定します
    /// <para>
    /// 実効の可否は <see cref="DeflectionTransformationInEffect"/> で判定され、
    /// 本値および <see cref="Hi.Licenses.LeaseSource.FeedbackModeInPlan"/> の双方が <see langword="true"/> の場合のみ有効と解釈されます。
    /// </para>
    /// </summary>
    public bool EnableDeflectionTransformation { get; set; } = false;
    /// <summary>
    /// <b>ライセンスや週間割当が有効でない場合、たわみ変換の実効は “進めない” 前提とする。</b>
    /// <para>この前提を、 <see cref="EnableDeflectionTransformation"/> の実効性に担保するために、
    /// 実効フラグ <see cref="DeflectionTransformationInEffect"/> を設ける。</para>
    /// </summary>
    public bool DeflectionTransformationInEffect =>
        // 意図された機能である
        this.EnableDeflectionTransformation &&
        // ライセンスと週間割当が有効でない場合、稼働状況の推測は行わないから。
        LeaseSource.FeedbackModeInPlan &&
        // 週間割当を一週のうちに既に超過しているかどうか
        !this.FeedbackWeekQuotaLatched;
    /// <summary>
    /// 機械系誤差項目を有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableErrorTerms { get; set; } = true;
    /// <summary>
    /// 切りくず取り代の切り詰めを有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableChipStockTruncation { get; set; } = false;
    /// <summary>
    /// <b>ライセンスや週間割当が有効でない場合、切りくず取り代の切り詰めの実効は “進めない” 前提とする。</b>
    /// <para>この前提を、 <see cref="EnableChipStockTruncation"/> の実効性に担保するために、
    /// 実効フラグ <see cref="ChipStockTruncationInEffect"/> を設ける。</para>
    /// </summary>
    public bool ChipStockTruncationInEffect =>
        // 意図された機能である
        this.EnableChipStockTruncation &&
        // ライセンスと週間割当が有効でない場合、稼働状況の推測は行わないから。
        LeaseSource.FeedbackModeInPlan &&
        // 週間割当を一週のうちに既に超過しているかどうか
        !this.FeedbackWeekQuotaLatched;
    /// <summary>
    /// 主軸負荷減衰作用 <see cref="EnableSpindleSlowdownFeedback"/> を有効にするかどうかを取得、設定します
    /// </summary>
    public bool EnableSpindleSlowdownFeedback { get; set; } = false;
    /// <summary>
    /// <see cref="EnableSpindleSlowdownFeedback"/> が実際に効いているかどうかを取得します<br/>
    /// ライセンスや週間割当が有効でない場合、 <see cref="EnableSpindleSlowdownFeedback"/> の実効は “進めない” 前提とする。<br/>
    /// </summary>
    public bool SpindleSlowdownFeedbackInEffect =>
        // 動作すべきかどうか（ライセンスおよび週間割当によるフィードバック処理は有効である）
        this.EnableSpindleSlowdownFeedback
        && LeaseSource.FeedbackModeInPlan
        && !this.FeedbackWeekQuotaLatched
        ;
    private volatile bool _FeedbackWeekQuotaLatched;
    /// <summary>
    /// フィードバック系機能 (<see cref="EnableDeflectionTransformation"/>、
    /// <see cref="EnableChipStockTruncation"/>、<see cref="EnableSpindleSlowdownFeedback"/>) が
    /// 今週の割当時間を使い切ったかどうかを取得します (週次 1 回ラッチ)。
    /// <para>
    /// true の場合、 <see cref="DeflectionTransformationInEffect"/>、
    /// <see cref="ChipStockTruncationInEffect"/>、
    /// <see cref="SpindleSlowdownFeedbackInEffect"/> は常に false として扱われます。
    /// </para>
    /// <para>
    /// get のみ public で、set は internal です。
    /// 値の設定は同アセンブリ内で行い、XML には永続化しません。
    /// </para>
    /// </summary>
    public bool FeedbackWeekQuotaLatched
    {
        get => _FeedbackWeekQuotaLatched;
        internal set => _FeedbackWeekQuotaLatched = value;
    }
    /// <summary>
    /// 理想位置への調整が、工具穴位置が工作物位置に依存する調整であるかどうかを取得、設定します
    /// </summary>
    public bool IsIdealOffsetDependentOnToolHouse { get; set; } = true;
    /// <summary>
    /// 理想位置への調整において、工具半径オフセット量の基底を取得、設定します
    /// </summary>
    public RadiusOffsetBasis RadiusOffsetBasis { get; set; }
    private IMachiningMotionResolution _MachiningMotionResolution = new FeedPerCycleMachiningMotionResolution();
    /// <summary>
    /// 加工動作の解像度を取得します
    /// </summary>
    /// <returns>加工動作の解像度</returns>
    internal IMachiningMotionResolution GetMotionResolution() => this._MachiningMotionResolution;
    /// <summary>
    /// 加工動作の解像度を設定します
    /// </summary>
    /// <param name="resolution">加工動作の解像度</param>
    internal void SetMotionResolution(IMachiningMotionResolution resolution) => this._MachiningMotionResolution = resolution;
    public double InitSpindleTemperature_K { get; set; } = TemperatureUtil.CtoK(35);
    public double InitSpindleTemperature_C
    {
        get => TemperatureUtil.KtoC(this.InitSpindleTemperature_K);
        set => this.InitSpindleTemperature_K = TemperatureUtil.CtoK(value);
    }
    /// <summary>
    /// <see cref="XFactory"/> へ <see cref="MachiningActRunnerConfig"/> クラスの生成器と、
    /// 関連する解像度クラスを登録します
    /// </summary>
    /// <param name="factory">登録先。null の場合は <see cref="XFactory.Default"/></param>
    public static void Reg(XFactory? factory = null)
    {
        factory = factory ?? XFactory.Default;
        FeedPerCycleMachiningMotionResolution.Reg(factory);
        FeedPerToothMachiningMotionResolution.Reg(factory);
        FixedMachiningMotionResolution.Reg(factory);
        _ = factory.Generators.TryAdd(XName, static (g, h, i, j, k) => new MachiningActRunnerConfig(g, h, j));
        _ = factory.Generators.TryAdd(StringTable.pF(), static (g, h, i, j, k) => new MachiningActRunnerConfig(g, h, j));
    }
    /// <summary>
    /// <see cref="MachiningActRunnerConfig"/> クラスの登録名に使用する<see cref="XName"/>を取得
    /// します
    /// </summary>
    public static string XName { get => StringTable.pf(); }
    /// <summary>
    /// <see cref="MachiningActRunnerConfig"/> クラスの新しいインスタンスを既定値で初期化します
    /// </summary>
    public MachiningActRunnerConfig()
    {
    }
    /// <summary>
    /// <see cref="MachiningActRunnerConfig"/> クラスの新しいインスタンスを初期化します
    /// </summary>
    /// <param name="src"></param>
    /// <param name="baseDirectory"></param>
    /// <param name="progress"></param>
    public MachiningActRunnerConfig(XElement src, string baseDirectory, IProgress<IMessage> progress)
    {
        if (src.Element(StringTable.pG()) is XElement stroke
        )
        { InvokeUtil.SelfInvoke(stroke, this.ParseEnableStrokeLimitCheck); }
        if (src.Element(StringTable.pg()) is XElement collisionDetection
        )
        { InvokeUtil.SelfInvoke(collisionDetection, ParseEnableCollisionDetection); }
        if (src.Element(StringTable.pH()) is XElement pauseOnFailure
        )
        { InvokeUtil.SelfInvoke(pauseOnFailure, ParseEnablePauseOnFailure); }
        if (src.Element(StringTable.ph()) is XElement enablePhysics
        )
        { InvokeUtil.SelfInvoke(enablePhysics, ParseEnablePhysics); }
        if (src.Element(StringTable.pI()) is XElement isIdealOffset
        )
        { InvokeUtil.SelfInvoke(isIdealOffset, ParseIsIdealOffsetDependentOnToolHouse); }
        if (src.Element(StringTable.pi()) is XElement radiusOffsetBasis
        )
        { InvokeUtil.SelfInvoke(radiusOffsetBasis, ParseRadiusOffsetBasis); }
        if (src.Element(StringTable.pJ()) is XElement enableWearEffect
        )
        { InvokeUtil.SelfInvoke(enableWearEffect, ParseEnableWearEffect); }
        string? engagementAngleSweepingArc = src.Element(StringTable.pj())?.Value;
        if (!string.IsNullOrWhiteSpace(engagementAngleSweepingArc))
        { EnableEngagementAngleSweepingArc = XmlConvert.ToBoolean(engagementAngleSweepingArc.Trim().ToLowerInvariant()); }
        string? narrowArcFineDivision = src.Element(StringTable.pK())?.Value;
        if (!string.IsNullOrWhiteSpace(narrowArcFineDivision))
        { EnableNarrowArcFineDivision = XmlConvert.ToBoolean(narrowArcFineDivision.Trim().ToLowerInvariant()); }
        if (src.Element(StringTable.pk()) is XElement deflection
        )
        { InvokeUtil.SelfInvoke(deflection, ParseEnableDeflectionTransformation); }
        if (src.Element(StringTable.pL()) is XElement errorTerms
        )
        { InvokeUtil.SelfInvoke(errorTerms, ParseEnableErrorTerms); }
        if (src.Element(StringTable.pl()) is XElement chipStockTruncation
        )
        { InvokeUtil.SelfInvoke(chipStockTruncation, ParseEnableChipStockTruncation); }
        if (src.Element(StringTable.pM()) is XElement spindleSlowdownFeedback
        )
        { InvokeUtil.SelfInvoke(spindleSlowdownFeedback, ParseEnableSpindleSlowdownFeedback); }
        if (src.Element(StringTable.pm()) is XElement resolution3
        )
        {
            this.SetMotionResolution(XFactory.GenByChild<IMachiningMotionResolution>(resolution3, baseDirectory, progress, true, null));
        }
        else if (src.Element(StringTable.pN()) is XElement resolution4
        )
        {
            this.SetMotionResolution(XFactory.GenByChild<IMachiningMotionResolution>(resolution4, baseDirectory, progress, true, null));
        }
        if (src.Element(StringTable.pn()) is XElement initSpindleTemperature_K
        )
        { InvokeUtil.SelfInvoke(initSpindleTemperature_K, ParseInitSpindleTemperature_C); }
        if (src.Element(StringTable.pO()) is XElement rapidCutVolumeThreshold_mm3
        )
        { InvokeUtil.SelfInvoke(rapidCutVolumeThreshold_mm3, ParseRapidCutVolumeThreshold_mm3); }
        if (src.Element(StringTable.po()) is XElement rotationDivisionNum
        )
        { InvokeUtil.SelfInvoke(rotationDivisionNum, ParseRotationDivisionNum); }
    }
    /// <summary>
    /// この<see cref="MachiningActRunnerConfig"/>クラスのインスタンスを XML ソース
    /// とする<see cref="XElement"/>を構築します
    /// </summary>
    /// <param name="baseDirectory"></param>
    /// <param name="relFile"></param>
    /// <param name="exhibitionOnly"></param>
    /// <returns></returns>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(
            name: XName,
            content: [
                new XElement(name: StringTable.pG(), content: this.EnableStrokeLimitCheck),
                new XElement(name: StringTable.pg(), content: this.EnableCollisionDetection),
                new XElement(name: StringTable.pH(), content: this.EnablePauseOnFailure),
                new XElement(name: StringTable.ph(), content: this.EnablePhysics),
                new XElement(name: StringTable.pJ(), content: this.EnableWearEffect),
                new XElement(name: StringTable.pj(), content: this.EnableEngagementAngleSweepingArc),
                new XElement(name: StringTable.pK(), content: this.EnableNarrowArcFineDivision),
                new XElement(name: StringTable.pk(), content: this.EnableDeflectionTransformation),
                new XElement(name: StringTable.pL(), content: this.EnableErrorTerms),
                new XElement(name: StringTable.pl(), content: this.EnableChipStockTruncation),
                new XElement(name: StringTable.pM(), content: this.EnableSpindleSlowdownFeedback),
                new XElement(name: StringTable.pm(), content: this.GetMotionResolution()?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
                new XElement(name: StringTable.pn(), content: this.InitSpindleTemperature_C),
                new XElement(name: StringTable.pO(), content: this.RapidCutVolumeThreshold_mm3),
                new XElement(name: StringTable.po(), content: this.RotationDivisionNum),
                new XElement(name: StringTable.pI(), content: this.IsIdealOffsetDependentOnToolHouse),
                new XElement(name: StringTable.pi(), content: this.RadiusOffsetBasis.ToString()),
            ]
        );
    }
    /// <summary>
    /// XML 要素の値を<see cref="EnableStrokeLimitCheck"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnableStrokeLimitCheck(XElement c) => this.EnableStrokeLimitCheck = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="EnableCollisionDetection"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnableCollisionDetection(XElement c) => this.EnableCollisionDetection = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="EnablePauseOnFailure"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnablePauseOnFailure(XElement c) => this.EnablePauseOnFailure = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="EnablePhysics"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnablePhysics(XElement c) => this.EnablePhysics = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="IsIdealOffsetDependentOnToolHouse"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseIsIdealOffsetDependentOnToolHouse(XElement c) => this.IsIdealOffsetDependentOnToolHouse = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="RadiusOffsetBasis"/> に設定します
    /// <para>解釈できない場合は既定値を設定します</para>
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private RadiusOffsetBasis ParseRadiusOffsetBasis(XElement c)
        => this.RadiusOffsetBasis = Enum.TryParse<RadiusOffsetBasis>(c.Value?.Trim(), true, out var basis) ? basis : default;
    /// <summary>
    /// XML 要素の値を<see cref="EnableWearEffect"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnableWearEffect(XElement c) => this.EnableWearEffect = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="EnableDeflectionTransformation"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnableDeflectionTransformation(XElement c) => this.EnableDeflectionTransformation = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="EnableErrorTerms"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnableErrorTerms(XElement c) => this.EnableErrorTerms = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="EnableChipStockTruncation"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnableChipStockTruncation(XElement c) => this.EnableChipStockTruncation = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="EnableSpindleSlowdownFeedback"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private bool ParseEnableSpindleSlowdownFeedback(XElement c) => this.EnableSpindleSlowdownFeedback = XmlConvert.ToBoolean(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="InitSpindleTemperature_C"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private double ParseInitSpindleTemperature_C(XElement c) => this.InitSpindleTemperature_C = XmlConvert.ToDouble(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="RapidCutVolumeThreshold_mm3"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private double ParseRapidCutVolumeThreshold_mm3(XElement c) => this.RapidCutVolumeThreshold_mm3 = XmlConvert.ToDouble(c.Value);
    /// <summary>
    /// XML 要素の値を<see cref="RotationDivisionNum"/> に設定します
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private int ParseRotationDivisionNum(XElement c) => this.RotationDivisionNum = XmlConvert.ToInt32(c.Value);
}
