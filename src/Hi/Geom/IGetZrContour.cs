/*
 * Produces a revolution profile as (Z, R) points at a given angular resolution.
 */
namespace Hi.Geom;

/// <summary>
/// 角度分解能を指定して回転断面の点列を作れるもの
/// </summary>
public interface IGetZrContour
{
	List<PairZr> GetZrContour(double angleResolution_rad);
}
