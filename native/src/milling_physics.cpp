// milling_physics_session / milling_physics / chip_truncation / MillingForce_ToString:
// a mechanistic milling force per rotation division. For every flute, engaged layer and division the
// edge point's uncut chip h = fz . n (feed per tooth on the edge's outward normal) gives the force on
// the tool in (tangential t, radial r, axial z): -(Kc h + Kpc) t + (Kn h + Kpn) r + (Ke h + Kpe) z, per
// layer thickness. Shear (h terms) and plough (edge terms) are summed apart; moments are about the tip.
#include "core_api.h"
#include "milling_engagement_view.h"
#include <algorithm>
#include <cmath>
#include <cstdio>
#include <cstring>
#include <vector>

bool mg::read_engagement_layers(const void* blob, int64_t size, std::vector<EngagementLayer>& layers)
{
    layers.clear();
    const uint8_t* p = static_cast<const uint8_t*>(blob);
    int64_t at = 0;
    auto take = [&](void* dst, int64_t n) { if (!p || at + n > size) return false; std::memcpy(dst, p + at, (size_t)n); at += n; return true; };
    int32_t step, count, divisions, bit_layers;
    if (!take(&step, 4) || !take(&count, 4) || count < 0) return false;
    layers.resize((size_t)count);
    for (auto& L : layers)
        if (!take(&L.z, 8) || !take(&L.dz, 8) || !take(&L.r, 8)) return false;
    if (!take(&divisions, 4) || !take(&bit_layers, 4) || divisions <= 0 || bit_layers != count) return false;
    int words = (divisions + 63) / 64;
    for (auto& L : layers)
    {
        L.engaged.assign((size_t)divisions, 0);
        for (int w = 0; w < words; w++)
        {
            uint64_t bits;
            if (!take(&bits, 8)) return false;
            for (int b = 0; b < 64 && w * 64 + b < divisions; b++) L.engaged[(size_t)(w * 64 + b)] = (bits >> b) & 1;
        }
    }
    return true;
}

namespace {

const double PI = 3.14159265358979323846;

struct EdgePoint { double r, angle, z, radial_angle; };

struct Flute { std::vector<EdgePoint> side; };

struct Coeffs { double ke, kc, kn, pe, pc, pn; };

struct Session
{
    double relief, rake, mu, rz;
    std::vector<Flute> flutes;
    Coeffs k{};
};

struct V3 { double x, y, z; };

// Edge point of a flute at height z, linear between side points, clamped at the ends.
bool edge_at(const Flute& f, double z, EdgePoint& e, double& drdz)
{
    const auto& s = f.side;
    if (s.empty()) return false;
    if (s.size() == 1 || z <= s.front().z) { e = s.front(); drdz = s.size() > 1 ? (s[1].r - s[0].r) / std::max(1e-12, s[1].z - s[0].z) : 0; return true; }
    if (z >= s.back().z) { if (z > s.back().z + 1e-9) return false; e = s.back(); drdz = 0; return true; }
    size_t i = 1;
    while (s[i].z < z) i++;
    const EdgePoint& a = s[i - 1]; const EdgePoint& b = s[i];
    double dz = b.z - a.z, u = dz > 0 ? (z - a.z) / dz : 0;
    e = { a.r + (b.r - a.r) * u, a.angle + (b.angle - a.angle) * u, z, a.radial_angle + (b.radial_angle - a.radial_angle) * u };
    drdz = dz > 0 ? (b.r - a.r) / dz : 0;
    return true;
}

} // namespace

// ---- session ----

CORE_API void* milling_physics_session__new(double relief_rad, double rake_rad, double friction, double rz_mm,
    int32_t flute_num, const int32_t* side_counts, const double* side_pos, const double* side_z_ranges,
    const int32_t* bottom_counts, const double* bottom_pos, int32_t para_kind, const int32_t* para_dims, int32_t dim_num,
    const double* para_values, int32_t value_num)
{
    (void)side_z_ranges; (void)bottom_counts; (void)bottom_pos; (void)dim_num;
    if (flute_num <= 0 || !side_counts || !para_values) return nullptr;
    auto* s = new Session{ relief_rad, rake_rad, friction, rz_mm, {}, {} };
    int at = 0;
    for (int f = 0; f < flute_num; f++)
    {
        Flute fl;
        for (int i = 0; i < side_counts[f]; i++, at += 4)
            fl.side.push_back({ side_pos[at], side_pos[at + 1], side_pos[at + 2], side_pos[at + 3] });
        std::sort(fl.side.begin(), fl.side.end(), [](const EdgePoint& a, const EdgePoint& b) { return a.z < b.z; });
        s->flutes.push_back(fl);
    }
    const double* v = para_values;
    switch (para_kind)
    {
    case 1: if (value_num < 4) break; s->k = { 0, v[0], v[1], 0, v[2], v[3] }; return s;
    case 2: if (value_num < 6) break; s->k = { v[0], v[1], v[2], v[3], v[4], v[5] }; return s;
    case 5:
    {   // profile map: side shear vectors [form][y][z], bottom shear vectors [form], plough vector; (edge, cutting, normal)
        if (!para_dims) break;
        int n = para_dims[0] * para_dims[1] * para_dims[2];
        if (n <= 0 || value_num < (n + para_dims[0]) * 3 + 3) break;
        double e = 0, c = 0, m = 0;
        for (int i = 0; i < n; i++) { e += v[i * 3]; c += v[i * 3 + 1]; m += v[i * 3 + 2]; }
        const double* p = v + (n + para_dims[0]) * 3;
        s->k = { e / n, c / n, m / n, p[0], p[1], p[2] };
        return s;
    }
    default: break;
    }
    delete s;
    return nullptr;
}

CORE_API void milling_physics_session__delete(void* s) { delete static_cast<Session*>(s); }

// ---- force step ----
// ForceStepInput: pre and cur tooth-pass transforms (carried, unused), spindle speed (rad/s), trial clipping height (mm),
// minimum uncut chip thickness (mm), tooth arc duration (s), tip feedrate (mm/s), rotation division number,
// 1 for clockwise, relief check flag, rotation start index and span (division search), chip truncation handle,
// byte count of the engagement binary.
struct ForceStepInput
{
    double pre[16], cur[16];
    double spindle_radds, clip_height_mm, min_chip_mm, tooth_arc_s, feed_mmds;
    int32_t division_num, clockwise, relief, start_index;
    int64_t span, truncation, engagement_size;
};

// ForceStepResult: contact edge length per flute (mm), radial force per flute (N), rake contact area (mm2),
// chip volume per turn (mm3), uncut chip (mm), chip (mm), friction power (W), friction coefficient,
// touched ratio of the turn, radial immersion ratio, shear share of the cutting power.
struct ForceStepResult { double v[11]; };

struct ChipTruncation { int32_t step, division_num; struct E { int16_t kind, flute, layer, division; double chip, stock; }; std::vector<E> entries; };

namespace {

double truncated_chip(const ChipTruncation* t, int flute, int layer, int division, double trial)
{
    if (!t) return trial;
    for (const auto& e : t->entries) // few cells; a linear scan keeps it plain
        if (e.kind == 0 && e.flute == flute && e.layer == layer && e.division == division)
        {
            double cut = e.stock < trial ? e.stock : trial;
            double rest = trial - e.chip;
            return cut + (rest > 0 ? rest : 0);
        }
    return trial;
}

int run(const Session* s, const void* engagement, const ForceStepInput& in, double* shear, double* plough, double* moment, ForceStepResult* res)
{
    std::vector<mg::EngagementLayer> layers;
    if (!s || !mg::read_engagement_layers(engagement, in.engagement_size, layers)) return 1;
    int n = in.division_num, nf = (int)s->flutes.size();
    if (n <= 0 || nf == 0 || !(std::fabs(in.spindle_radds) > 0)) return 2;
    // Feed per tooth along the tool-running X, the moving direction the engagement's divisions count from.
    double fz = in.feed_mmds * 2 * PI / std::fabs(in.spindle_radds) / nf;
    V3 fd{ fz, 0, 0 };
    double dir = in.clockwise ? -1 : 1;
    const Coeffs& k = s->k;
    double beta = std::atan(s->mu), phi = PI / 4 - (beta - s->rake) / 2;
    double chip_ratio = std::sin(phi) > 0 ? std::cos(phi - s->rake) / std::sin(phi) : 1;
    double contact = 0, radial = 0, area = 0, volume = 0, hsum = 0, hw = 0, fric = 0, shear_power = 0, total_power = 0;
    int touched = 0;
    double max_r = 0;
    for (int j = 0; j < n; j++)
    {
        V3 fs{ 0, 0, 0 }, fp{ 0, 0, 0 }, m{ 0, 0, 0 };
        bool any = false;
        double spin = dir * 2 * PI * j / n;
        for (int fi = 0; fi < nf; fi++)
            for (size_t li = 0; li < layers.size(); li++)
            {
                const auto& L = layers[li];
                if (L.z > in.clip_height_mm || L.engaged.empty()) continue;
                EdgePoint e; double drdz;
                if (!edge_at(s->flutes[fi], L.z, e, drdz)) continue;
                double psi = e.angle + spin;
                double a = std::fmod(psi, 2 * PI); if (a < 0) a += 2 * PI;
                size_t bin = std::min(L.engaged.size() - 1, (size_t)(a / (2 * PI) * L.engaged.size()));
                if (!L.engaged[bin]) continue;
                double c = std::cos(psi), sn = std::sin(psi), nl = std::sqrt(1 + drdz * drdz);
                double h = (fd.x * c + fd.y * sn - fd.z * drdz) / nl;
                if (!(h > 0)) continue;
                h = truncated_chip(reinterpret_cast<const ChipTruncation*>(in.truncation), fi, (int)li, j, h);
                double hs = h >= in.min_chip_mm ? h : 0; // below the minimum chip the edge only ploughs
                V3 t{ -dir * sn, dir * c, 0 }, r{ c, sn, 0 };
                double ds = L.dz * nl;
                double ts = k.kc * hs * ds, ns = k.kn * hs * ds, es = k.ke * hs * ds;
                double tp = k.pc * ds, np = k.pn * ds, ep = k.pe * ds;
                V3 s1{ -ts * t.x + ns * r.x, -ts * t.y + ns * r.y, es };
                V3 p1{ -tp * t.x + np * r.x, -tp * t.y + np * r.y, ep };
                fs = { fs.x + s1.x, fs.y + s1.y, fs.z + s1.z };
                fp = { fp.x + p1.x, fp.y + p1.y, fp.z + p1.z };
                V3 p{ e.r * c, e.r * sn, L.z }, F{ s1.x + p1.x, s1.y + p1.y, s1.z + p1.z };
                m = { m.x + p.y * F.z - p.z * F.y, m.y + p.z * F.x - p.x * F.z, m.z + p.x * F.y - p.y * F.x };
                double v = e.r * std::fabs(in.spindle_radds) * 1e-3; // m/s
                contact += ds; radial += ns + np; area += h * chip_ratio * ds;
                volume += h * L.dz * e.r * 2 * PI / n; hsum += h * ds; hw += ds;
                fric += std::sin(beta) * std::hypot(ts, ns) * v * (std::sin(phi) / std::cos(phi - s->rake));
                shear_power += ts * v; total_power += (ts + tp) * v;
                max_r = std::max(max_r, e.r);
                any = true;
            }
        if (any) touched++;
        if (shear) { shear[j * 3] = fs.x; shear[j * 3 + 1] = fs.y; shear[j * 3 + 2] = fs.z; }
        if (plough) { plough[j * 3] = fp.x; plough[j * 3 + 1] = fp.y; plough[j * 3 + 2] = fp.z; }
        if (moment) { moment[j * 3] = m.x * 1e-3; moment[j * 3 + 1] = m.y * 1e-3; moment[j * 3 + 2] = m.z * 1e-3; } // N mm -> N m
    }
    if (res)
    {
        double per = (double)n * nf;
        double ratio = (double)touched / n;
        double h = hw > 0 ? hsum / hw : 0;
        res->v[0] = contact / per; res->v[1] = radial / per; res->v[2] = area / n; res->v[3] = volume;
        res->v[4] = h; res->v[5] = h * chip_ratio; res->v[6] = fric / n; res->v[7] = s->mu;
        res->v[8] = ratio; res->v[9] = std::min(1.0, ratio * nf); res->v[10] = total_power > 0 ? shear_power / total_power : 0;
    }
    return 0;
}

} // namespace

CORE_API int32_t milling_physics__run_force_step(void* session, void* engagement, const ForceStepInput* in,
    double* shear, double* plough, double* moment, ForceStepResult* res)
{
    if (!in) return 3;
    if (res) *res = ForceStepResult{};
    return run(static_cast<Session*>(session), engagement, *in, shear, plough, moment, res);
}

// The division number for a step: the configured number, raised (up to the span) until the narrowest
// engaged arc of a layer holds at least `min_samples` divisions.
CORE_API int32_t milling_physics__force_division_num(void* session, void* engagement, const ForceStepInput* in, int32_t min_samples)
{
    int start = in ? in->start_index : 0;
    std::vector<mg::EngagementLayer> layers;
    if (!session || !in || in->span <= start || !mg::read_engagement_layers(engagement, in->engagement_size, layers)) return start;
    double narrow = 2 * PI;
    for (const auto& L : layers)
    {
        if (L.z > in->clip_height_mm || L.engaged.empty()) continue;
        int m = (int)L.engaged.size(), run = 0, best = 0, total = 0;
        for (int i = 0; i < 2 * m; i++) { if (L.engaged[i % m]) { run++; total++; best = std::max(best, std::min(run, m)); } else run = 0; }
        if (best > 0) narrow = std::min(narrow, 2 * PI * best / m);
    }
    int need = (int)std::ceil(std::max(1, min_samples) * 2 * PI / narrow);
    return std::max(start, std::min<int>((int)in->span, need));
}

// ---- chip truncation table (ChipTruncationTable.ToBytes layout) ----

CORE_API void* chip_truncation__new() { return new ChipTruncation{ 0, 0, {} }; }

CORE_API void* chip_truncation__new_by_bytes(const uint8_t* b, int32_t n)
{
    if (!b || n < 16) return nullptr;
    int32_t h[4];
    std::memcpy(h, b, 16);
    if (h[0] != 1 || h[3] < 0 || n != 16 + 24 * h[3]) return nullptr;
    auto* t = new ChipTruncation{ h[1], h[2], {} };
    for (int i = 0; i < h[3]; i++)
    {
        ChipTruncation::E e;
        const uint8_t* p = b + 16 + 24 * i;
        std::memcpy(&e.kind, p, 2); std::memcpy(&e.flute, p + 2, 2); std::memcpy(&e.layer, p + 4, 2); std::memcpy(&e.division, p + 6, 2);
        std::memcpy(&e.chip, p + 8, 8); std::memcpy(&e.stock, p + 16, 8);
        t->entries.push_back(e);
    }
    return t;
}

CORE_API int32_t chip_truncation__bytes(void* handle, uint8_t* b, int32_t cap)
{
    auto* t = static_cast<ChipTruncation*>(handle);
    if (!t) return 0;
    int32_t n = 16 + 24 * (int32_t)t->entries.size();
    if (!b || cap < n) return n;
    int32_t h[4] = { 1, t->step, t->division_num, (int32_t)t->entries.size() };
    std::memcpy(b, h, 16);
    for (size_t i = 0; i < t->entries.size(); i++)
    {
        const auto& e = t->entries[i];
        uint8_t* p = b + 16 + 24 * i;
        std::memcpy(p, &e.kind, 2); std::memcpy(p + 2, &e.flute, 2); std::memcpy(p + 4, &e.layer, 2); std::memcpy(p + 6, &e.division, 2);
        std::memcpy(p + 8, &e.chip, 8); std::memcpy(p + 16, &e.stock, 8);
    }
    return n;
}

CORE_API void chip_truncation__delete(void* t) { delete static_cast<ChipTruncation*>(t); }

CORE_API void MillingForce_ToString(char* buffer, int32_t capacity)
{
    if (buffer && capacity > 0)
        std::snprintf(buffer, (size_t)capacity, "MillingForce mechanistic shear/plough model; licence type 0");
}

