/*
 * Declares one accessor that returns an ICollidable for collision checks.
 */
namespace Hi.Collision
{
    public interface IGetCollidable
    {
        ICollidable GetCollidable();
    }
}
