// Geometry shared by the motion families. Layouts match Hi.Geom: vec3d_t 24 bytes,
// dvec3d_t 48 (Point, Normal), mat4d_t 128 = 16 doubles, translation in m[12..14].
// Points are row vectors: p' = p * M, so m[0..2], m[4..6], m[8..10] are the images of
// the x, y, z axes and mul(a, b) applies a first, then b (as mat4d_t's operator *).
#pragma once
#include <cmath>
#include <cstdint>

namespace mg {

constexpr double kPi = 3.14159265358979323846;

struct vec3d_t { double x, y, z; };
struct dvec3d_t { vec3d_t Point, Normal; };
struct mat4d_t { double m[16]; };
static_assert(sizeof(vec3d_t) == 24 && sizeof(dvec3d_t) == 48 && sizeof(mat4d_t) == 128, "layout");

inline vec3d_t v3(double x, double y, double z) { return {x, y, z}; }
inline vec3d_t operator+(vec3d_t a, vec3d_t b) { return {a.x + b.x, a.y + b.y, a.z + b.z}; }
inline vec3d_t operator-(vec3d_t a, vec3d_t b) { return {a.x - b.x, a.y - b.y, a.z - b.z}; }
inline vec3d_t operator-(vec3d_t a) { return {-a.x, -a.y, -a.z}; }
inline vec3d_t operator*(vec3d_t a, double s) { return {a.x * s, a.y * s, a.z * s}; }
inline vec3d_t operator/(vec3d_t a, double s) { return {a.x / s, a.y / s, a.z / s}; }
inline double at(const vec3d_t& v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }
inline double& at(vec3d_t& v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }
inline double dot(vec3d_t a, vec3d_t b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
inline vec3d_t cross(vec3d_t a, vec3d_t b) { return {a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; }
inline double len2(vec3d_t a) { return dot(a, a); }
inline double len(vec3d_t a) { return std::sqrt(dot(a, a)); }
inline vec3d_t normalized(vec3d_t a) { return a / len(a); }
inline vec3d_t abs_each(vec3d_t a) { return {std::fabs(a.x), std::fabs(a.y), std::fabs(a.z)}; }
inline bool finite(vec3d_t a) { return std::isfinite(a.x) && std::isfinite(a.y) && std::isfinite(a.z); }
inline bool finite(const dvec3d_t& a) { return finite(a.Point) && finite(a.Normal); }
inline vec3d_t lerp(vec3d_t a, vec3d_t b, double t) { return a + (b - a) * t; }
// Angle between two vectors, [0, pi].
inline double radian(vec3d_t a, vec3d_t b) { return std::atan2(len(cross(a, b)), dot(a, b)); }
// Signed angle from a to b about axis, (-pi, pi].
inline double radian(vec3d_t a, vec3d_t b, vec3d_t axis) { return std::atan2(dot(cross(a, b), normalized(axis)), dot(a, b)); }
inline int max_abs_dir(vec3d_t v)
{
    double x = std::fabs(v.x), y = std::fabs(v.y), z = std::fabs(v.z);
    return x >= y ? (x >= z ? 0 : 2) : (y >= z ? 1 : 2);
}
// MathUtil.Cycle: v into [min, max).
inline double cycle(double v, double mn, double mx)
{
    double p = mx - mn, r = std::fmod(v - mn, p);
    if (r < 0) r += p;
    return mn + r;
}
inline double cycle_2pi(double a) { return cycle(a, 0, 2 * kPi); }
// MathUtil.Cycle2Pi_rad(angle, reference): shift by 2pi multiples next to reference.
inline double cycle_2pi(double a, double ref) { return a + 2 * kPi * std::nearbyint((ref - a) / (2 * kPi)); }

inline mat4d_t idt() { mat4d_t r{}; r.m[0] = r.m[5] = r.m[10] = r.m[15] = 1; return r; }
inline vec3d_t trans(const mat4d_t& a) { return {a.m[12], a.m[13], a.m[14]}; }
inline void set_trans(mat4d_t& a, vec3d_t t) { a.m[12] = t.x; a.m[13] = t.y; a.m[14] = t.z; }
inline vec3d_t axis_x(const mat4d_t& a) { return {a.m[0], a.m[1], a.m[2]}; }
inline vec3d_t axis_z(const mat4d_t& a) { return {a.m[8], a.m[9], a.m[10]}; }
inline mat4d_t no_trans(mat4d_t a) { set_trans(a, {0, 0, 0}); return a; }
inline dvec3d_t pn(const mat4d_t& a) { return {trans(a), axis_z(a)}; }
inline vec3d_t mul_dir(vec3d_t v, const mat4d_t& a)
{
    return {v.x * a.m[0] + v.y * a.m[4] + v.z * a.m[8], v.x * a.m[1] + v.y * a.m[5] + v.z * a.m[9],
            v.x * a.m[2] + v.y * a.m[6] + v.z * a.m[10]};
}
inline vec3d_t mul_point(vec3d_t v, const mat4d_t& a) { return mul_dir(v, a) + trans(a); }
inline mat4d_t mul(const mat4d_t& a, const mat4d_t& b)
{
    mat4d_t r{};
    for (int row = 0; row < 4; row++)
        for (int col = 0; col < 4; col++)
        {
            double s = 0;
            for (int k = 0; k < 4; k++) s += a.m[row * 4 + k] * b.m[k * 4 + col];
            r.m[row * 4 + col] = s;
        }
    return r;
}
mat4d_t inverse(const mat4d_t& a);
// Right-handed rotation about an axis through the origin (mat4d_t(axis, angle)).
inline mat4d_t rotation(vec3d_t axis, double angle)
{
    vec3d_t u = normalized(axis);
    double c = std::cos(angle), s = std::sin(angle), t = 1 - c;
    mat4d_t r = idt();
    r.m[0] = t * u.x * u.x + c; r.m[1] = t * u.x * u.y + s * u.z; r.m[2] = t * u.x * u.z - s * u.y;
    r.m[4] = t * u.x * u.y - s * u.z; r.m[5] = t * u.y * u.y + c; r.m[6] = t * u.y * u.z + s * u.x;
    r.m[8] = t * u.x * u.z + s * u.y; r.m[9] = t * u.y * u.z - s * u.x; r.m[10] = t * u.z * u.z + c;
    return r;
}
inline bool same_rotation(const mat4d_t& a, const mat4d_t& b, double tol)
{
    for (int c = 0; c < 3; c++)
        for (int r = 0; r < 3; r++)
            if (std::fabs(a.m[c * 4 + r] - b.m[c * 4 + r]) > tol) return false;
    return true;
}
inline dvec3d_t transform(const dvec3d_t& p, const mat4d_t& a) { return {mul_point(p.Point, a), mul_dir(p.Normal, a)}; }

// Axis and angle of a rotation matrix (the rotation part of r); angle in [0, pi].
void axis_angle(const mat4d_t& r, vec3d_t& axis, double& angle);
// Rigid interpolation: rotation from m0 turned by alpha of the m0->m1 turn, translation linear.
mat4d_t interpolate(const mat4d_t& m0, const mat4d_t& m1, double alpha);
// mat4d_t(dvec3d_t): origin at Point, z turned onto Normal by the minimum rotation.
mat4d_t min_orientation(const dvec3d_t& cl);
// Same, turning the z axis of pre onto Normal so the rotation about z stays continuous.
mat4d_t min_orientation(const dvec3d_t& cl, const mat4d_t& pre);
// The part of d orthogonal to the z axis of m; zero when d runs along it.
vec3d_t orthogonal_to_z(const mat4d_t& m, vec3d_t d);
// Signed angle about the z axis of m that turns its x axis onto dir (orthogonal to z); 0 when dir is zero.
double turn_angle(const mat4d_t& m, vec3d_t dir);
// m turned about its own z axis (through its origin) by angle.
mat4d_t turn(const mat4d_t& m, double angle);
// Tool-running frame of a move: cur turned so that its x axis follows the move pre -> cur.
mat4d_t tool_running(const mat4d_t& pre, const mat4d_t& cur);

// TimeSpan / n: ticks divided and rounded half to even, as .NET does.
inline int64_t div_ticks(int64_t ticks, double n) { return (int64_t)std::nearbyint((double)ticks / n); }

} // namespace mg
