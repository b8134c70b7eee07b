/*
 * Helpers for checking stroke limits. One lists which X, Y, Z, A, B, C axes a kinematic chain
 * provides. Another describes axes that lack a finite limit on one or both sides. RotaryTravel
 * reads the A, B and C angle limits from the first stroke-limit config in a dependency list, and
 * IsWithinRotaryTravel tests an angle against such a range with wrap-around. McAxisNames fixes the
 * axis order, and RotaryTravel relies on its indexes 3 to 5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using Hi.Geom;
using DrameLio;
using DrameLio.Xyzabc;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// ストロークリミット ユーティリティ
/// </summary>
public static class StrokeLimitUtil{
    /// <summary>
    /// 許容誤差
    /// </summary>
    public const double Tolerance = 1e-4;

    /// <summary>
    /// 機械軸名 (X, Y, Z, A, B, C)
    /// </summary>
    public static readonly string[] McAxisNames = [ StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157() ];

    /// <summary>
    /// ⇒ 運動連鎖が持つ軸名の一覧
    /// </summary>
    public static List<string> GetChainAxisNames( IXyzabcAxes chain, bool linearOnly = false )
    {
        // The capacity of six covers the case where every axis is present.
        List<string> axisNames = new( McAxisNames.Length );
        // A null chain gives an empty list rather than null.
        if ( chain is null )
        {
            return axisNames;
        }

        // Names are appended in X, Y, Z, A, B, C order, skipping axes whose transformer is null.
        if ( chain.GetTransformerX() != null )
        {
            axisNames.Add( StringTable.CachedText152() );
        }

        if ( chain.GetTransformerY() != null )
        {
            axisNames.Add( StringTable.CachedText153() );
        }

        if ( chain.GetTransformerZ() != null )
        {
            axisNames.Add( StringTable.CachedText154() );
        }

        // With linearOnly, the method returns before any rotary axis is examined.
        if ( linearOnly )
        {
            return axisNames;
        }

        if ( chain.GetTransformerA() != null )
        {
            axisNames.Add( StringTable.CachedText155() );
        }

        if ( chain.GetTransformerB() != null )
        {
            axisNames.Add( StringTable.CachedText156() );
        }

        if ( chain.GetTransformerC() != null )
        {
            axisNames.Add( StringTable.CachedText157() );
        }

        return axisNames;
    }

    /// <summary>
    /// ⇒ 両方向のリミットが揃っていない軸の説明一覧
    /// </summary>
    public static List<string> DescribeUnlimitedAxes( IEnumerable<string> axisNames, Func<string, double?> positiveLimit, Func<string, double?> negativeLimit )
    {
        List<string> names = new();
        foreach ( string axisName in axisNames )
        {
            // Each limit delegate is called once per axis; null, NaN and infinite results all
            // count as missing.
            bool hasPositive = HasLimit( positiveLimit( axisName ) );
            bool hasNegative = HasLimit( negativeLimit( axisName ) );
            if ( hasPositive && hasNegative )
            {
                continue;
            }

            // An axis limited on one side only gets a suffix that depends on which side exists; an
            // axis with neither limit is listed by its bare name.
            names.Add( hasPositive ? axisName + StringTable.CachedString761() : hasNegative ? axisName + StringTable.CachedString760() : axisName );
        }

        return names;
    }

    private static bool HasLimit( double? value )
    {
        return value is double d && !double.IsNaN( d ) && !double.IsInfinity( d );
    }

    /// <summary>
    /// ⇒ 依存リストから回転軸の角度範囲を得る（制限がない場合は null）
    /// </summary>
    public static AbcTravel RotaryTravel( IEnumerable<INcDependency> dependencyList )
    {
        // Only the first stroke-limit config is consulted, and a null list or no config gives
        // null.
        IStrokeLimitConfig config = dependencyList?.OfType<IStrokeLimitConfig>().FirstOrDefault();
        if ( config == null )
        {
            return null;
        }

        // Indexes 3, 4 and 5 of McAxisNames are the A, B and C names.
        AbcTravel travel = new(
            config.GetNegativeLimit( McAxisNames[ 3 ] ), config.GetPositiveLimit( McAxisNames[ 3 ] ),
            config.GetNegativeLimit( McAxisNames[ 4 ] ), config.GetPositiveLimit( McAxisNames[ 4 ] ),
            config.GetNegativeLimit( McAxisNames[ 5 ] ), config.GetPositiveLimit( McAxisNames[ 5 ] )
        );
        // A travel with no limit on any rotary axis is reported as null, the same as having no
        // config.
        return travel.HasAnyLimit ? travel : null;
    }

    /// <summary>
    /// ⇒ 指定回転角が回転軸の角度範囲内かの判定（両端がある場合は角度周期性を考慮する）
    /// </summary>
    public static bool IsWithinRotaryTravel( double angle_deg, double? negative_deg, double? positive_deg )
    {
        // With both ends set, a span of 360 or more accepts every angle. Otherwise the angle is
        // wrapped into [negative, negative + 360) and checked against positive. For example, range
        // -30 to 30 with angle 350 wraps to -10 and passes, while angle 100 stays 100 and fails.
        if ( negative_deg is double negative && positive_deg is double positive )
        {
            return positive - negative >= 360.0 || MathUtil.Cycle( angle_deg, negative, negative + 360.0 ) <= positive;
        }
        // With only one end set, no wrap is applied and the raw angle is compared directly.
        if ( negative_deg is double negativeLower && angle_deg < negativeLower )
        {
            return false;
        }
        if ( positive_deg is double positiveUpper && angle_deg > positiveUpper )
        {
            return false;
        }

        return true;
    }
}
