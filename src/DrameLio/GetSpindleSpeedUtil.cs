using Hi.Geom;

namespace DrameLio;

/// <summary>
/// Unit forms of <see cref="IGetSpindleSpeed"/>.
/// </summary>
public static class GetSpindleSpeedUtil
{
    public static double GetSpindleSpeed_rpm(this IGetSpindleSpeed src) => MathUtil.Convert_radds_To_rpm(src.GetSpindleSpeed_radds());
}
