// stroke_limit: machine X, Y, Z, A, B, C against their limits (Hi.NcParsers.Dependencys.IStrokeLimitConfig).
// An axis value is read from its topology branch when the branch id is not 0. Bit 2i flags axis i
// above its high limit, bit 2i+1 below its low limit (NaN limits are unset); `values_out` gets the
// values checked. Returns 1 when no bit is set.
#include "core_api.h"
#include "motion_internal.h"

CORE_API int32_t stroke_limit__check(const int64_t* branches, const double* values, const double* lows, const double* highs, double tolerance,
    double* values_out, int32_t* violation_mask)
{
    int32_t mask = 0;
    for (int i = 0; i < 6; i++)
    {
        double v = branches[i] != 0 ? topo_branch__get_step(branches[i]) : values[i];
        values_out[i] = v;
        if (!std::isnan(highs[i]) && v > highs[i] + tolerance) mask |= 1 << (2 * i);
        if (!std::isnan(lows[i]) && v < lows[i] - tolerance) mask |= 1 << (2 * i + 1);
    }
    *violation_mask = mask;
    return mask == 0 ? 1 : 0;
}
