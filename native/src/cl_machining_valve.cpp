// cl_machining_valve: turns a stream of tool poses (or CLs) into (pre, cur) pairs for material
// removal (Hi.Motion.MatValves.ClMachiningValve). For a spinning cutter both poses of a pair are
// turned about their tool axes so that their x axes follow the move; a move along the tool axis
// keeps the remembered direction of the last turned move.
#include "core_api.h"
#include "motion_internal.h"
#include <new>

namespace mg {

bool ClMachiningValve::step(const mat4d_t& at, mat4d_t& pre_out, mat4d_t& cur_out)
{
    bool had = has_pre;
    mat4d_t p = pre;
    pre = at;
    has_pre = true;
    if (!had)
        return false;
    if (!is_spin)
    {
        pre_out = p;
        cur_out = at;
        return true;
    }
    vec3d_t d = orthogonal_to_z(at, trans(at) - trans(p));
    if (len(d) > 1e-9)
    {
        turn_dir = normalized(d);
        has_turn = true;
    }
    else if (has_turn)
        d = turn_dir;
    pre_out = turn(p, turn_angle(p, d));
    cur_out = turn(at, turn_angle(at, d));
    return true;
}

bool ClMachiningValve::step_cl(const dvec3d_t& cl, mat4d_t& pre_out, mat4d_t& cur_out)
{
    return step(has_pre ? min_orientation(cl, pre) : min_orientation(cl), pre_out, cur_out);
}

} // namespace mg

using namespace mg;

CORE_API void* cl_machining_valve__new() { return new (std::nothrow) ClMachiningValve(); }

CORE_API void cl_machining_valve__delete(void* valve) { delete static_cast<ClMachiningValve*>(valve); }

CORE_API void cl_machining_valve__clear(void* valve) { static_cast<ClMachiningValve*>(valve)->clear(); }

CORE_API void cl_machining_valve__reset_remembered_turn(void* valve) { static_cast<ClMachiningValve*>(valve)->has_turn = false; }

CORE_API int32_t cl_machining_valve__step(void* valve, const mat4d_t* at, mat4d_t* pre, mat4d_t* cur)
{
    return static_cast<ClMachiningValve*>(valve)->step(*at, *pre, *cur) ? 1 : 0;
}

CORE_API int32_t cl_machining_valve__step_cl(void* valve, const dvec3d_t* cl, mat4d_t* pre, mat4d_t* cur)
{
    return static_cast<ClMachiningValve*>(valve)->step_cl(*cl, *pre, *cur) ? 1 : 0;
}

CORE_API void cl_machining_valve__set_is_spin_machining(void* valve, int32_t value) { static_cast<ClMachiningValve*>(valve)->is_spin = value != 0; }

CORE_API int32_t cl_machining_valve__get_is_spin_machining(void* valve) { return static_cast<ClMachiningValve*>(valve)->is_spin ? 1 : 0; }
