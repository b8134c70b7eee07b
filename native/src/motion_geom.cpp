// Pose maths shared by the motion families (see motion_geom.h for the conventions).
#include "motion_geom.h"

namespace mg {

mat4d_t inverse(const mat4d_t& m)
{
    const double* a = m.m;
    double inv[16];
    inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
    inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
    inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
    inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
    inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
    inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
    inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
    inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
    inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
    inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
    inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
    inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
    inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
    inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
    inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
    inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
    double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
    mat4d_t r;
    for (int i = 0; i < 16; i++) r.m[i] = inv[i] / det;
    return r;
}

void axis_angle(const mat4d_t& r, vec3d_t& axis, double& angle)
{
    const double* m = r.m;
    vec3d_t v = {m[6] - m[9], m[8] - m[2], m[1] - m[4]}; // 2 sin(angle) * axis
    double c = (m[0] + m[5] + m[10] - 1) / 2;
    double s = len(v) / 2;
    angle = std::atan2(s, c);
    if (!(angle > 1e-12))
    {
        axis = {1, 0, 0};
        angle = 0;
        return;
    }
    if (s > 1e-6 || c > 0)
    {
        axis = v / (2 * s);
        return;
    }
    // Near a half turn: the axis comes from the symmetric part.
    double t = 1 - c;
    vec3d_t d = {std::sqrt(std::fmax(0.0, (m[0] - c) / t)), std::sqrt(std::fmax(0.0, (m[5] - c) / t)),
                 std::sqrt(std::fmax(0.0, (m[10] - c) / t))};
    int k = max_abs_dir(d);
    if (k == 0) { d.y = (m[1] + m[4]) / (2 * t * d.x); d.z = (m[2] + m[8]) / (2 * t * d.x); }
    else if (k == 1) { d.x = (m[1] + m[4]) / (2 * t * d.y); d.z = (m[6] + m[9]) / (2 * t * d.y); }
    else { d.x = (m[2] + m[8]) / (2 * t * d.z); d.y = (m[6] + m[9]) / (2 * t * d.z); }
    if (dot(d, v) < 0) d = -d;
    axis = normalized(d);
}

mat4d_t interpolate(const mat4d_t& m0, const mat4d_t& m1, double alpha)
{
    vec3d_t axis;
    double angle;
    axis_angle(mul(inverse(no_trans(m0)), no_trans(m1)), axis, angle);
    mat4d_t r = mul(no_trans(m0), rotation(axis, angle * alpha));
    set_trans(r, lerp(trans(m0), trans(m1), alpha));
    return r;
}

mat4d_t min_orientation(const dvec3d_t& cl)
{
    vec3d_t n = normalized(cl.Normal), z = {0, 0, 1};
    vec3d_t axis = cross(z, n);
    mat4d_t r = idt();
    if (len(axis) > 1e-12)
        r = rotation(axis, radian(z, n));
    else if (n.z < 0)
        r = rotation({1, 0, 0}, kPi);
    set_trans(r, cl.Point);
    return r;
}

mat4d_t min_orientation(const dvec3d_t& cl, const mat4d_t& pre)
{
    vec3d_t z0 = normalized(axis_z(pre)), n = normalized(cl.Normal);
    if (!finite(z0))
        return min_orientation(cl);
    vec3d_t axis = cross(z0, n);
    mat4d_t r = no_trans(pre);
    if (len(axis) > 1e-12)
        r = mul(r, rotation(axis, radian(z0, n)));
    else if (dot(z0, n) < 0)
        r = mul(r, rotation(axis_x(pre), kPi));
    set_trans(r, cl.Point);
    return r;
}

vec3d_t orthogonal_to_z(const mat4d_t& m, vec3d_t d)
{
    vec3d_t z = normalized(axis_z(m));
    return d - z * dot(d, z);
}

double turn_angle(const mat4d_t& m, vec3d_t dir)
{
    vec3d_t o = orthogonal_to_z(m, dir);
    if (!(len(o) > 1e-9))
        return 0;
    return radian(axis_x(m), o, axis_z(m));
}

mat4d_t turn(const mat4d_t& m, double angle)
{
    return angle == 0 ? m : mul(rotation({0, 0, 1}, angle), m);
}

mat4d_t tool_running(const mat4d_t& pre, const mat4d_t& cur)
{
    return turn(cur, turn_angle(cur, trans(cur) - trans(pre)));
}

} // namespace mg
