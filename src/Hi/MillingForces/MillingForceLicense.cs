/*
 * Reads the milling force license type and the remaining step count by calling core.dll on every
 * property read, with nothing cached between reads.
 */
using Hi.Licenses;
using System.Runtime.InteropServices;

namespace Hi.MillingForces;

public static class MillingForceLicense
{
    [DllImport("core.dll", EntryPoint = "MillingForce_GetLicenseType")]
    private static extern LicenseType MillingForceGetLicenseType();
    [DllImport("core.dll", EntryPoint = "MillingForce_GetRemainedStep")]
    private static extern Int32 MillingForceGetRemainedStep();

    public static LicenseType LicenseType { get { return MillingForceGetLicenseType(); } }
    public static Int32 RemainedStep { get { return MillingForceGetRemainedStep(); } }
}
