// Licence and composition checks. The licence service is not part of this build:
// every check answers as an unlicensed installation does.
#include "core_api.h"

// Hi.Licenses.LicenseType: 0 is the unlicensed value.
CORE_API int32_t MillingForce_GetLicenseType() { return 0; }

// No metered steps remain.
CORE_API int32_t MillingForce_GetRemainedStep() { return 0; }

// A composition with foreign units is never passed.
CORE_API int32_t locker__composition_pass(int32_t foreignUnitCount, const char* foreignUnitNames)
{
    (void)foreignUnitCount;
    (void)foreignUnitNames;
    return 0;
}
