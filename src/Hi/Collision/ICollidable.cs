namespace Hi.Collision
{
	public interface ICollidable
	{
		ICollidee GetCollidee();
	}
}
