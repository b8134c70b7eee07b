/*
 * Defines ISO G-code and M-code words as string constants grouped by modal group, plus arrays that
 * test which group a word belongs to. Constants keep two-digit padding, as in G00 and M03. Their
 * names replace a dot with p, so G53p1 holds "G53.1". Static fields initialize in textual order,
 * which matters for G54Series: it spreads G59xSeries, declared above it, after the six constants
 * G54 to G59, giving 6 + 9 = 15 entries. If it were placed above G59xSeries, the spread would read
 * a null array during type initialization.
 */
using App.Localization;

namespace Hi.NcParsers.Keywords.Generic;


public static class IsoKeywords
{
    // Brand names (the preset names) and DwellWordConfig XML tags and messages.
    public const string BrandNameFanuc = Hi.CncBrands.OSpecific.Fanuc;
    public const string BrandNameSyntec = Hi.CncBrands.OSpecific.Syntec;
    public const string BrandNameMazak = Hi.CncBrands.OSpecific.Mazak;
    public const string DwellWordConfigXmlTag = nameof(DwellWordConfigXmlTag);
    public const string DwellWordConfigG04XmlTag = nameof(DwellWordConfigG04XmlTag);
    public const string DwellWordConfigCycleXmlTag = nameof(DwellWordConfigCycleXmlTag);
    public const string DwellWordConfigAlarmXmlTag = nameof(DwellWordConfigAlarmXmlTag);
    public const string DwellWordConfigAlarmFanucMessage = nameof(DwellWordConfigAlarmFanucMessage);
    public const string DwellWordConfigAlarmMazakMessage = nameof(DwellWordConfigAlarmMazakMessage);
    public const string DwellDecimalPointRefusedDefault = nameof(DwellDecimalPointRefusedDefault);

    // MotionGroup: G00/G01/G02/G03/G28
    public const string G00 = "G00";
    public const string G01 = "G01";
    public const string G02 = "G02";
    public const string G03 = "G03";
    public static string G28 => StringTable.CachedText354();

    // DwellGroup: G04
    public const string G04 = "G04";
    /// <summary>
    /// Only the dwell group lists both the padded "G04" and the unpadded "G4", so a lookup in this
    /// array matches either spelling. The other named constants exist only in padded form.
    /// </summary>
    public static readonly string[] DwellCodes = [StringTable.CachedText314() + "04", StringTable.CachedText314() + "4"];

    // MachPosSelectGroup: G53
    public const string G53 = "G53";
    public const string G53p1 = "G53.1";

    // ToolLengthGroup: G43/G44/G49
    public const string G43 = "G43";  // ツール長補正A+
    public const string G44 = "G44";  // ツール長補正A−
    public const string G49 = "G49";  // ツール長補正キャンセル

    // ToolDiaGroup: G40/G41/G42
    public const string G40 = "G40";  // 工具径補正キャンセル
    public const string G41 = "G41";  // 工具径補正左
    public const string G42 = "G42";  // 工具径補正右

    // DistModalGroup: G90/G91
    public const string G90 = "G90";  // 絶対指令
    public const string G91 = "G91";  // 増分指令
    public const string G94 = "G94";  // 毎分送り速度
    public const string G95 = "G95";  // 毎回転送り速度

    // WorkOffsetGroup: G54～G59
    public static string G54 => StringTable.CachedText314() + "54";
    public static string G55 => StringTable.CachedText314() + "55";
    public static string G56 => StringTable.CachedText314() + "56";
    public static string G57 => StringTable.CachedText314() + "57";
    public static string G58 => StringTable.CachedText314() + "58";
    public static string G59 => StringTable.CachedText314() + "59";

    // G52 / 座標回転
    public const string G52 = "G52";
    public const string G68 = "G68";    // 座標回転
    public const string G68p2 = "G68.2"; // 回転割出
    public const string G69 = "G69";    // 回転解除

    // CannedCycleGroup: G80～G89
    public static string G80 => StringTable.CachedText314() + "80";    // 固定サイクルキャンセル
    public static string G81 => StringTable.CachedText314() + "81";    // ドリリングサイクル
    public static string G82 => StringTable.CachedText314() + "82";    // カウンタボーリング
    public static string G73 => StringTable.CachedText314() + "73";    // ハイスピードペッキング
    public static string G74 => StringTable.CachedText314() + "74";    // 逆タップ
    public static string G76 => StringTable.CachedText314() + "76";    // 精密中ぐり
    public static string G83 => StringTable.CachedText314() + "83";    // ペックドリリングサイクル
    public static string G84 => StringTable.CachedText314() + "84";    // タッピングサイクル
    public static string G85 => StringTable.CachedText314() + "85";    // ボーリングサイクル
    public static string G86 => StringTable.CachedText314() + "86";    // ボーリングサイクル
    public static string G87 => StringTable.CachedText314() + "87";    // バックボーリング
    public static string G89 => StringTable.CachedText314() + "89";    // ボーリングサイクル
    public static string G98 => StringTable.CachedText314() + "98";    // 固定サイクル初期点復帰
    public static string G99 => StringTable.CachedText314() + "99";    // 固定サイクルR点復帰

    /// <summary>
    /// The arrays are separate from the constants, so a code is matched through an array only once
    /// it is also listed there. Adding a constant alone does not change any lookup.
    /// </summary>
    public static readonly string[] CannedCycleCodes =
    {
        StringTable.CachedText314() + "92", G80, G81, G82, G83,
        G73, G74, G76, G84, G85, G86
    };

    // UnitModeGroup: G20/G21
    public const string G20 = "G20";
    public const string G21 = "G21";
    /// <summary>
    /// G70 and G71 also appear in SiemensKeywords with the same text, as does G74 in the
    /// canned-cycle group; the two classes keep independent constants.
    /// </summary>
    public const string G70 = "G70";    // インチ寸法
    public const string G71 = "G71";    // メートル寸法

    // unitMode 判定用配列
    public static readonly string[] UnitModeCodes = { G20, G21, StringTable.CachedText346(), StringTable.CachedText348() };

    // PlaneSelectGroup: G17～G19
    public const string G17 = "G17";
    public const string G18 = "G18";
    public const string G19 = "G19";

    // plane 判定用 config 配列 (G17/G18/G19)
    public static readonly string[] PlaneSelectCodes = { G17, G18, G19 };

    // ProgramStopGroup: M00/M01
    public const string M00 = "M00";
    public const string M01 = "M01";

    // program_stop 判定用配列 (M00/M01)
    public static readonly string[] ProgramStopCodes = { StringTable.CachedText315() + "00", StringTable.CachedText315() + "01" };

    // CoolantGroup: M03～M09
    public const string M03 = "M03";
    public const string M04 = "M04";
    public const string M05 = "M05";
    /// <summary>
    /// M03 through M06 have constants, but none of this class's arrays includes them.
    /// </summary>
    public const string M06 = "M06";
    public const string M07 = "M07";
    public const string M08 = "M08";
    public const string M09 = "M09";

    // coolant 判定用 config 配列 (M07/M08/M09)
    public static readonly string[] CoolantCodes = { M07, M08, M09 };

    // ProgramEndGroup: M30/M02
    public const string M30 = "M30";
    public const string M02 = "M02";

    // programEnd 判定用配列 (M30/M02)
    public static readonly string[] ProgramEndCodes = { M30, M02 };

    // G59.x シリーズ（1～9）: 拡張ワーク座標系オフセット
    public static readonly string[] G59xSeries =
    {
        StringTable.GetString630(), StringTable.GetString631(), StringTable.GetString632(),
        StringTable.GetString633(), StringTable.GetString634(), StringTable.GetString635(),
        StringTable.GetString636(), StringTable.GetString637(), StringTable.GetString638()
    };

    // G54～G59 に G59.x シリーズを続けた配列
    public static readonly string[] G54Series =
    [
        G54, G55, G56, G57, G58, G59,
        ..G59xSeries
    ];
}
