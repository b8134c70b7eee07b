// mat_interpolation: the rigid move m0 -> m1 as a turn (axis-angle, world axes) plus a translation,
// evaluated at a ratio (NormeTo.MatInterpolationKit).
#include "core_api.h"
#include "motion_geom.h"

using namespace mg;

struct MatInterpolationKit
{
    vec3d_t Axis;
    double Angle;
    vec3d_t Position;
    mat4d_t StartMat;
    mat4d_t EndMat;
};
static_assert(sizeof(MatInterpolationKit) == 312, "layout");

CORE_API void mat_interpolation__build(const mat4d_t* m0, const mat4d_t* m1, MatInterpolationKit* kit)
{
    axis_angle(mul(inverse(no_trans(*m0)), no_trans(*m1)), kit->Axis, kit->Angle);
    kit->Position = trans(*m1) - trans(*m0);
    kit->StartMat = *m0;
    kit->EndMat = *m1;
}

CORE_API void mat_interpolation__get_interpolation(const MatInterpolationKit* kit, double alpha, mat4d_t* result)
{
    mat4d_t r = mul(no_trans(kit->StartMat), rotation(kit->Axis, kit->Angle * alpha));
    set_trans(r, trans(kit->StartMat) + kit->Position * alpha);
    *result = r;
}
