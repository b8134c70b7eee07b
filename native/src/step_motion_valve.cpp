// step_motion_valve: pairs each pose with the one before it (Hi.Motion.MatValves.StepMotionValve).
#include "core_api.h"
#include "motion_geom.h"
#include <new>

using namespace mg;

namespace {
struct StepMotionValve
{
    bool has_pre = false;
    mat4d_t pre{};
};
}

CORE_API void* step_motion_valve__new() { return new (std::nothrow) StepMotionValve(); }

CORE_API void step_motion_valve__delete(void* valve) { delete static_cast<StepMotionValve*>(valve); }

CORE_API void step_motion_valve__clear(void* valve) { static_cast<StepMotionValve*>(valve)->has_pre = false; }

// 0 for the first pose after new/clear; otherwise 1 with (previous pose, this pose).
CORE_API int32_t step_motion_valve__step(void* valve, const mat4d_t* at, mat4d_t* pre, mat4d_t* cur)
{
    auto* v = static_cast<StepMotionValve*>(valve);
    bool had = v->has_pre;
    mat4d_t p = v->pre;
    v->pre = *at;
    v->has_pre = true;
    if (!had)
        return 0;
    *pre = p;
    *cur = *at;
    return 1;
}
