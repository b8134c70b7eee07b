// state_act_runner: the modal state of DrameLio.Acts.StateActRunner, applied act by act.
// Field use (as the managed properties read them): StepCursor end timecode [ticks];
// SpindleState/StepCursorTag actual timecode flag/ticks; SpindleTag/ActBufferHandle/CoolantState
// actual date-time flag/ticks/kind; CoolantTag data flag; ModeA/PositionX feedrate flag/[mm/s];
// ModeB/PositionY spindle speed flag/[rad/s]; PlaneState/PlaneTag spindle direction flag/value;
// ToolIndex tool id; ToolTag coolant mode; WorkOffset/WorkOffsetTag "last feed act was rapid"
// flag/value; PositionZ spindle angle; FeedOverride spindle angle at the step begin.
// Internal: FeedState/OutputHandle/OutputTag last actual timecode and the end timecode it came at.
#include "core_api.h"
#include "motion_internal.h"
#include <cstddef>
#include <cstring>

using namespace mg;

namespace {

struct ActRunnerState
{
    int64_t StepCursor, StepCursorTag, ActBufferHandle, ActBufferTag, OutputHandle, OutputTag;
    double PositionX, PositionY, PositionZ, FeedOverride;
    int32_t SpindleState, SpindleTag, CoolantState, CoolantTag, ToolIndex, ToolTag, ModeA, ModeB;
    int32_t PlaneState, PlaneTag, WorkOffset, WorkOffsetTag, FeedState, FeedTag, ErrorCode, ErrorTag;
};
static_assert(sizeof(ActRunnerState) == 144 && offsetof(ActRunnerState, SpindleState) == 80 && offsetof(ActRunnerState, ErrorTag) == 140, "layout");

struct StepInfo
{
    int64_t StepTimeNs, StepTimeTag;
    int32_t StepIndex, StepIndexTag, StepFlags, StepFlagsTag, StepCount, StepCountTag;
};
static_assert(sizeof(StepInfo) == 40, "layout");

enum : int32_t
{
    kFeedrate = 1, kRapid = 2, kSpindleSpeed = 3, kSpindleDirection = 4, kSpindleOrientation = 5,
    kToolingStep = 12, kToolingTeleport = 13, kCooling = 14, kActualTimecode = 15, kActualDateTime = 16, kData = 17,
};

} // namespace

CORE_API void state_act_runner__init(ActRunnerState* s) { std::memset(s, 0, sizeof(*s)); }

CORE_API void state_act_runner__reset(ActRunnerState* s) { std::memset(s, 0, sizeof(*s)); }

// 1 when the act is taken; 0 for a feedrate, spindle speed or direction that is already in
// effect (a rapid only when the previous feed act was the same rapid).
CORE_API int32_t state_act_runner__proc_act(ActRunnerState* s, const ExpansionAct* act)
{
    switch (act->ActId)
    {
    case kRapid:
        if (s->WorkOffset && s->WorkOffsetTag && s->ModeA && s->PositionX == act->Feedrate)
            return 0;
        s->WorkOffset = s->WorkOffsetTag = 1;
        s->ModeA = 1;
        s->PositionX = act->Feedrate;
        return 1;
    case kFeedrate:
        s->WorkOffset = 1;
        s->WorkOffsetTag = 0;
        if (s->ModeA && s->PositionX == act->Feedrate)
            return 0;
        s->ModeA = 1;
        s->PositionX = act->Feedrate;
        return 1;
    case kSpindleSpeed:
        if (s->ModeB && s->PositionY == act->Feedrate)
            return 0;
        s->ModeB = 1;
        s->PositionY = act->Feedrate;
        return 1;
    case kSpindleDirection:
        if (s->PlaneState && s->PlaneTag == act->ActKind)
            return 0;
        s->PlaneState = 1;
        s->PlaneTag = act->ActKind;
        return 1;
    case kSpindleOrientation:
        s->PositionZ = s->FeedOverride = act->Feedrate;
        return 1;
    case kToolingStep:
    case kToolingTeleport:
        s->ToolIndex = act->ActKind;
        break;
    case kCooling:
        s->ToolTag = act->ActKind;
        return 1;
    case kActualTimecode:
        s->SpindleState = 1;
        s->StepCursorTag = act->EndOffset;
        return 1;
    case kActualDateTime:
        s->SpindleTag = 1;
        s->ActBufferHandle = act->EndOffset;
        s->CoolantState = act->ActKind;
        return 1;
    case kData:
        s->CoolantTag = act->ActKind;
        return 1;
    default:
        break;
    }
    // Acts with a duration advance the end timecode and the spindle angle.
    if (act->StartOffset != 0)
    {
        s->StepCursor += act->StartOffset;
        s->FeedOverride = s->PositionZ;
        double speed = s->ModeB ? s->PositionY : 0.0;
        int dir = s->PlaneState ? s->PlaneTag : 0;
        s->PositionZ = cycle_2pi(s->FeedOverride + spindle_rate_radds(dir, speed) * ((double)act->StartOffset / 1e7));
    }
    return 1;
}

// Hands the actual timecode, date-time and data over to the step and clears them. Without a new
// actual timecode, one is interpolated from the last one by the end timecode passed since.
CORE_API void state_act_runner__begin_step(ActRunnerState* s, StepInfo* step)
{
    std::memset(step, 0, sizeof(*step));
    if (s->SpindleState)
    {
        step->StepIndex = 1;
        step->StepTimeNs = s->StepCursorTag;
        s->FeedState = 1;
        s->OutputHandle = s->StepCursorTag;
        s->OutputTag = s->StepCursor;
        s->SpindleState = 0;
        s->StepCursorTag = 0;
    }
    else if (s->FeedState)
    {
        step->StepIndex = 1;
        step->StepTimeNs = s->OutputHandle + (s->StepCursor - s->OutputTag);
        step->StepFlagsTag = 1;
    }
    if (s->SpindleTag)
    {
        step->StepIndexTag = 1;
        step->StepTimeTag = s->ActBufferHandle;
        step->StepFlags = s->CoolantState;
        s->SpindleTag = 0;
        s->ActBufferHandle = 0;
        s->CoolantState = 0;
    }
    step->StepCount = s->CoolantTag;
    s->CoolantTag = 0;
}
