/*
 * Takes mat4d_t inputs one Step at a time and returns a SeqPair; ClearState drops the held state.
 */
using Hi.Common;
using Hi.Geom;

namespace Hi.Motion.MatValves
{
	public interface IMotionValve
	{
		void ClearState();

		SeqPair<mat4d_t> Step(mat4d_t at);
	}
}
