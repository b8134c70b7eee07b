/*
 * Splits the rotation block of a 4×4 matrix into X, Y and Z angles in degrees, after checking
 * within a tolerance that the block is orthonormal.
 */
namespace Hi.Geom;

/// <summary>
/// オイラー角
/// </summary>
public static class EulerUtil
{
	/// <summary>
	/// 回転行列をオイラー角 (deg) に分解する。回転行列でない (直交性の誤差が tolerance を超える) 場合は false。
	/// </summary>
	public static bool TryDecompose(mat4d_t mat, EulerSequence sequence, out double angleX_deg, out double angleY_deg, out double angleZ_deg, double tolerance)
	{
		angleX_deg = angleY_deg = angleZ_deg = double.NaN;
		for (int i = 0; i < 3; i++)
			for (int j = 0; j < 3; j++)
			{
				// Dot product of the three-element groups starting at m[i*4] and m[j*4]; it must
				// be 1 when i equals j and 0 otherwise.
				double d = mat.m[i * 4] * mat.m[j * 4] + mat.m[i * 4 + 1] * mat.m[j * 4 + 1] + mat.m[i * 4 + 2] * mat.m[j * 4 + 2];
				if (Math.Abs(d - (i == j ? 1 : 0)) > tolerance) return false;
			}
		double cy = Math.Sqrt(mat.m[0] * mat.m[0] + mat.m[1] * mat.m[1]);
		double x, y = Math.Atan2(-mat.m[2], cy), z;
		// When cy is near zero, the Y angle is about ±90° and X and Z can no longer be told apart.
		// Z is then set to 0 and X carries the whole remaining rotation.
		if (cy > tolerance)
		{
			x = Math.Atan2(mat.m[6], mat.m[10]);
			z = Math.Atan2(mat.m[1], mat.m[0]);
		}
		else
		{
			x = Math.Atan2(-mat.m[9], mat.m[5]);
			z = 0;
		}
		angleX_deg = x.ToDeg(); angleY_deg = y.ToDeg(); angleZ_deg = z.ToDeg();
		return true;
	}
}
