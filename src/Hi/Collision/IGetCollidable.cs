namespace Hi.Collision
{
<<<<<<< HEAD
    public interface IGetCollidable
    {
        ICollidable GetCollidable();
    }
=======
	public interface IGetCollidable
	{
		ICollidable GetCollidable();
	}
>>>>>>> disp
}
