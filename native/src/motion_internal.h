// Internal interfaces between the motion families of core.dll (not exported).
#pragma once
#include "motion_geom.h"
#include <vector>

namespace mg {

// DrameLio.SpindleDirection values read by the spindle-angle maths: Clockwise turns the angle up,
// CounterClockwise down, any other value leaves it.
constexpr int kSpindleClockwise = 1;
constexpr int kSpindleCounterClockwise = 2;
double spindle_rate_radds(int direction, double speed_radds);

// Hi.Motion.MatValves.ClMachiningValve state (cl_machining_valve.cpp).
struct ClMachiningValve
{
    bool has_pre = false;
    mat4d_t pre{};
    bool has_turn = false;
    vec3d_t turn_dir{}; // remembered x direction of the last turned pose
    bool is_spin = true;
    void clear() { has_pre = false; }
    bool step(const mat4d_t& at, mat4d_t& pre_out, mat4d_t& cur_out);
    bool step_cl(const dvec3d_t& cl, mat4d_t& pre_out, mat4d_t& cur_out);
};

// Layer heights -> (z, dz) slices no thicker than gap (milling_engagement_util.cpp).
void z_to_dz(const double* z, int n, double gap, std::vector<double>& zs, std::vector<double>& dzs);

} // namespace mg

// Entry points of the topology and solver families (native-topo), called by their exported names.
extern "C" {
int32_t topo_asmb__try_get_mat4d(int64_t asmb, int64_t from_anchor, int64_t to_anchor, mg::mat4d_t* mat);
double topo_branch__get_step(int64_t branch);
void xyzabc_solver__mc_to_pn(void* solver, const mg::dvec3d_t* mc, mg::dvec3d_t* pn);
int32_t xyzabc_solver__pn_to_mc(void* solver, const mg::dvec3d_t* pn, mg::dvec3d_t* mc);
}
