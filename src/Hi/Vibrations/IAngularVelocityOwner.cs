namespace Hi.Vibrations;

public interface IAngularVelocityOwner
{
    /// <summary>
    /// 角速度 单位:rad/s
    /// </summary>
    double AngularVelocity { get; set; }
}
