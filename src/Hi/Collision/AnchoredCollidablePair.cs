namespace Hi.Collision
{
    /// <summary>
    /// Two anchored collidables to be checked against each other.
    /// </summary>
    public record AnchoredCollidablePair(IAnchoredCollidableBased CollidableA, IAnchoredCollidableBased CollidableB);
}
