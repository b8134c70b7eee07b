// milling_thermal_session / milling_physics__run_thermal_step: the cutter as one conduction chain,
// the flute layers from the cutting surface to the axis, then the shank sections upward, solved by
// backward Euler. The surface takes the tool's share of friction and ploughing heat (by thermal
// effusivity against the workpiece); flute surface and shank lose heat to the coolant by convection.
// Hardness and wear follow the materials' temperature curves.
#include "core_api.h"
#include <algorithm>
#include <cmath>
#include <vector>

namespace {

const double PI = 3.14159265358979323846;

struct Material { double k, rho, c; std::vector<double> hardness, wear; }; // (T, value) pairs

struct ThermalSession
{
    int flute_num;
    double rake, relief, melting;
    std::vector<double> lengths; // flute layers, surface inward
    std::vector<int> layer_material;
    std::vector<Material> materials;
    int base, coating;
    std::vector<double> shank_z, shank_r;
    double sk, srho, sc;
    double shear_angle, plough_coeff, shear_coeff;
};

double curve(const std::vector<double>& tv, double t)
{
    size_t n = tv.size() / 2;
    if (n == 0) return NAN;
    if (t <= tv[0]) return tv[1];
    for (size_t i = 1; i < n; i++)
        if (t <= tv[i * 2])
        {
            double t0 = tv[i * 2 - 2], t1 = tv[i * 2], u = t1 > t0 ? (t - t0) / (t1 - t0) : 0;
            return tv[i * 2 - 1] + (tv[i * 2 + 1] - tv[i * 2 - 1]) * u;
        }
    return tv[n * 2 - 1];
}

} // namespace

CORE_API void* milling_thermal_session__new(int32_t flute_num, double rake, double relief, double melting,
    int32_t layer_num, const double* lengths, const int32_t* layer_material, int32_t material_num, const double* constants,
    const int32_t* hardness_counts, const double* hardness, const int32_t* wear_counts, const double* wear,
    int32_t base, int32_t coating, int32_t shank_num, const double* shank_zr, double sk, double srho, double sc,
    int32_t insert, int32_t coating_num, double insert_volume, double hone_um, double shear_angle, int32_t has_para,
    double plough_coeff, double shear_coeff)
{
    (void)insert; (void)coating_num; (void)insert_volume; (void)hone_um;
    if (flute_num <= 0 || layer_num <= 0 || material_num <= 0 || !lengths || !layer_material || !constants) return nullptr;
    auto* s = new ThermalSession{};
    s->flute_num = flute_num; s->rake = rake; s->relief = relief; s->melting = melting;
    s->lengths.assign(lengths, lengths + layer_num);
    s->layer_material.assign(layer_material, layer_material + layer_num);
    int ha = 0, wa = 0;
    for (int m = 0; m < material_num; m++)
    {
        Material mat{ constants[m * 3], constants[m * 3 + 1], constants[m * 3 + 2], {}, {} };
        if (hardness && hardness_counts) { mat.hardness.assign(hardness + ha, hardness + ha + hardness_counts[m] * 2); ha += hardness_counts[m] * 2; }
        if (wear && wear_counts) { mat.wear.assign(wear + wa, wear + wa + wear_counts[m] * 2); wa += wear_counts[m] * 2; }
        s->materials.push_back(mat);
    }
    s->base = base; s->coating = coating;
    for (int i = 0; i < shank_num && shank_zr; i++) { s->shank_z.push_back(shank_zr[i * 2]); s->shank_r.push_back(shank_zr[i * 2 + 1]); }
    s->sk = sk; s->srho = srho; s->sc = sc;
    s->shear_angle = has_para ? shear_angle : NAN;
    s->plough_coeff = plough_coeff; s->shear_coeff = shear_coeff;
    return s;
}

CORE_API void milling_thermal_session__delete(void* s) { delete static_cast<ThermalSession*>(s); }

struct ThermalStepInput
{
    double spindle_radds, duration_s, ambient_K, h_Wdmm2K, coolant_K, min_chip_mm, wk, wrho, wc;
    double contact_area_mm2, touch_ratio, uncut_mm, plastic_mm, chip_mm, friction_W, axial_W, chip_mass_g;
    double chip_power_ratio, rake_area_mm2, shear_share, body_K, surface_K, shear_fraction, friction_fraction;
    double crater_um, flank_width_um, crater_snapshot_um, flank_depth_um;
    int32_t wear, reserved; // wear: 1 where tool wear accumulates
};

struct ThermalStepResult
{
    double body_K, surface_K, workpiece_K, chip_K, hardness_drop, flank_rate, crater_instant_um, crater_um, reserved;
    double flank_depth_um, flank_width_um;
    int32_t warning, reserved_code, shank_count, reserved_index;
};

CORE_API int32_t milling_physics__run_thermal_step(void* handle, const ThermalStepInput* in, const double* flute_t, int32_t flute_n,
    const double* shank_t, int32_t shank_n, double* flute_out, double* shank_out, double* extra, ThermalStepResult* res)
{
    auto* s = static_cast<ThermalSession*>(handle);
    if (!s || !in || !res || !flute_t) return 1;
    int nl = (int)s->lengths.size(), nf = nl + 1, ns = (int)s->shank_z.size();
    if (flute_n != nf || (ns > 0 && shank_n != ns) || (ns == 0 && shank_n > 0)) return 2;
    double R = 0;
    for (double l : s->lengths) R += l;
    double H = ns > 0 ? s->shank_z[0] : 2 * R;
    if (!(R > 0) || !(H > 0)) return 3;
    double area = 2 * PI * R * H; // flute surface
    int n = nf + ns;
    std::vector<double> C(n, 0), G(n, 0), T(n), conv(n, 0); // G[i]: conductance between i and i+1
    for (int i = 0; i < nl; i++)
    {
        const Material& m = s->materials[s->layer_material[i]];
        double cap = m.rho * m.c * s->lengths[i] * area / 2;
        C[i] += cap; C[i + 1] += cap;
        G[i] = m.k * area / s->lengths[i];
    }
    for (int j = 0; j < ns; j++)
    {
        double lo = j > 0 ? s->shank_z[j - 1] : H, hi = j + 1 < ns ? s->shank_z[j + 1] : s->shank_z[j];
        double dz = std::max(1e-6, (hi - lo) / 2 + (j == 0 || j + 1 == ns ? (hi - lo) / 2 : 0));
        double r = s->shank_r[j];
        C[nf + j] = s->srho * s->sc * PI * r * r * dz;
        conv[nf + j] = in->h_Wdmm2K * 2 * PI * r * dz;
        if (j + 1 < ns) G[nf + j] = s->sk * PI * r * r / std::max(1e-6, s->shank_z[j + 1] - s->shank_z[j]);
    }
    if (ns > 0) G[nf - 1] = s->sk * PI * R * R / std::max(1e-6, H / 2); // flute axis to the shank's first section
    conv[0] = in->h_Wdmm2K * area;
    for (int i = 0; i < nf; i++) T[i] = flute_t[i];
    for (int j = 0; j < ns; j++) T[nf + j] = shank_t[j];
    // Heat partition: the tool takes friction and ploughing heat by effusivity; the chip the shear heat.
    const Material& surf = s->materials[s->coating >= 0 ? s->coating : s->base];
    double et = std::sqrt(surf.k * surf.rho * surf.c), ew = std::sqrt(in->wk * in->wrho * in->wc);
    double rt = et + ew > 0 ? et / (et + ew) : 0.5;
    double cutting = std::max(0.0, in->axial_W);
    double friction = std::max(0.0, std::min(in->friction_W, cutting));
    double plough = cutting * (1 - std::clamp(in->shear_share, 0.0, 1.0));
    double shear = std::max(0.0, cutting - plough - friction);
    double q_tool = rt * (friction + plough);
    double q_work = (1 - rt) * (friction + plough) + 0.1 * shear;
    double q_chip = 0.9 * shear;
    // Backward Euler over sub-steps on the chain (Thomas algorithm).
    int sub = 10;
    double dt = in->duration_s / sub;
    if (dt > 0)
        for (int k = 0; k < sub; k++)
        {
            std::vector<double> a(n, 0), b(n, 0), c(n, 0), d(n, 0);
            for (int i = 0; i < n; i++)
            {
                double ci = C[i] / dt;
                b[i] = ci + conv[i];
                d[i] = ci * T[i] + conv[i] * in->coolant_K + (i == 0 ? q_tool : 0);
                if (i + 1 < n) { b[i] += G[i]; c[i] = -G[i]; }
                if (i > 0) { b[i] += G[i - 1]; a[i] = -G[i - 1]; }
            }
            for (int i = 1; i < n; i++) { double w = a[i] / b[i - 1]; b[i] -= w * c[i - 1]; d[i] -= w * d[i - 1]; }
            T[n - 1] = d[n - 1] / b[n - 1];
            for (int i = n - 2; i >= 0; i--) T[i] = (d[i] - c[i] * T[i + 1]) / b[i];
        }
    double csum = 0, body = 0;
    for (int i = 0; i < nf; i++) { flute_out[i] = T[i]; csum += C[i]; body += C[i] * T[i]; }
    for (int j = 0; j < ns && shank_out; j++) shank_out[j] = T[nf + j];
    *res = ThermalStepResult{};
    res->body_K = csum > 0 ? body / csum : T[0];
    res->surface_K = T[0];
    double pass_s = std::fabs(in->spindle_radds) > 0 ? 2 * PI / std::fabs(in->spindle_radds) : 0;
    double contact_s = std::max(0.0, in->touch_ratio) * pass_s;
    double w_area = in->contact_area_mm2 > 0 ? in->contact_area_mm2 : std::max(1e-6, in->rake_area_mm2);
    res->workpiece_K = in->ambient_K + (ew > 0 ? 2 * q_work / w_area * std::sqrt(contact_s / (PI)) / ew : 0);
    res->chip_K = in->ambient_K + (in->chip_mass_g > 0 ? q_chip * pass_s / (in->chip_mass_g * in->wc) : 0);
    const Material& base = s->materials[s->base];
    double h0 = curve(base.hardness, in->ambient_K), h1 = curve(base.hardness, T[0]);
    res->hardness_drop = h0 > 0 ? 1 - h1 / h0 : 0;
    double wear = curve(surf.wear.empty() ? base.wear : surf.wear, T[0]);
    if (!std::isfinite(wear)) wear = 0;
    res->flank_rate = wear;
    double stress = in->rake_area_mm2 > 0 ? friction / in->rake_area_mm2 : 0; // W/mm2 on the rake face
    res->crater_instant_um = in->wear ? wear * stress * in->duration_s : 0;
    res->crater_um = in->crater_um + res->crater_instant_um;
    res->flank_depth_um = in->flank_depth_um + (in->wear ? wear * plough * in->duration_s : 0);
    double tr = std::tan(s->relief);
    res->flank_width_um = tr > 0 ? res->flank_depth_um / tr : in->flank_width_um;
    res->warning = T[0] >= s->melting ? 1 : 0;
    res->shank_count = shank_n < 0 ? -1 : ns;
    if (extra)
    {
        double e[7] = { rt, q_tool, q_work, q_chip, in->h_Wdmm2K, area, (double)sub };
        std::copy(e, e + 7, extra);
    }
    return 0;
}
