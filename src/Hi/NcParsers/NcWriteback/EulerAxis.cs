/*
 * Names the axes X, Y and Z; the default value is X.
 */
namespace Hi.NcParsers.NcWriteback;

public enum EulerAxis
{
    X,
    Y,
    Z
}
