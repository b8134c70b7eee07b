// XYZABC solver over the native kinematic graph. Built from an asmb, its table and tool mount anchors
// and the branches of the X, Y, Z, A, B, C roles, it keeps the tool -> table path with the role branches
// as variables and every other branch fixed at its step at build time.
// Machine coordinates: dvec3d_t (Point = XYZ mm, Normal = ABC rad). Program pose: dvec3d_t in the table
// mount frame (Point = tool mount origin, Normal = tool mount Z axis). Absent axes come back as NaN.
// Among equivalent rotary solutions the solver takes the one nearest the last ABC it evaluated or
// returned (zero at first), each angle shifted by whole turns toward it and into the travel limits.
#include "core_api.h"
#include "topo_graph.h"

#include <cmath>
#include <limits>
#include <mutex>
#include <vector>

namespace {

struct V3 { double x, y, z; };
struct DVec { V3 p, n; };
struct Limits { double neg[3], pos[3]; };  // SolverNative.AxisLimits, deg; NaN = unlimited

const double kNaN = std::numeric_limits<double>::quiet_NaN();
const double kPi = 3.14159265358979323846;
const double kTol = 1e-6;

// One element of the tool -> table path: a fixed matrix (role -1) or a role axis walked with sign.
struct Elem { int role; topo::Mat fixed; bool rot; double axis[3], pivot[3], sign; };

struct Solver {
    std::mutex m;
    int status = -1;
    std::vector<Elem> elems;
    bool has[6] = {};
    double ref[3] = {0, 0, 0};
};

int build(Solver& s, int64_t asmb, int64_t table, int64_t tool, const int64_t* ids) {
    s.elems.clear();
    for (bool& h : s.has) h = false;
    int64_t role[6] = {};
    if (ids) for (int i = 0; i < 6; ++i) role[i] = ids[i];
    if (!asmb || !topo::anchor_in_asmb(asmb, table)) return 1;
    if (!topo::anchor_in_asmb(asmb, tool)) return 2;
    std::vector<topo::Hop> hops;
    if (!topo::find_path(asmb, tool, table, hops)) return 3;
    topo::BranchView v;
    for (int64_t id : role)
        if (id && topo::view_branch(id, v) && v.errorTerm) return 4;
    for (const topo::Hop& h : hops) {
        topo::view_branch(h.branch, v);
        int r = -1;
        for (int i = 0; i < 6; ++i)
            if (role[i] == h.branch && (v.kind == 6 || v.kind == 7)) r = i;
        if (r < 0) {
            topo::Mat f = h.toFletch ? v.mat : topo::inverse(v.mat);
            if (!s.elems.empty() && s.elems.back().role < 0) s.elems.back().fixed = topo::mul(s.elems.back().fixed, f);
            else s.elems.push_back(Elem{-1, f, false, {}, {}, 0});
            continue;
        }
        Elem e{r, topo::identity(), v.kind == 7, {v.axis[0], v.axis[1], v.axis[2]}, {v.pivot[0], v.pivot[1], v.pivot[2]}, h.toFletch ? 1.0 : -1.0};
        s.elems.push_back(e);
        s.has[r] = true;
    }
    return 0;
}

// Pose of the tool mount in the table mount frame at the six axis values.
topo::Mat eval(const Solver& s, const double v[6]) {
    topo::Mat t = topo::identity();
    for (const Elem& e : s.elems) {
        if (e.role < 0) { t = topo::mul(t, e.fixed); continue; }
        double x = v[e.role] * e.sign;
        if (e.rot) t = topo::mul(t, topo::rotation(e.axis, x, e.pivot));
        else { const double d[3] = {e.axis[0] * x, e.axis[1] * x, e.axis[2] * x}; t = topo::mul(t, topo::translation(d)); }
    }
    return t;
}

void values(const Solver& s, const DVec& mc, double v[6]) {
    const double in[6] = {mc.p.x, mc.p.y, mc.p.z, mc.n.x, mc.n.y, mc.n.z};
    for (int i = 0; i < 6; ++i) v[i] = s.has[i] ? in[i] : 0;
}

void remember(Solver& s, const double abc[3]) {
    for (int i = 0; i < 3; ++i)
        if (s.has[3 + i] && std::isfinite(abc[i])) s.ref[i] = abc[i];
}

double dot(const double* a, const double* b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
void cross(const double* a, const double* b, double* c) {
    c[0] = a[1] * b[2] - a[2] * b[1]; c[1] = a[2] * b[0] - a[0] * b[2]; c[2] = a[0] * b[1] - a[1] * b[0];
}
bool normalize(double* a) {
    double l = std::sqrt(dot(a, a));
    if (!(l > 1e-12)) return false;
    for (int i = 0; i < 3; ++i) a[i] /= l;
    return true;
}
// x * M and x * M^T on the rotation part of a matrix.
void apply(const double* x, const topo::Mat& m, double* y) {
    for (int j = 0; j < 3; ++j) y[j] = x[0] * m.m[j] + x[1] * m.m[4 + j] + x[2] * m.m[8 + j];
}
void applyT(const double* x, const topo::Mat& m, double* y) {
    for (int j = 0; j < 3; ++j) y[j] = x[0] * m.m[4 * j] + x[1] * m.m[4 * j + 1] + x[2] * m.m[4 * j + 2];
}
void rotate(const double* x, const double* a, double phi, double* y) {
    double c = std::cos(phi), sn = std::sin(phi), ax[3], d = dot(a, x);
    cross(a, x, ax);
    for (int i = 0; i < 3; ++i) y[i] = x[i] * c + ax[i] * sn + a[i] * d * (1 - c);
}
// Angle about unit axis a turning x onto y (components along a ignored); NaN when x or y lies on a.
double angleAbout(const double* x, const double* y, const double* a) {
    double xp[3], yp[3], c[3];
    for (int i = 0; i < 3; ++i) { xp[i] = x[i] - a[i] * dot(x, a); yp[i] = y[i] - a[i] * dot(y, a); }
    if (std::sqrt(dot(xp, xp)) < 1e-9 || std::sqrt(dot(yp, yp)) < 1e-9) return kNaN;
    cross(xp, yp, c);
    return std::atan2(dot(a, c), dot(xp, yp));
}

// The whole turn of theta nearest ref inside [neg, pos] (deg, NaN = open); false when none fits.
bool fit(double theta, double ref, double neg, double pos, double& out) {
    const double turn = 2 * kPi, eps = 1e-9;
    double lo = std::isnan(neg) ? -INFINITY : neg * kPi / 180 - eps, hi = std::isnan(pos) ? INFINITY : pos * kPi / 180 + eps;
    double k = std::round((ref - theta) / turn);
    if (theta + k * turn < lo) k = std::ceil((lo - theta) / turn);
    if (theta + k * turn > hi) k = std::floor((hi - theta) / turn);
    out = theta + k * turn;
    return out >= lo && out <= hi;
}

// ABC (rad, NaN for absent axes) turning the tool axis onto n, inside the travel; the candidate nearest
// the reference, after the smallest twist about n from the tilt's X axis when a tilt is given.
bool solveOrientation(Solver& s, const double* nIn, const Limits* lim, const double* tiltX, double abc[3]) {
    for (int i = 0; i < 3; ++i) abc[i] = kNaN;
    double n[3] = {nIn[0], nIn[1], nIn[2]};
    if (!normalize(n)) return false;
    // Rotation-only chain: fixed rotations between the rotary axes (linear axes carry none).
    std::vector<int> rot;
    for (size_t i = 0; i < s.elems.size(); ++i)
        if (s.elems[i].role >= 3) rot.push_back((int)i);
    int held = rot.size() > 2 ? rot.front() : -1;  // a third rotary axis stays at the reference
    if (held >= 0) rot.erase(rot.begin());
    std::vector<topo::Mat> fixed(rot.size() + 1, topo::identity());
    for (size_t i = 0, seg = 0; i < s.elems.size(); ++i) {
        const Elem& e = s.elems[i];
        if (seg < rot.size() && (int)i == rot[seg]) { ++seg; continue; }
        topo::Mat m = topo::identity();
        if (e.role < 0) m = e.fixed;
        else if ((int)i == held) { const double o[3] = {0, 0, 0}; m = topo::rotation(e.axis, s.ref[e.role - 3] * e.sign, o); }
        else continue;
        for (int k = 12; k < 15; ++k) m.m[k] = 0;
        fixed[seg] = topo::mul(fixed[seg], m);
    }
    double axes[2][3] = {};
    for (size_t k = 0; k < rot.size(); ++k) {
        const Elem& e = s.elems[rot[k]];
        for (int j = 0; j < 3; ++j) axes[k][j] = e.axis[j];
        if (!normalize(axes[k])) return false;
    }
    auto refPhi = [&](size_t k) { const Elem& e = s.elems[rot[k]]; return s.ref[e.role - 3] * e.sign; };
    const double ez[3] = {0, 0, 1};
    double u[3], w[3];
    apply(ez, fixed[0], u);
    applyT(n, fixed.back(), w);
    std::vector<std::vector<double>> cands;  // rotation angles phi per rotary element
    if (rot.empty()) cands.push_back({});
    else if (rot.size() == 1) {
        double phi = angleAbout(u, w, axes[0]);
        cands.push_back({std::isnan(phi) ? refPhi(0) : phi});
    } else {
        // (u Rot1(phi1)) . b = w . a2, b = a2 expressed before the middle fixed rotation.
        const double* a1 = axes[0];
        double b[3], c1[3];
        applyT(axes[1], fixed[1], b);
        cross(a1, u, c1);
        double C = dot(u, a1) * dot(a1, b), A = dot(u, b) - C, B = dot(c1, b), d = dot(w, axes[1]) - C, R = std::hypot(A, B);
        std::vector<double> phi1;
        if (R < 1e-9) { if (std::fabs(d) < kTol) phi1.push_back(refPhi(0)); }
        else if (std::fabs(d / R) <= 1 + kTol) {
            double base = std::atan2(B, A), off = std::acos(std::fmax(-1.0, std::fmin(1.0, d / R)));
            phi1.push_back(base + off);
            if (off > 1e-12) phi1.push_back(base - off);
        }
        for (double p1 : phi1) {
            double r1[3], v[3];
            rotate(u, a1, p1, r1);
            apply(r1, fixed[1], v);
            double p2 = angleAbout(v, w, axes[1]);
            cands.push_back({p1, std::isnan(p2) ? refPhi(1) : p2});
        }
    }
    bool found = false;
    double best[2] = {INFINITY, INFINITY};
    for (const std::vector<double>& c : cands) {
        double val[6] = {0, 0, 0, 0, 0, 0}, out[3] = {kNaN, kNaN, kNaN};
        bool ok = true;
        for (int i = 0; i < 3; ++i) if (s.has[3 + i]) val[3 + i] = s.ref[i];
        for (size_t k = 0; k < c.size(); ++k) { const Elem& e = s.elems[rot[k]]; val[e.role] = c[k] * e.sign; }
        double dist = 0;
        for (int i = 0; i < 3 && ok; ++i) {
            if (!s.has[3 + i]) continue;
            ok = fit(val[3 + i], s.ref[i], lim ? lim->neg[i] : kNaN, lim ? lim->pos[i] : kNaN, out[i]);
            dist += std::fabs(out[i] - s.ref[i]);
            val[3 + i] = out[i];
        }
        topo::Mat t = eval(s, val);
        double got[3] = {t.m[8], t.m[9], t.m[10]}, diff[3] = {got[0] - n[0], got[1] - n[1], got[2] - n[2]};
        if (!ok || std::sqrt(dot(diff, diff)) > kTol) continue;
        double twist = 0;
        if (tiltX) {
            double x[3] = {t.m[0], t.m[1], t.m[2]};
            double a = angleAbout(x, tiltX, n);
            twist = std::isnan(a) ? 0 : std::round(std::fabs(a) * 1e7);
        }
        if (twist < best[0] || (twist == best[0] && dist < best[1])) {
            best[0] = twist; best[1] = dist;
            for (int i = 0; i < 3; ++i) abc[i] = out[i];
            found = true;
        }
    }
    if (!found) for (int i = 0; i < 3; ++i) abc[i] = kNaN;
    return found;
}

}  // namespace

CORE_API void* xyzabc_solver__new(int64_t asmb, int64_t machine, int64_t table, int64_t tool, const int64_t* ids, int32_t* error) {
    (void)machine;
    auto* s = new Solver();
    s->status = build(*s, asmb, table, tool, ids);
    *error = s->status;
    return s;
}

CORE_API void xyzabc_solver__delete(void* h) { delete static_cast<Solver*>(h); }

CORE_API int32_t xyzabc_solver__rebuild(void* h, int64_t asmb, int64_t machine, int64_t table, int64_t tool, const int64_t* ids) {
    (void)machine;
    Solver& s = *static_cast<Solver*>(h);
    std::lock_guard<std::mutex> lock(s.m);
    return s.status = build(s, asmb, table, tool, ids);
}

// i: 0 = A, 1 = B, 2 = C; an axis exists when its branch lies on the tool -> table path.
CORE_API int32_t xyzabc_solver__is_axis_existed(void* h, int32_t i) {
    Solver& s = *static_cast<Solver*>(h);
    std::lock_guard<std::mutex> lock(s.m);
    return i >= 0 && i < 3 && s.has[3 + i] ? 1 : 0;
}

CORE_API void xyzabc_solver__mc_to_mat(void* h, const DVec* mc, topo::Mat* out) {
    Solver& s = *static_cast<Solver*>(h);
    std::lock_guard<std::mutex> lock(s.m);
    double v[6];
    values(s, *mc, v);
    remember(s, v + 3);
    *out = eval(s, v);
}

CORE_API void xyzabc_solver__mc_to_pn(void* h, const DVec* mc, DVec* out) {
    topo::Mat t;
    xyzabc_solver__mc_to_mat(h, mc, &t);
    *out = DVec{{t.m[12], t.m[13], t.m[14]}, {t.m[8], t.m[9], t.m[10]}};
}

CORE_API void xyzabc_solver__mc_abc_to_mat(void* h, const V3* abc, topo::Mat* out) {
    DVec mc{{0, 0, 0}, *abc};
    xyzabc_solver__mc_to_mat(h, &mc, out);
}

CORE_API int32_t xyzabc_solver__pn_to_mc(void* h, const DVec* pn, DVec* mc) {
    Solver& s = *static_cast<Solver*>(h);
    std::lock_guard<std::mutex> lock(s.m);
    *mc = DVec{{kNaN, kNaN, kNaN}, {kNaN, kNaN, kNaN}};
    double abc[3], n[3] = {pn->n.x, pn->n.y, pn->n.z};
    if (!solveOrientation(s, n, nullptr, nullptr, abc)) return 0;
    // With ABC fixed the tool point is affine in XYZ: solve the linear axes by least squares.
    double v[6] = {0, 0, 0, 0, 0, 0};
    for (int i = 0; i < 3; ++i) if (s.has[3 + i]) v[3 + i] = abc[i];
    topo::Mat t0 = eval(s, v);
    const double target[3] = {pn->p.x - t0.m[12], pn->p.y - t0.m[13], pn->p.z - t0.m[14]};
    int idx[3], k = 0;
    double J[3][3];
    for (int i = 0; i < 3; ++i) {
        if (!s.has[i]) continue;
        v[i] = 1;
        topo::Mat t = eval(s, v);
        v[i] = 0;
        for (int j = 0; j < 3; ++j) J[k][j] = t.m[12 + j] - t0.m[12 + j];
        idx[k++] = i;
    }
    double A[3][4] = {}, x[3] = {};
    for (int r = 0; r < k; ++r) {
        for (int c = 0; c < k; ++c) A[r][c] = dot(J[r], J[c]);
        A[r][3] = dot(J[r], target);
    }
    for (int c = 0; c < k; ++c) {
        int p = c;
        for (int r = c + 1; r < k; ++r) if (std::fabs(A[r][c]) > std::fabs(A[p][c])) p = r;
        if (std::fabs(A[p][c]) < 1e-12) return 0;
        for (int j = 0; j < 4; ++j) std::swap(A[c][j], A[p][j]);
        for (int r = 0; r < k; ++r) {
            if (r == c) continue;
            double f = A[r][c] / A[c][c];
            for (int j = c; j < 4; ++j) A[r][j] -= f * A[c][j];
        }
    }
    double res[3] = {target[0], target[1], target[2]};
    for (int r = 0; r < k; ++r) {
        x[r] = A[r][3] / A[r][r];
        for (int j = 0; j < 3; ++j) res[j] -= J[r][j] * x[r];
    }
    if (std::sqrt(dot(res, res)) > kTol * (1 + std::sqrt(dot(target, target)))) return 0;
    double p[3] = {kNaN, kNaN, kNaN};
    for (int r = 0; r < k; ++r) p[idx[r]] = x[r];
    *mc = DVec{{p[0], p[1], p[2]}, {abc[0], abc[1], abc[2]}};
    remember(s, abc);
    return 1;
}

CORE_API int32_t xyzabc_solver__orientation_to_mc_abc_by_tilt(void* h, const topo::Mat* tilt, const Limits* travels, V3* out) {
    Solver& s = *static_cast<Solver*>(h);
    std::lock_guard<std::mutex> lock(s.m);
    double abc[3], x[3] = {tilt->m[0], tilt->m[1], tilt->m[2]}, n[3] = {tilt->m[8], tilt->m[9], tilt->m[10]};
    bool ok = solveOrientation(s, n, travels, x, abc);
    if (ok) remember(s, abc);
    *out = V3{abc[0], abc[1], abc[2]};
    return ok ? 1 : 0;
}

CORE_API int32_t xyzabc_solver__orientation_to_mc_abc_by_normal(void* h, const V3* normal, const Limits* travels, V3* out) {
    Solver& s = *static_cast<Solver*>(h);
    std::lock_guard<std::mutex> lock(s.m);
    double abc[3], n[3] = {normal->x, normal->y, normal->z};
    bool ok = solveOrientation(s, n, travels, nullptr, abc);
    if (ok) remember(s, abc);
    *out = V3{abc[0], abc[1], abc[2]};
    return ok ? 1 : 0;
}
