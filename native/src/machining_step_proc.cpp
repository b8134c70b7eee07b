// machining_step_proc: per machining step, from the equipment's topology (App.Selection.MachiningNative,
// NormeTo.MachiningVolumeRemovalProc): the tool-tip CL on workpiece geometry and on program
// coordinates, the (pre, cur) tool-running pose pair from the CL valve, the machine axis values,
// the program-zero legs and the cutter change.
// topo_asmb__try_get_mat4d(asmb, from, to) maps from-anchor coordinates to to-anchor coordinates.
#include "core_api.h"
#include "motion_internal.h"
#include <cstring>
#include <new>

using namespace mg;

namespace {

struct StepConfig
{
    int64_t LongSlot0, LongSlot1;
    double Bounds[6];
    mat4d_t Transform, InverseTransform;
    double Tolerance, DoubleSlot0, DoubleSlot1, Feed;
    dvec3d_t Direction;
    double Radius;
    int32_t FluteCount, IntSlot0, IntSlot1, Mode, Index, IntSlot2, IntSlot3, IntSlot4, IntSlot5, Flags;
};
static_assert(sizeof(StepConfig) == 448 && offsetof(StepConfig, Transform) == 64 && offsetof(StepConfig, Direction) == 352 &&
    offsetof(StepConfig, Mode) == 420 && offsetof(StepConfig, Flags) == 444, "layout");

// TimeA..E: equipment asmb, workpiece asmb, geometry anchor, program-zero anchor, tool-tip anchor;
// Marks: axis branches; ToolIndex: axis count; Stamp: cutter stamp; Speed: workpiece resolution
// [mm]; Phase 1: Pose is the given workpiece-geometry-to-tool-running transform; InputIntB: the
// cutter spins.
struct StepInput
{
    int64_t TimeA, TimeB, TimeC, TimeD, TimeE;
    int64_t Marks[6];
    int64_t Stamp;
    double Speed;
    mat4d_t Pose;
    StepConfig Config;
    int32_t ToolIndex, InputIntA, InputIntB, Phase, Step, Revision;
};
static_assert(sizeof(StepInput) == 704 && offsetof(StepInput, Config) == 232 && offsetof(StepInput, ToolIndex) == 680, "layout");

struct StepSegment
{
    mat4d_t MatA, MatB, MatC, MatD;
    vec3d_t VecA, VecB, VecC;
    double ScalarA, ScalarB, ScalarC, ScalarD, ScalarE, ScalarF, ScalarG;
};
static_assert(sizeof(StepSegment) == 640, "layout");

// PointA/B: geometry and program CL (OutIntA); PointC: the previous geometry CL (OutIntF);
// Matrix/InverseMatrix: program-zero legs (OutIntH, recorded when OutIntG, index in ConfigOut.Mode);
// ConfigOut.Transform/InverseTransform: the pose pair (OutIntB), SegmentOut.MatA its
// workpiece-geometry-to-tool-running transform, MatB the reverse; ConfigOut.Bounds: axis values;
// OutIntC/D/E: tool tip / program zero unreachable, CL not finite; OutIntI: another cutter.
struct StepOutput
{
    dvec3d_t PointA, PointB, PointC;
    mat4d_t Matrix, InverseMatrix;
    StepConfig ConfigOut;
    StepSegment SegmentOut;
    int32_t OutIntA, OutIntB, OutIntC, OutIntD, OutIntE, OutIntF, OutIntG, OutIntH, OutIntI;
};
static_assert(sizeof(StepOutput) == 1528 && offsetof(StepOutput, ConfigOut) == 400 && offsetof(StepOutput, SegmentOut) == 848 &&
    offsetof(StepOutput, OutIntA) == 1488 && offsetof(StepOutput, OutIntI) == 1520, "layout");

struct StepProc
{
    ClMachiningValve* valve;
    bool has_pre_cl = false;
    dvec3d_t pre_cl{};
    bool has_stamp = false;
    int64_t stamp = 0;
    bool has_legs = false, legs_found = false;
    mat4d_t legs{};
    int legs_index = -1;
    std::vector<double> flute_z;
    double gap = 0;

    void break_path()
    {
        valve->clear();
        has_pre_cl = false;
    }
};

} // namespace

CORE_API void* machining_step_proc__new(void* cl_machining_valve)
{
    if (!cl_machining_valve) return nullptr;
    auto* p = new (std::nothrow) StepProc();
    if (p) p->valve = static_cast<ClMachiningValve*>(cl_machining_valve);
    return p;
}

CORE_API void machining_step_proc__delete(void* proc) { delete static_cast<StepProc*>(proc); }

// Forgets the path, the cutter and the legs (the legs index goes on, so the next step records them again).
CORE_API void machining_step_proc__clear(void* proc)
{
    auto* p = static_cast<StepProc*>(proc);
    p->break_path();
    p->has_stamp = false;
    p->has_legs = false;
}

CORE_API void machining_step_proc__break_travelled_path(void* proc) { static_cast<StepProc*>(proc)->break_path(); }

CORE_API void machining_step_proc__step(void* proc, const StepInput* in, StepOutput* out)
{
    auto* p = static_cast<StepProc*>(proc);
    std::memset(out, 0, sizeof(*out));
    out->ConfigOut = in->Config;
    p->valve->is_spin = in->InputIntB != 0;
    p->gap = in->Speed;
    int64_t asmb = in->TimeA, geom = in->TimeC, prog = in->TimeD, tip = in->TimeE;

    mat4d_t legs = idt();
    bool legs_found = asmb && geom && prog && topo_asmb__try_get_mat4d(asmb, prog, geom, &legs);
    out->OutIntD = prog != 0 && !legs_found;
    if (!legs_found) legs = idt();
    if (!p->has_legs || legs_found != p->legs_found || std::memcmp(&legs, &p->legs, sizeof(legs)) != 0)
    {
        p->has_legs = true;
        p->legs_found = legs_found;
        p->legs = legs;
        p->legs_index++;
        out->OutIntG = 1;
    }
    out->OutIntH = legs_found;
    out->Matrix = legs;
    out->InverseMatrix = legs_found ? inverse(legs) : idt();
    out->ConfigOut.Mode = p->legs_index;

    mat4d_t tip_mat;
    bool tip_found = asmb && geom && tip && topo_asmb__try_get_mat4d(asmb, tip, geom, &tip_mat);
    out->OutIntC = tip != 0 && !tip_found;
    if (tip_found && !finite(pn(tip_mat)))
    {
        out->OutIntE = 1;
        tip_found = false;
    }
    if (tip_found)
    {
        dvec3d_t cl = pn(tip_mat);
        out->OutIntA = 1;
        out->PointA = cl;
        out->PointB = transform(cl, out->InverseMatrix);
        if (p->has_pre_cl)
        {
            out->OutIntF = 1;
            out->PointC = p->pre_cl;
        }
        p->has_pre_cl = true;
        p->pre_cl = cl;
        mat4d_t pre, cur;
        if (p->valve->step(tip_mat, pre, cur))
        {
            out->OutIntB = 1;
            out->ConfigOut.Transform = pre;
            out->ConfigOut.InverseTransform = cur;
            out->SegmentOut.MatA = in->Phase == 1 ? in->Pose : inverse(cur);
            out->SegmentOut.MatB = inverse(out->SegmentOut.MatA);
        }
    }
    else
        p->break_path();

    if (in->Config.Index >= 0)
        for (int k = 0; k < in->ToolIndex && k < 6; k++)
            out->ConfigOut.Bounds[k] = in->Marks[k] != 0 ? topo_branch__get_step(in->Marks[k]) : NAN;

    if (!p->has_stamp || in->Stamp != p->stamp)
    {
        p->has_stamp = true;
        p->stamp = in->Stamp;
        out->OutIntI = 1;
    }
}

CORE_API void machining_step_proc__set_flute_z(void* proc, const double* z, int32_t n)
{
    auto* p = static_cast<StepProc*>(proc);
    p->flute_z.assign(z, z + (z ? n : 0));
}

// The flute layer heights as a z-to-dz table at the workpiece resolution of the last step.
CORE_API int32_t machining_step_proc__get_flute_z_to_dz(void* proc, double* zs, double* dzs, int32_t capacity)
{
    auto* p = static_cast<StepProc*>(proc);
    std::vector<double> a, b;
    z_to_dz(p->flute_z.data(), (int)p->flute_z.size(), p->gap, a, b);
    for (int i = 0; zs && dzs && i < (int)a.size() && i < capacity; i++)
    {
        zs[i] = a[i];
        dzs[i] = b[i];
    }
    return (int32_t)a.size();
}
