namespace Hi.Collision
{
    /// <summary>
    /// A node of a tree of collidables placed by anchors.
    /// </summary>
    public interface IAnchoredCollidableNode
    {
    }
}
