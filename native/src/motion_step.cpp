// motion_step: spindle and feed figures of a machine motion step and its frame changes between
// program, workpiece geometry and tool-running coordinates (Hi.MachiningSteps.MachineMotionStep,
// Hi.MachiningProcs.MillingUtil, DrameLio.Acts.StateActRunner).
// Poses are tool poses on workpiece geometry; the tool-running frame is mg::tool_running(pre, cur).
// workpiece_geom_to_program_zero maps geometry coordinates to program coordinates,
// program_zero_to_workpiece_geom the reverse (Hi.MachiningSteps.ProgramZeroLegs).
#include "core_api.h"
#include "motion_internal.h"

using namespace mg;

namespace mg {
double spindle_rate_radds(int direction, double speed_radds)
{
    return direction == kSpindleClockwise ? speed_radds : direction == kSpindleCounterClockwise ? -speed_radds : 0.0;
}
}

namespace {
double ticks_to_s(int64_t ticks) { return (double)ticks / 1e7; }

mat4d_t tooth_pre(const mat4d_t& pre, const mat4d_t& cur, const dvec3d_t& pre_tooth_cl, double tooth_arc_s, double step_s)
{
    double r = tooth_arc_s / step_s;
    if (r < 1)
        return interpolate(pre, cur, 1 - r);
    return finite(pre_tooth_cl) ? min_orientation(pre_tooth_cl, pre) : pre;
}
}

CORE_API double motion_step__passed_spindle_angle_rad(int32_t direction, double speed_radds, int64_t duration_ticks)
{
    return spindle_rate_radds(direction, speed_radds) * ticks_to_s(duration_ticks);
}

CORE_API double motion_step__end_spindle_angle_rad(double begin_rad, int32_t direction, double speed_radds, int64_t duration_ticks)
{
    return cycle_2pi(begin_rad + motion_step__passed_spindle_angle_rad(direction, speed_radds, duration_ticks));
}

CORE_API double motion_step__feed_per_cycle_mm(double feedrate_mmds, double spindle_speed_radds)
{
    return feedrate_mmds * (2 * kPi) / spindle_speed_radds;
}

CORE_API double motion_step__feed_per_tooth_mm(double feedrate_mmds, double spindle_speed_radds, int32_t flute_num)
{
    return motion_step__feed_per_cycle_mm(feedrate_mmds, spindle_speed_radds) / flute_num;
}

CORE_API double motion_step__cycle_period_s(double spindle_speed_radds)
{
    return 2 * kPi / std::fabs(spindle_speed_radds);
}

CORE_API double motion_step__tooth_arc_duration_s(double spindle_speed_radds, int32_t flute_num)
{
    return motion_step__cycle_period_s(spindle_speed_radds) / flute_num;
}

// Tip travel over the step duration; without both tip points (or a duration) the fallback
// feedrate when use_fallback is set, NaN otherwise.
CORE_API double motion_step__measure_actual_tip_feedrate_mmds(const vec3d_t* pre_tip_point, int32_t has_pre, const vec3d_t* cur_tip_point,
    int32_t has_cur, int64_t duration_ticks, int32_t use_fallback, double fallback_mmds)
{
    if (has_pre && has_cur && duration_ticks > 0)
        return len(*cur_tip_point - *pre_tip_point) / ticks_to_s(duration_ticks);
    return use_fallback ? fallback_mmds : NAN;
}

CORE_API void motion_step__program_cl(const dvec3d_t* geom_cl, const mat4d_t* program_zero_to_workpiece_geom, dvec3d_t* result)
{
    *result = transform(*geom_cl, inverse(*program_zero_to_workpiece_geom));
}

CORE_API void motion_step__seq_on_tool_running(const mat4d_t* pre, const mat4d_t* cur, mat4d_t* pre_out, mat4d_t* cur_out)
{
    mat4d_t w = inverse(tool_running(*pre, *cur));
    mat4d_t p = mul(*pre, w);
    *cur_out = mul(*cur, w);
    *pre_out = p;
}

CORE_API void motion_step__seq_on_tool_running_by_frame(const mat4d_t* pre, const mat4d_t* cur, const mat4d_t* workpiece_geom_to_tool_running,
    mat4d_t* pre_out, mat4d_t* cur_out)
{
    mat4d_t p = mul(*pre, *workpiece_geom_to_tool_running);
    *cur_out = mul(*cur, *workpiece_geom_to_tool_running);
    *pre_out = p;
}

CORE_API void motion_step__tool_running_to_workpiece_geom(const mat4d_t* pre, const mat4d_t* cur, mat4d_t* result)
{
    *result = tool_running(*pre, *cur);
}

CORE_API void motion_step__program_to_tool_running(const mat4d_t* pre, const mat4d_t* cur, const mat4d_t* workpiece_geom_to_program_zero, mat4d_t* result)
{
    *result = mul(inverse(*workpiece_geom_to_program_zero), inverse(tool_running(*pre, *cur)));
}

CORE_API void motion_step__tool_running_to_program(const mat4d_t* pre, const mat4d_t* cur, const mat4d_t* workpiece_geom_to_program_zero, mat4d_t* result)
{
    *result = mul(tool_running(*pre, *cur), *workpiece_geom_to_program_zero);
}

// The tooth pass ending at cur, on tool-running coordinates: it starts one tooth-arc duration
// before cur, inside the step when the step lasts longer, else at pre_tooth_cl (pre if not finite).
CORE_API void motion_step__tooth_seq_on_tool_running(const mat4d_t* pre, const mat4d_t* cur, const dvec3d_t* pre_tooth_cl,
    double tooth_arc_duration_s, double step_duration_s, mat4d_t* pre_out, mat4d_t* cur_out)
{
    mat4d_t w = inverse(tool_running(*pre, *cur));
    mat4d_t p = mul(tooth_pre(*pre, *cur, *pre_tooth_cl, tooth_arc_duration_s, step_duration_s), w);
    *cur_out = mul(*cur, w);
    *pre_out = p;
}

CORE_API void motion_step__tooth_seq_on_tool_running_by_frame(const mat4d_t* pre, const mat4d_t* cur, const dvec3d_t* pre_tooth_cl,
    double tooth_arc_duration_s, const mat4d_t* workpiece_geom_to_tool_running, double step_duration_s, mat4d_t* pre_out, mat4d_t* cur_out)
{
    mat4d_t p = mul(tooth_pre(*pre, *cur, *pre_tooth_cl, tooth_arc_duration_s, step_duration_s), *workpiece_geom_to_tool_running);
    *cur_out = mul(*cur, *workpiece_geom_to_tool_running);
    *pre_out = p;
}

// The tip move of the step: displacement on workpiece geometry and on program coordinates,
// its length, and its unit direction on workpiece geometry (zero for no move).
CORE_API void motion_step__move(const mat4d_t* pre, const mat4d_t* cur, const mat4d_t* program_zero_to_workpiece_geom,
    vec3d_t* move_on_geom, vec3d_t* move_on_program, double* distance, vec3d_t* direction_on_geom)
{
    vec3d_t d = trans(*cur) - trans(*pre);
    double l = len(d);
    *move_on_geom = d;
    *move_on_program = mul_dir(d, inverse(*program_zero_to_workpiece_geom));
    *distance = l;
    *direction_on_geom = l > 0 ? d / l : v3(0, 0, 0);
}
