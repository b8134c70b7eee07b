namespace Hi.Collision
{
    /// <summary>
    /// Result of a collision check. A lower value is a worse result, so the worst of several flags is their minimum.
    /// </summary>
    public enum CollisionFlag
    {
        /// <summary>The pair touches or comes closer than its safe distance.</summary>
        True = 0,
        /// <summary>Same as <see cref="True"/>.</summary>
        Collided = True,
        /// <summary>The check could not decide.</summary>
        Unk = 1,
        /// <summary>The pair is clear.</summary>
        False = 2,
        /// <summary>Not checked (yet), or nothing to check.</summary>
        NA = 3,
    }
}
