// act_expansion: an act (ProfileCode 30-38) expanded into steps at a motion resolution, the same
// steps as the acts' managed generators (DrameLio.Acts, ActUtil): same step counts, same poses,
// each step lasting ActDuration / n. A step's long field holds its duration [ticks].
// new(act, resolution, tool height [mm] (spindleMountToToolTipLength), xyzabc solver handle or 0,
//     out step count, out refused count) expands the whole act.
// resplit(h, consumed, resolution, solver or 0, capacity, out steps, out refused) keeps the first
// `consumed` steps of the last batch and splits the rest of the act again at the new resolution.
// continue(h, solver or 0, capacity, out steps, out refused) gives the next batch after a
// truncated one. capacity 0 means no limit; both return 2 when the batch was truncated, 1 else.
// The copy_* functions copy the last batch (two-call protocol). Refused steps are the PN points
// the solver could not reach (code 1, flags = step number), which the managed generators skip.
#include "core_api.h"
#include "motion_internal.h"
#include <algorithm>
#include <new>

using namespace mg;

namespace {

enum Kind { kClLinear = 30, kClArc, kClLinearMcXyzabc, kClArcMcXyzabc, kMcXyzLinear, kMcXyzabcLinear, kMcXyzSpiral, kMcPolarLinear, kMcPolarSpiral };

struct McAbcStep { dvec3d_t Point; int64_t Ticks; };
struct McXyzStep { vec3d_t Point; int64_t Ticks; };
struct ClStep { dvec3d_t Point; int64_t Ticks; };
struct RefusedStep { dvec3d_t Point; int32_t Code, Flags; };
static_assert(sizeof(McAbcStep) == 56 && sizeof(McXyzStep) == 32 && sizeof(ClStep) == 56 && sizeof(RefusedStep) == 56, "layout");

struct Item
{
    bool refused;
    dvec3d_t p;
    int64_t ticks;
    double t;
    vec3d_t carry; // the carried state after this step
    int flags;
};

// Hi.CutterLocations.ClPath.ClCircleArc.
struct Arc
{
    dvec3d_t c, b, e;
    vec3d_t nb;
    double rb, re, angle, tilt_angle, length;
    vec3d_t axial, tilt_axis;
    Arc(const dvec3d_t& center_axis, const dvec3d_t& begin, const dvec3d_t& end, int circle_num) : c(center_axis), b(begin), e(end)
    {
        vec3d_t a = c.Normal;
        nb = cross(a, cross(b.Point - c.Point, a));
        vec3d_t ne = cross(a, cross(e.Point - c.Point, a));
        rb = len(nb);
        re = len(ne);
        axial = a * dot(a, e.Point - b.Point);
        angle = radian(nb, ne, a);
        if (angle == 0) angle = 2 * kPi;
        angle += 2 * kPi * (circle_num - 1);
        tilt_axis = cross(b.Normal, e.Normal);
        tilt_angle = radian(b.Normal, e.Normal, tilt_axis);
        double l1 = (rb + re) / 2 * angle;
        length = std::sqrt(l1 * l1 + len2(axial));
    }
    dvec3d_t at(double t) const
    {
        if (t <= 0) return b;
        if (t >= 1) return e;
        vec3d_t a = c.Normal;
        vec3d_t radial = mul_dir(nb / rb, rotation(a, angle * t)) * (rb + (re - rb) * t);
        vec3d_t p = c.Point + a * dot(a, b.Point - c.Point) + radial + axial * t;
        vec3d_t n = std::isfinite(tilt_angle) && len(tilt_axis) > 0 ? mul_dir(b.Normal, rotation(tilt_axis, tilt_angle * t)) : b.Normal;
        return {p, n};
    }
};

// ActMcXyzSpiralContour.GetDerivative and InterpolatePose.
struct Spiral
{
    vec3d_t begin, end, center, normal, arrow, axial, unit;
    double r0, r1, angle, length;
    Spiral(vec3d_t b, vec3d_t e, vec3d_t c, vec3d_t n, int additional) : begin(b), end(e), center(c), normal(n)
    {
        int dir = max_abs_dir(n);
        arrow = b - c;
        vec3d_t arrow_end = e - c;
        mg::at(arrow_end, dir) = 0;
        r0 = len(arrow);
        r1 = len(arrow_end);
        axial = n * dot(n, e - b);
        if (r0 < 1e-7 || r1 < 1e-7)
        {
            angle = 0;
            if (r0 < 1e-7) arrow = arrow_end;
            double l = len(e - b);
            length = std::fabs(r1 - r0) > 0.016 || l < 1e-7 ? 0 : l;
        }
        else
        {
            angle = cycle(radian(arrow, arrow_end, n), 0, kPi * 2) + kPi * 2 * additional;
            double l = (r0 + r1) / 2 * angle;
            length = angle == 0 ? len(e - b) : std::sqrt(l * l + len2(axial));
        }
        unit = len(arrow) < 1e-7 ? v3(0, 0, 0) : normalized(arrow);
    }
    vec3d_t at(double rate) const
    {
        if (rate <= 0) return begin;
        if (rate >= 1) return end;
        double r = (r1 - r0) * rate + r0;
        return mul_point(unit * r, rotation(normal, rate * angle)) + center + axial * rate;
    }
};

// MechNcUtil.GetNoInterpolationOrdinaryProgramXcz_rad.
vec3d_t ordinary_xcz(vec3d_t v, double pre_c)
{
    return {std::sqrt(v.x * v.x + v.y * v.y), cycle_2pi(std::atan2(v.y, v.x), pre_c), v.z};
}

// PolarPairDef: (linear index, normal index) of XC, YA, ZB.
void polar_indices(int mode, int& lin, int& nrm)
{
    lin = mode == 1 ? 1 : mode == 2 ? 2 : 0;
    nrm = mode == 1 ? 0 : mode == 2 ? 1 : 2;
}

struct Expansion
{
    ExpansionAct act;
    MotionResolution res;
    double tool_height;
    void* solver;
    // The part of the act being split: parameters [ts, 1], duration dur, m steps, next step j.
    double ts = 0;
    int64_t dur = 0;
    int m = 0, next_j = 1;
    vec3d_t carry{};
    // The last batch and the state at its start.
    std::vector<Item> batch;
    double batch_ts = 0;
    int64_t batch_elapsed = 0, elapsed = 0;
    vec3d_t batch_carry{};

    int kind() const { return act.ActId; }
    const dvec3d_t& P(int i) const { return act.Points[i]; }
    const vec3d_t& N(int i) const { return act.Normals[i]; }
    Arc arc(int first) const { return Arc(P(first), P(first + 1), P(first + 2), act.ActKind); }
    Spiral spiral() const { return Spiral(N(0), N(1), N(2), N(3), kind() == kMcXyzSpiral ? act.ActKind : act.ActPriority); }

    dvec3d_t mc_to_pn(const dvec3d_t& mc) const
    {
        dvec3d_t pn;
        xyzabc_solver__mc_to_pn(solver, &mc, &pn);
        return pn;
    }

    // ActUtil.GetStepNum.
    int mc_step_num(void* kin) const
    {
        const dvec3d_t &a = P(0), &b = P(1);
        vec3d_t d = abs_each(b.Normal - a.Normal);
        int n = 0;
        bool has_motion = false;
        for (int i = 0; i < 3; i++)
        {
            double big = at(d, i);
            if (std::isnan(big)) continue;
            if (big > 0) has_motion = true;
            n = std::max(n, to_step_num(std::fabs(big) / rotary_axis_resolution_rad(res)));
        }
        double travel = NAN;
        if (kin)
        {
            dvec3d_t p0 = mc_to_pn(a), p1 = mc_to_pn(b);
            travel = len((p1.Point - p1.Normal * tool_height) - (p0.Point - p0.Normal * tool_height));
        }
        int by_duration = 0;
        if (has_motion && step_num_by_duration(res, act.StartOffset, travel, by_duration) && by_duration > 0)
            n = std::max(n, by_duration);
        else if (!std::isnan(travel))
            n = std::max(n, to_step_num(travel / res.LinearStep));
        return n;
    }

    // The step count of the whole act at the current resolution.
    int full_step_num() const
    {
        switch (kind())
        {
        case kClLinear:
            return std::max(to_step_num(len(P(1).Point - P(0).Point) / res.LinearStep),
                            to_step_num(radian(P(0).Normal, P(1).Normal) / rotary_axis_resolution_rad(res)));
        case kClArc:
        {
            Arc a = arc(0);
            return std::max(to_step_num(a.length / res.LinearStep), to_step_num(a.angle / res.Scale));
        }
        case kClLinearMcXyzabc:
            return act.StartOffset == 0 || !solver ? 0 : mc_step_num(solver);
        case kClArcMcXyzabc:
        {
            if (act.StartOffset == 0 || !solver) return 0;
            Arc a = arc(0);
            int n = std::max(to_step_num(a.length / res.LinearStep), to_step_num(a.angle / res.Scale));
            vec3d_t d = abs_each(P(4).Normal - P(3).Normal);
            for (int i = 0; i < 3; i++)
                if (!std::isnan(at(d, i))) n = std::max(n, to_step_num(at(d, i) / rotary_axis_resolution_rad(res)));
            return n;
        }
        case kMcXyzLinear:
        {
            vec3d_t d = abs_each(N(1) - N(0));
            double s = 0;
            for (int i = 0; i < 3; i++)
                if (!std::isnan(at(d, i))) s += at(d, i) * at(d, i);
            return to_step_num(std::sqrt(s) / res.LinearStep);
        }
        case kMcXyzabcLinear:
            return mc_step_num(act.ActPriority ? solver : nullptr);
        case kMcXyzSpiral:
        case kMcPolarSpiral:
        {
            Spiral s = spiral();
            return std::max(to_step_num(s.length / res.LinearStep), to_step_num(s.angle / res.Scale));
        }
        case kMcPolarLinear:
        {
            vec3d_t d = N(1) - N(0);
            return std::max(to_step_num(std::fabs(d.y) / res.Scale), to_step_num(std::fabs(len(d)) / res.LinearStep));
        }
        default:
            return 0;
        }
    }

    vec3d_t initial_carry() const
    {
        int lin, nrm;
        polar_indices(act.ActKind, lin, nrm);
        switch (kind())
        {
        case kClArcMcXyzabc: return P(3).Normal;
        case kMcPolarLinear:
        case kMcPolarSpiral: return v3(at(P(0).Normal, nrm), 0, 0);
        default: return {};
        }
    }

    // The step at parameter t; false when the solver refuses the PN point (returned in p).
    bool step_at(double t, vec3d_t& c, dvec3d_t& p) const
    {
        switch (kind())
        {
        case kClLinear:
        {
            const dvec3d_t &b = P(0), &e = P(1);
            if (t <= 0) { p = b; return true; }
            if (t >= 1) { p = e; return true; }
            double d = radian(b.Normal, e.Normal);
            vec3d_t ax = std::fabs(d) < 1e-7 ? v3(1, 0, 0) : normalized(cross(b.Normal, e.Normal));
            if (std::fabs(d) < 1e-7) d = 0;
            p = {lerp(b.Point, e.Point, t), mul_dir(b.Normal, rotation(ax, d * t))};
            return true;
        }
        case kClArc:
            p = arc(0).at(t);
            return true;
        case kClLinearMcXyzabc:
        {
            vec3d_t n = lerp(P(0).Normal, P(1).Normal, t);
            vec3d_t ctrl = lerp(N(0), N(1), t);
            vec3d_t tool = mc_to_pn({{0, 0, 0}, n}).Normal;
            p = {ctrl + tool * act.Feedrate, tool};
            dvec3d_t mc;
            if (!xyzabc_solver__pn_to_mc(solver, &p, &mc)) return false;
            mc.Normal = {cycle_2pi(mc.Normal.x, n.x), cycle_2pi(mc.Normal.y, n.y), cycle_2pi(mc.Normal.z, n.z)};
            p = mc;
            return true;
        }
        case kClArcMcXyzabc:
        {
            dvec3d_t q = arc(0).at(t);
            p = {q.Point + q.Normal * act.Feedrate, q.Normal};
            dvec3d_t mc;
            if (!xyzabc_solver__pn_to_mc(solver, &p, &mc)) return false;
            for (int i = 0; i < 3; i++)
                if (!std::isnan(at(c, i))) at(mc.Normal, i) = cycle_2pi(at(mc.Normal, i), at(c, i));
            c = mc.Normal;
            p = mc;
            return true;
        }
        case kMcXyzLinear:
            p.Point = t <= 0 ? N(0) : t >= 1 ? N(1) : lerp(N(0), N(1), t);
            return true;
        case kMcXyzabcLinear:
            p = t <= 0 ? P(0) : t >= 1 ? P(1) : dvec3d_t{lerp(P(0).Point, P(1).Point, t), lerp(P(0).Normal, P(1).Normal, t)};
            return true;
        case kMcXyzSpiral:
            p = {mul_point(spiral().at(t), act.Frame), N(4)};
            return true;
        case kMcPolarLinear:
        case kMcPolarSpiral:
        {
            int lin, nrm;
            polar_indices(act.ActKind, lin, nrm);
            vec3d_t xc = ordinary_xcz(kind() == kMcPolarLinear ? lerp(N(0), N(1), t) : spiral().at(t), c.x);
            p = P(0);
            at(p.Point, lin) = xc.x;
            at(p.Point, nrm) = xc.z + act.Feedrate;
            at(p.Normal, nrm) = xc.y;
            c.x = xc.y;
            return true;
        }
        default:
            return false;
        }
    }

    // Splits [from_t, 1] (duration d) into the share of the full step count it covers.
    void start(double from_t, int64_t d, vec3d_t from_carry)
    {
        ts = from_t;
        dur = d;
        carry = from_carry;
        int n = full_step_num();
        m = from_t == 0 ? n : to_step_num(n * (1 - from_t));
        next_j = 1;
    }

    // Generates the next batch; true when it was cut at capacity.
    bool generate(int capacity)
    {
        batch.clear();
        batch_ts = next_j == 1 ? ts : ts + (1 - ts) * ((double)(next_j - 1) / m);
        batch_carry = carry;
        batch_elapsed = elapsed;
        for (; next_j <= m; next_j++)
        {
            if (capacity > 0 && (int)batch.size() >= capacity) return true;
            double t = next_j == m ? 1.0 : ts + (1 - ts) * ((double)next_j / m);
            Item it{};
            it.refused = !step_at(t, carry, it.p);
            it.ticks = div_ticks(dur, m);
            it.t = t;
            it.carry = carry;
            it.flags = next_j;
            elapsed += it.ticks;
            batch.push_back(it);
        }
        return false;
    }

    int count(bool refused) const
    {
        int n = 0;
        for (auto& it : batch) n += it.refused == refused;
        return n;
    }
};

int result(Expansion* e, bool truncated, int32_t* steps, int32_t* refused)
{
    *steps = e->count(false);
    *refused = e->count(true);
    return truncated ? 2 : 1;
}

template <class T, class F>
int copy_steps(Expansion* e, bool want, T* dst, int capacity, F fill)
{
    if (!want) return 0;
    int n = 0;
    for (auto& it : e->batch)
    {
        if (it.refused) continue;
        if (dst && n < capacity) fill(dst[n], it);
        n++;
    }
    return n;
}

} // namespace

CORE_API void* act_expansion__new(const ExpansionAct* act, const MotionResolution* resolution, double tool_height_mm, void* solver,
    int32_t* step_count, int32_t* refused_count)
{
    auto* e = new (std::nothrow) Expansion();
    if (!e) return nullptr;
    e->act = *act;
    e->res = *resolution;
    e->tool_height = tool_height_mm;
    e->solver = solver;
    e->start(0, act->StartOffset, e->initial_carry());
    result(e, e->generate(0), step_count, refused_count);
    return e;
}

CORE_API void act_expansion__delete(void* expansion) { delete static_cast<Expansion*>(expansion); }

CORE_API int32_t act_expansion__resplit(void* expansion, int32_t consumed, const MotionResolution* resolution, void* solver, int32_t capacity,
    int32_t* step_count, int32_t* refused_count)
{
    auto* e = static_cast<Expansion*>(expansion);
    double t = e->batch_ts;
    vec3d_t c = e->batch_carry;
    int64_t elapsed = e->batch_elapsed;
    int taken = 0;
    for (auto& it : e->batch)
    {
        if (taken >= consumed) break;
        t = it.t;
        c = it.carry;
        elapsed += it.ticks;
        taken += !it.refused;
    }
    e->res = *resolution;
    if (solver) e->solver = solver;
    e->elapsed = elapsed;
    e->start(t, e->act.StartOffset - elapsed, c);
    return result(e, e->generate(capacity), step_count, refused_count);
}

CORE_API int32_t act_expansion__continue(void* expansion, void* solver, int32_t capacity, int32_t* step_count, int32_t* refused_count)
{
    auto* e = static_cast<Expansion*>(expansion);
    if (solver) e->solver = solver;
    return result(e, e->generate(capacity), step_count, refused_count);
}

CORE_API int32_t act_expansion__copy_mc_xyzabc_steps(void* expansion, int32_t flags, McAbcStep* steps, int32_t capacity)
{
    (void)flags;
    auto* e = static_cast<Expansion*>(expansion);
    int k = e->kind();
    bool want = k == kClLinearMcXyzabc || k == kClArcMcXyzabc || k == kMcXyzabcLinear || k == kMcXyzSpiral || k == kMcPolarLinear || k == kMcPolarSpiral;
    return copy_steps(e, want, steps, capacity, [](McAbcStep& s, const Item& it) { s = {it.p, it.ticks}; });
}

CORE_API int32_t act_expansion__copy_mc_xyz_steps(void* expansion, int32_t flags, McXyzStep* steps, int32_t capacity)
{
    (void)flags;
    auto* e = static_cast<Expansion*>(expansion);
    return copy_steps(e, e->kind() == kMcXyzLinear, steps, capacity, [](McXyzStep& s, const Item& it) { s = {it.p.Point, it.ticks}; });
}

CORE_API int32_t act_expansion__copy_cl_steps(void* expansion, int32_t flags, ClStep* steps, int32_t capacity)
{
    (void)flags;
    auto* e = static_cast<Expansion*>(expansion);
    return copy_steps(e, e->kind() == kClLinear || e->kind() == kClArc, steps, capacity, [](ClStep& s, const Item& it) { s = {it.p, it.ticks}; });
}

CORE_API int32_t act_expansion__copy_refused(void* expansion, int32_t format, RefusedStep* refused, int32_t capacity)
{
    (void)format;
    auto* e = static_cast<Expansion*>(expansion);
    int n = 0;
    for (auto& it : e->batch)
    {
        if (!it.refused) continue;
        if (refused && n < capacity) refused[n] = {it.p, 1, it.flags};
        n++;
    }
    return n;
}
