// Internal interfaces between the motion families of core.dll (not exported).
#pragma once
#include "motion_geom.h"
#include <cstddef>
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

namespace mg {

// App.Motion.CoreInterop.MotionResolution as the resolution classes of
// DrameLio.MachiningMotionResolutionUtils pack it: AxisCount is the kind (0 fixed, 1 feed per
// cycle, 2 feed per tooth), StepCount the flute count, LinearStep the linear resolution [mm],
// Scale the rotary resolution [rad], Offset the spindle speed [rad/s], RotaryStep the feed-per-cycle
// scale, ResolutionTolerance the minimum linear resolution [mm].
struct MotionResolution
{
    int32_t AxisCount;
    int32_t StepCount;
    double LinearStep;
    double Scale;
    double Offset;
    double RotaryStep;
    double ResolutionTolerance;
};
static_assert(sizeof(MotionResolution) == 48, "layout");

// ActUtil.MaxStepNumPerAct and ActUtil.ToStepNum.
constexpr int kMaxStepNumPerAct = 4000000;
inline int to_step_num(double q)
{
    if (std::isnan(q) || q <= 0) return 0;
    if (q >= kMaxStepNumPerAct) return kMaxStepNumPerAct;
    return (int)std::ceil(q);
}
double rotary_axis_resolution_rad(const MotionResolution& r);
// IMachiningMotionResolution.GetStepNumByDuration; false stands for null.
bool step_num_by_duration(const MotionResolution& r, int64_t duration_ticks, double travel_mm, int& step_num);

} // namespace mg

namespace mg {

// App.Motion.CoreInterop.ExpansionAct: ActId is the ProfileCode, StartOffset the act duration [ticks].
struct ExpansionAct
{
    int32_t ActId, ActKind, ActPriority, ActVersion;
    int64_t StartOffset, EndOffset;
    double Feedrate, Tolerance;
    dvec3d_t Points[5];
    vec3d_t Normals[6];
    mat4d_t Frame;
};
static_assert(sizeof(ExpansionAct) == 560 && offsetof(ExpansionAct, Points) == 48 && offsetof(ExpansionAct, Normals) == 288 &&
    offsetof(ExpansionAct, Frame) == 432, "layout");

} // namespace mg
