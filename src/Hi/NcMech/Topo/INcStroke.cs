/*
 * A key code plus minimum, maximum and speed-limit doubles for one stroke.
 */
namespace Hi.NcMech.Topo
{
	public interface INcStroke
	{
		string GetKeyCode();

		double GetStrokeMin();

		double GetStrokeMax();

		double GetSpeedLimit();
	}
}
