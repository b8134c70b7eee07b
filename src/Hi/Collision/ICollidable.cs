namespace Hi.Collision
{
<<<<<<< HEAD
    /// <summary>
    /// An object that can be checked for collision.
    /// </summary>
    public interface ICollidable
    {
        ICollidee GetCollidee();
    }
=======
	public interface ICollidable
	{
		ICollidee GetCollidee();
	}
>>>>>>> disp
}
