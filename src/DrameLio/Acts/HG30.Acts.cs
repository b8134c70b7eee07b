/*
 * Map multiplies a program position by Transformation and packs the result with the stored
 * AxisRadians into one dvec3d_t.
 */
using Hi.Geom;

namespace DrameLio.Acts;

public readonly record struct ProgramPosToMcMap(mat4d_t Transformation, vec3d_t AxisRadians)
{
    public mat4d_t Transformation { get; init; } = Transformation;
    public vec3d_t AxisRadians { get; init; } = AxisRadians;

    public dvec3d_t Map(vec3d_t programPos)
        => new(programPos * Transformation, AxisRadians);
}
