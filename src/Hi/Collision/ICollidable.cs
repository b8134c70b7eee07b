namespace Hi.Collision
{
    /// <summary>
    /// An object that can be checked for collision.
    /// </summary>
    public interface ICollidable
    {
        ICollidee GetCollidee();
    }
}
