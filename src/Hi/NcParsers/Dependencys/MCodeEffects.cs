/*
 * Records what one block's M codes do: a tool-change flag, an optional spindle direction, a
 * coolant mode and a free-text note for effects not otherwise modeled. The two flag properties
 * read all four fields together. NormalizeCoolantMode maps text to the table's own spelling, and
 * Clone gives a copy that can be edited separately.
 */
using App.Localization;
using DrameLio;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// M コードの効果
/// </summary>
public class MCodeEffects
{
    /// <summary>
    /// 工具交換
    /// </summary>
    public bool IsToolChange { get; set; }

    /// <summary>
    /// スピンドル回転方向 (M3/M4)
    /// </summary>
    public SpindleDirection? SpindleDirection { get; set; }

    /// <summary>
    /// クーラントモード
    /// </summary>
    public string CoolantMode { get; set; }

    /// <summary>
    /// モデル化されていない効果の注記
    /// </summary>
    public string UnmodeledNote { get; set; }

    /// <summary>
    /// M コードの効果が一つもない場合 true
    /// </summary>
    public bool IsEmpty
    {
        // All four must be unset; an empty string counts the same as null for the two text fields.
        get { return !IsToolChange && SpindleDirection == null && string.IsNullOrEmpty( CoolantMode ) && string.IsNullOrEmpty( UnmodeledNote ); }
    }

    /// <summary>
    /// スピンドル回転方向のみを持つ場合 true
    /// </summary>
    public bool IsSpindleDirectionOnly
    {
        // True only when a direction is set and the other three fields are unset or empty.
        get { return SpindleDirection != null && !IsToolChange && string.IsNullOrEmpty( CoolantMode ) && string.IsNullOrEmpty( UnmodeledNote ); }
    }

    /// <summary>
    /// ⇒ 既知のクーラントモード名へ正規化する。それ以外は null
    /// </summary>
    public static string NormalizeCoolantMode( string value )
    {
        // Null and empty both give null, so callers can store the result without checking it
        // first.
        if ( string.IsNullOrEmpty( value ) )
        {
            return null;
        }

        // The comparison ignores case, but the table's own string is returned, so differently
        // cased input collapses to one canonical spelling.
        if ( value.Equals( StringTable.CachedString757(), System.StringComparison.OrdinalIgnoreCase ) )
        {
            return StringTable.CachedString757();
        }

        if ( value.Equals( StringTable.CachedString758(), System.StringComparison.OrdinalIgnoreCase ) )
        {
            return StringTable.CachedString758();
        }

        if ( value.Equals( StringTable.CachedString759(), System.StringComparison.OrdinalIgnoreCase ) )
        {
            return StringTable.CachedString759();
        }

        // Any text that is not one of the three table names gives null.
        return null;
    }

    public MCodeEffects Clone()
    {
        // A member-wise copy, so the clone's properties can be reassigned without touching the
        // source.
        return ( MCodeEffects ) MemberwiseClone();
    }
}
