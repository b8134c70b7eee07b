namespace Hi.Collision
{
    /// <summary>
    /// Geometry that a collision check runs on.
    /// </summary>
    public interface ICollidee
    {
    }
}
