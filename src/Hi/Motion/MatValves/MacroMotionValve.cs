/*
 * Merges a stream of matrices into segments, with v00 as the start of the open segment, v01 the
 * previous matrix and v12 the newest. Step returns null while MotionUtil.A accepts the three,
 * otherwise it emits the segment ending at v01 and restarts there.
 */
using Hi.Common;
using Hi.Geom;

namespace Hi.Motion.MatValves;

/// <summary>
/// 連続する行列を受け取り、
/// MotionUtil.A で結合できる区間をまとめて
/// 区間の始点と終点の組として出力する。
/// 最後に残った区間は Finish で出力する。
/// </summary>
public class MacroMotionValve : IMotionValve
{
	public MacroMotionValve()
	{
		this.ClearState();
	}

	public void ClearState()
	{
		this.v00 = null;
		this.v01 = null;
		this.v12 = null;
	}

	public SeqPair<mat4d_t> Step(mat4d_t v)
	{
		// On the first call, v01 and v00 both fall back to the given matrix, so A sees that one
		// matrix three times.
		this.v01 = this.v12;
		this.v12 = v;
		if (this.v01 is null)
		{
			this.v01 = this.v12;
		}

		if (this.v00 is null)
		{
			this.v00 = this.v01;
		}

		if(MotionUtil.AreTransformsCollinear(this.v00.Value, this.v01.Value, this.v12.Value))
		{
			return null;
		}
		else
		{
			SeqPair<mat4d_t> result = new SeqPair<mat4d_t>(this.v00.Value, this.v01.Value);
			this.v00 = this.v01;
			return result;
		}
	}

	public SeqPair<mat4d_t> Finish()
	{
		// Finish leaves the fields as they are, so call ClearState before feeding a new sequence.
		if (this.v00 is null)
		{
			return null;
		}
		else
		{
			if (MotionUtil.AreTransformsCollinear(this.v00.Value, this.v01.Value, this.v12.Value))
			{
				return new SeqPair<mat4d_t>(this.v00.Value, this.v12.Value);
			}
			else
			{
				return new SeqPair<mat4d_t>(this.v01.Value, this.v12.Value);
			}
		}
	}
	private mat4d_t? v00;
	private mat4d_t? v01;
	private mat4d_t? v12;
}
