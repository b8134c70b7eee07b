// motion_util: colinearity tests, rigid interpolation and CL-pose subdivision (Hi.Motion.MotionUtil;
// the managed twin is NormeTo.MotionUtil).
#include "core_api.h"
#include "motion_geom.h"
#include <vector>

using namespace mg;

namespace {

int copy_mats(const std::vector<mat4d_t>& src, mat4d_t* dst, int capacity)
{
    if (dst)
        for (int i = 0; i < (int)src.size() && i < capacity; i++) dst[i] = src[i];
    return (int)src.size();
}

double linear_ratio(vec3d_t v0, vec3d_t v1, vec3d_t v2)
{
    vec3d_t v01 = v1 - v0, v12 = v2 - v1;
    double d = dot(v01, v12);
    return d * d / (len2(v01) * len2(v12));
}

// Each turn is split into parts of at most 20 degrees.
int div_num(double angle) { return std::isnan(angle) ? 1 : (int)std::floor(angle / (20 * (kPi / 180))) + 1; }

} // namespace

CORE_API int32_t motion_util__is_mc_linear(const dvec3d_t* mc0, const dvec3d_t* mc1, const dvec3d_t* mc2, double linear_gap)
{
    for (int i = 0; i < 3; i++)
    {
        double a1 = at(mc1->Normal, i);
        if (!std::isnan(a1) && (at(mc0->Normal, i) != a1 || at(mc2->Normal, i) != a1))
            return 0;
    }
    return linear_ratio(mc0->Point, mc1->Point, mc2->Point) > linear_gap ? 1 : 0;
}

CORE_API double motion_util__get_linear_ratio(const vec3d_t* v0, const vec3d_t* v1, const vec3d_t* v2)
{
    return linear_ratio(*v0, *v1, *v2);
}

// Only the translation differs between the two poses (or nothing does).
CORE_API int32_t motion_util__is_translation_or_identity(const mat4d_t* m_a, const mat4d_t* m_b)
{
    return same_rotation(*m_a, *m_b, 1e-9) ? 1 : 0;
}

// m0 -> m1 -> m2 is one straight move: same rotation, and m1 on the segment m0 -> m2 going forward.
CORE_API int32_t motion_util__is_linear(const mat4d_t* m0, const mat4d_t* m1, const mat4d_t* m2)
{
    if (!same_rotation(*m0, *m1, 1e-9) || !same_rotation(*m1, *m2, 1e-9))
        return 0;
    vec3d_t t0 = trans(*m0), t1 = trans(*m1), t2 = trans(*m2);
    if (len2(t1 - t0) < 1e-24 || len2(t2 - t1) < 1e-24)
        return 1;
    return dot(t1 - t0, t2 - t1) > 0 && linear_ratio(t0, t1, t2) > 0.9999999 ? 1 : 0;
}

// first applied, then second.
CORE_API void motion_util__compose(const mat4d_t* first, const mat4d_t* second, mat4d_t* result)
{
    *result = mul(*first, *second);
}

CORE_API void motion_util__interpolation(const mat4d_t* m0, const mat4d_t* m1, double alpha, mat4d_t* result)
{
    *result = interpolate(*m0, *m1, alpha);
}

// Turns the CL pose toward the target normal in steps of at most 20 degrees while moving its
// point linearly to the target point.
CORE_API int32_t motion_util__interpolate_cl_mat(const mat4d_t* cl_mat0, const dvec3d_t* target_cl, mat4d_t* mats, int32_t capacity)
{
    vec3d_t n0 = axis_z(*cl_mat0);
    double ln = radian(n0, target_cl->Normal);
    vec3d_t ax = normalized(cross(n0, target_cl->Normal));
    int n = div_num(ln);
    mat4d_t m = finite(ax) ? rotation(ax, ln / n) : idt();
    vec3d_t step = (target_cl->Point - trans(*cl_mat0)) / (double)n;
    std::vector<mat4d_t> out;
    mat4d_t lr = *cl_mat0;
    for (int i = 1; i <= n; ++i)
    {
        vec3d_t t = trans(lr);
        lr = mul(no_trans(lr), m);
        set_trans(lr, t + step);
        out.push_back(lr);
    }
    return copy_mats(out, mats, capacity);
}

// Rotation-only poses turning the CL normal toward the target normal, at most 20 degrees each.
CORE_API int32_t motion_util__interpolate_cl_rot_mat_by_cl_normal(const mat4d_t* cl_mat0, const vec3d_t* target_cl_normal, mat4d_t* mats, int32_t capacity)
{
    vec3d_t n0 = axis_z(*cl_mat0);
    double ln = radian(n0, *target_cl_normal);
    vec3d_t ax = normalized(cross(n0, *target_cl_normal));
    int n = div_num(ln);
    mat4d_t m = finite(ax) ? rotation(ax, ln / n) : idt();
    std::vector<mat4d_t> out;
    mat4d_t lr = *cl_mat0;
    for (int i = 1; i <= n; ++i)
    {
        lr = mul(no_trans(lr), m);
        out.push_back(lr);
    }
    return copy_mats(out, mats, capacity);
}
