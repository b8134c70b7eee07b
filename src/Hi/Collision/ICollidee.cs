namespace Hi.Collision
{
<<<<<<< HEAD
    /// <summary>
    /// Geometry that a collision check runs on.
    /// </summary>
    public interface ICollidee
    {
    }
=======
	/// <summary>
	/// The form of a collidable that the collision check works on.
	/// </summary>
	public interface ICollidee
	{
	}
>>>>>>> disp
}
