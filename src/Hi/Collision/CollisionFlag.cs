namespace Hi.Collision
{
	/// <summary>
	/// Result of a collision check; a lower value is a worse result.
	/// </summary>
	public enum CollisionFlag
	{
		/// <summary>The two collide (or come nearer than the safe distance).</summary>
		Collided = 0,
		/// <summary>The check could not decide.</summary>
		Unk = 1,
		/// <summary>Not checked yet.</summary>
		NA = 2,
		/// <summary>No collision.</summary>
		False = 3,
	}
}
