namespace Hi.Collision
{
	/// <summary>
	/// The form of a collidable that the collision check works on.
	/// </summary>
	public interface ICollidee
	{
	}
}
