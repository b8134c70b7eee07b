/*
 * Turns rotary-axis NC values into display angles. Axes that the first axis config marks as
 * modular are wrapped into [0, 360). Axes that carry a nonzero sign in OrgZeroPositionV360_mm are
 * shifted by 360 times that sign instead. ReadoutOfPiece reads both from a piece's JSON and
 * returns only the axes it changed, rounded to the requested digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Hi.Common;
using Hi.Geom;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// 回転軸 NC 値（角度循環）表示ユーティリティ
/// </summary>
public static class RotaryReadoutUtil
{
    /// <summary>
    /// ⇒ 360 から下へ漏れる値を吸収するための許容幅 [deg]
    /// </summary>
    public const double SnapEps_deg = 1e-9;

    /// <summary>
    /// ⇒ 連続角を [0, 360) の表示角へ正規化する
    /// </summary>
    public static double Displayed_deg( double continuous_deg )
    {
        // NaN and infinities are returned unchanged rather than wrapped.
        if ( !double.IsFinite( continuous_deg ) )
        {
            return continuous_deg;
        }

        // The wrap window is shifted down by SnapEps_deg. An angle a hair under 360, such as
        // 359.9999999999, lands near zero instead of showing as 360. Whole turns fold away, so 720
        // gives 0 and -90 gives 270.
        double displayed = MathUtil.Cycle( continuous_deg, -SnapEps_deg, 360.0 - SnapEps_deg );
        // Results in (-SnapEps_deg, 0] from that shift, and negative zero, are reported as 0.
        return displayed <= 0.0 ? 0.0 : displayed;
    }

    /// <summary>
    /// ⇒ 連続角を指定桁で丸めてから表示角へ正規化する
    /// </summary>
    public static double Displayed_deg( double continuous_deg, int digits )
    {
        if ( !double.IsFinite( continuous_deg ) )
        {
            return continuous_deg;
        }

        // Rounding happens before the wrap, so 359.9996 with 3 digits becomes 360.000 and then
        // displays as 0 rather than 360.
        return Displayed_deg( Math.Round( continuous_deg, digits ) );
    }

    /// <summary>
    /// ⇒ 軸の NC 値を角度循環として表示するかの判定
    /// </summary>
    public static bool IsDisplayedModulo( IMachineAxisConfig axisConfig, string axisName )
    {
        // A missing config or axis name means the plain value is shown.
        return axisConfig is not null && axisName is not null && axisConfig.IsModularRotary( axisName );
    }

    /// <summary>
    /// ⇒ 依存リストから軸構成の設定を探し，角度循環の回転軸名の集合を返す
    /// （無ければ空）
    /// </summary>
    public static IReadOnlySet<string> DisplayedModuloAxes( IEnumerable<INcDependency> dependencies )
    {
        // Only the first axis config in the list is used; without one the set is empty, and names
        // are matched ordinally.
        IMachineAxisConfig axisConfig = dependencies?.OfType<IMachineAxisConfig>().FirstOrDefault();
        return axisConfig is null
            ? new HashSet<string>( StringComparer.Ordinal )
            : axisConfig.AxisNames.Where( axisName => axisConfig.IsModularRotary( axisName ) ).ToHashSet( StringComparer.Ordinal );
    }

    /// <summary>
    /// ⇒ 表示用に丸めた軸値の辞書を返す（位置が無ければ null）
    /// </summary>
    public static Dictionary<string, double> ReadoutOfPiece( JsonObject pieceJson, IReadOnlySet<string> moduloAxes, int digits )
    {
        // The piece must hold a Position_mm object, otherwise there is nothing to show.
        if ( pieceJson?[ "Position_mm" ] is not JsonObject positionJson )
        {
            return null;
        }

        // The dictionary is created lazily, so null is also returned when a position exists but no
        // axis produced a finite value.
        Dictionary<string, double> readout = null;

        if ( moduloAxes is not null )
        {
            foreach ( string axisName in moduloAxes )
            {
                // Axes missing from the position, or without a numeric value, are skipped.
                if ( positionJson[ axisName ] is not { } node || node.GetDouble() is not double value )
                {
                    continue;
                }

                if ( double.IsFinite( value ) )
                {
                    readout ??= new Dictionary<string, double>( StringComparer.Ordinal );
                    readout[ axisName ] = Displayed_deg( value, digits );
                }
            }
        }

        if ( pieceJson[ "OrgZeroPositionV360_mm" ] is JsonObject v360Json )
        {
            foreach ( KeyValuePair<string, JsonNode> kvp in v360Json )
            {
                // Modular axes were already wrapped above, so the sign shift is not applied to
                // them a second time.
                if ( moduloAxes is not null && moduloAxes.Contains( kvp.Key ) )
                    continue;

                // The sign must be a nonzero integer; anything else leaves the axis out.
                if ( kvp.Value is not JsonValue scalar
                    || !scalar.TryGetValue<int>( out int sign )
                    || sign == 0 )
                    continue;

                if ( positionJson[ kvp.Key ] is not { } node || node.GetDouble() is not double value )
                {
                    continue;
                }

                if ( double.IsFinite( value ) )
                {
                    readout ??= new Dictionary<string, double>( StringComparer.Ordinal );
                    // For example, value 370 with sign 1 gives 10, and value -350 with sign -1
                    // also gives 10.
                    readout[ kvp.Key ] = Math.Round( value - 360.0 * sign, digits );
                }
            }
        }

        return readout;
    }
}
