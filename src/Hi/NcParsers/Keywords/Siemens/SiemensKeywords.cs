/*
 * Collects the keyword text of the Siemens controller dialect as string constants, grouped by
 * function: work origin and dimension G codes, positioning and deceleration modes, compressor and
 * path modes, machining cycles, control-flow words and frame commands. Two arrays are computed
 * rather than written out. OrientationWords puts CUT3DC and the orientation words from
 * SiemensOriKeywords into one list. ExtendedCoordinateSeries is built from Enumerable.Range(505,
 * 600 - 505), which yields 95 numbers, so it holds "G505" through "G599" in ascending order and
 * never "G600".
 */
using System.Linq;


namespace Hi.NcParsers.Keywords.Siemens;


/// <summary>
/// Everything here except the two arrays is a const, and C# copies const values into calling
/// assemblies at compile time, so changing a value requires the callers to be rebuilt. The arrays
/// are filled once, when the type is first initialized.
/// </summary>
public static class SiemensKeywords
{
    // ===== 機能指令 (Functions) =====

    // ワーク原点系選択
    public const string G500 = "G500";

    public const string G153 = "G153";

    public const string Supa = "SUPA";

    // 前処理停止ブロック
    public const string Stopre = "STOPRE";

    // 原点復帰
    public const string G74 = "G74";
    public const string G75 = "G75";

    // 寸法系
    public const string G70 = "G70";
    public const string G71 = "G71";

    // 寸法系機能有効
    public const string G700 = "G700";
    public const string G710 = "G710";

    // 位置決め特性
    public const string G60 = "G60";
    public const string G601 = "G601";
    public const string G602 = "G602";
    public const string G64 = "G64";
    public const string G641 = "G641";
    public const string G642 = "G642";

    public const string Fnorm = "FNORM";

    // 減速挙動
    public const string Soft = "SOFT";
    public const string Brisk = "BRISK";

    // フィードフォワード制御モード
    public const string Ffwon = "FFWON";
    public const string Ffwof = "FFWOF";

    // コンプレッサ
    public const string CompCad = "COMPCAD";
    public const string CompOn  = "COMPON";
    public const string CompOf  = "COMPOF";

    // パス角丸め
    public const string Upath = "UPATH";
    public const string Spath = "SPATH";

    /// <summary>
    /// The cycle number is part of the constant text itself, as in "CYCLE832", so each cycle is its
    /// own keyword rather than a shared word followed by a number.
    /// </summary>
    public const string Cycle832 = "CYCLE832";
    public const string Cycle800 = "CYCLE800";

    // ドリル
    public const string Cycle81 = "CYCLE81";

    // スポットドリル・座繰
    public const string Cycle82 = "CYCLE82";

    // ペックドリル
    public const string Cycle83 = "CYCLE83";

    // 中ぐり
    public const string Cycle85 = "CYCLE85";

    // ===== システム制御命令（LogicSyntax）=====
    public const string Mcall = "MCALL";
    public const string Proc = "PROC";
    public const string Repeat = "REPEAT";
    public const string M17 = "M17";
    public const string Ret = "RET";
    public const string Gotof = "GOTOF";
    public const string Gotob = "GOTOB";

    /// <summary>
    /// The control-flow words come as opening and closing sets: IF with ELSE and ENDIF, WHILE with
    /// ENDWHILE, FOR with TO and ENDFOR, and LOOP with ENDLOOP. UNTIL stands alone.
    /// </summary>
    public const string If = "IF";
    public const string Else = "ELSE";
    public const string Endif = "ENDIF";
    public const string While = "WHILE";
    public const string Endwhile = "ENDWHILE";
    public const string For = "FOR";
    public const string To = "TO";
    public const string Endfor = "ENDFOR";
    public const string Until = "UNTIL";
    public const string Loop = "LOOP";
    public const string Endloop = "ENDLOOP";

    // ===== フレーム系機能 =====
    public const string Traori = "TRAORI";
    public const string Trafoof = "TRAFOOF";
    public const string Trans = "TRANS";
    public const string Atrans = "ATRANS";
    public const string Rot = "ROT";
    public const string Arot = "AROT";
    public const string Rots = "ROTS";
    public const string Arots = "AROTS";
    public const string Crots = "CROTS";
    public const string Scale = "SCALE";
    public const string Ascale = "ASCALE";
    public const string Mirror = "MIRROR";
    public const string Amirror = "AMIRROR";
    public const string RplTag = "RPL";

    // ===== 工具径補正/形状補正 =====
    public const string Cut3dc = "CUT3DC";

    // ===== ORI (Orientation Transformation) =====
    // PlaneSpatialRotationGroup に属するが意味が特殊なため、専用プロパティで保持する
    // CR/TURN は parser の inherit 経路のみで処理され、このデータ構造には格納されない
    public static readonly string[] OrientationWords = [
        Cut3dc,
        SiemensOriKeywords.O1, SiemensOriKeywords.Ox, SiemensOriKeywords.O1X, SiemensOriKeywords.O2, SiemensOriKeywords.O2X,
        SiemensOriKeywords.Ori, SiemensOriKeywords.Orix, SiemensOriKeywords.O1Rpy, SiemensOriKeywords.O2Rpy,
        SiemensOriKeywords.Orir, SiemensOriKeywords.Orie, SiemensOriKeywords.Oric, SiemensOriKeywords.O1Rpy2,
        SiemensOriKeywords.O2Euler, SiemensOriKeywords.O2Euler2,
        SiemensOriKeywords.Orid, SiemensOriKeywords.Oric2,
        SiemensOriKeywords.Orip, SiemensOriKeywords.Ornp, SiemensOriKeywords.Oris, SiemensOriKeywords.Ortat, SiemensOriKeywords.Ortao, SiemensOriKeywords.Oro
    ];

    /// <summary>
    /// CR and TURN are declared as separate tags and are not direct entries of OrientationWords
    /// above.
    /// </summary>
    public const string CrTag = "CR";
    public const string TurnTag = "TURN";

    // ===== 拡張座標系 (G505～G599) =====
    public static readonly string[] ExtendedCoordinateSeries = [
        ..(from n in System.Linq.Enumerable.Range(505, 600 - 505)
           select $"G{n}")
    ];

}
