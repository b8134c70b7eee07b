// motion_resolution: step sizes of the motion resolution classes (fixed, feed per cycle, feed per
// tooth) from feedrate, spindle speed and flute count.
#include "core_api.h"
#include "motion_internal.h"

using namespace mg;

namespace {
constexpr int kFixed = 0, kFeedPerCycle = 1, kFeedPerTooth = 2;
constexpr double kDefaultRotary = 15 * (kPi / 180);
}

namespace mg {

double rotary_axis_resolution_rad(const MotionResolution& r)
{
    return r.Scale > 0 && std::isfinite(r.Scale) ? r.Scale : kDefaultRotary;
}

// Feed-based resolutions give one step per tooth pass (per tooth) or per `scale` spindle turns
// (per cycle, each step no shorter than the minimum linear resolution); fixed ones have no
// duration rule.
bool step_num_by_duration(const MotionResolution& r, int64_t duration_ticks, double travel_mm, int& step_num)
{
    step_num = 0;
    double turns = (double)duration_ticks / 1e7 * r.Offset / (2 * kPi);
    if (!(r.Offset > 0) || duration_ticks <= 0)
        return false;
    if (r.AxisCount == kFeedPerTooth && r.StepCount > 0)
    {
        step_num = to_step_num(turns * r.StepCount);
        return true;
    }
    if (r.AxisCount == kFeedPerCycle)
    {
        step_num = to_step_num(turns / (r.RotaryStep > 0 ? r.RotaryStep : 1.0));
        if (r.ResolutionTolerance > 0 && std::isfinite(travel_mm))
        {
            int by_min = to_step_num(travel_mm / r.ResolutionTolerance);
            if (by_min < 1) by_min = 1;
            if (step_num > by_min) step_num = by_min;
        }
        return true;
    }
    return false;
}

} // namespace mg

// flute_num: the tool's flute count (feed per tooth only); feedrate [mm/s]; spindle speed [rad/s].
CORE_API void motion_resolution__adjust(MotionResolution* r, int32_t flute_num, double feedrate_mmds, double spindle_speed_radds)
{
    if (r->AxisCount == kFixed)
        return;
    r->Offset = spindle_speed_radds;
    bool valid = spindle_speed_radds > 0 && feedrate_mmds > 0;
    double feed_per_cycle = feedrate_mmds * (2 * kPi) / spindle_speed_radds;
    if (r->AxisCount == kFeedPerTooth)
    {
        r->StepCount = flute_num;
        valid = valid && flute_num > 0;
        if (valid)
            r->LinearStep = feed_per_cycle / flute_num;
    }
    else if (valid)
        r->LinearStep = std::fmax(feed_per_cycle * r->RotaryStep, r->ResolutionTolerance);
    if (valid)
        r->Scale = INFINITY;
    else
    {
        r->LinearStep = 1;
        r->Scale = kDefaultRotary;
    }
}

CORE_API int32_t motion_resolution__step_num_by_duration(const MotionResolution* r, int64_t duration_ticks, double travel_mm, int32_t* step_num)
{
    int n;
    bool ok = step_num_by_duration(*r, duration_ticks, travel_mm, n);
    *step_num = n;
    return ok ? 1 : 0;
}

CORE_API double motion_resolution__rotary_axis_resolution_rad(const MotionResolution* r)
{
    return rotary_axis_resolution_rad(*r);
}
