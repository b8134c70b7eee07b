/*
 * A 4x4 affine transform stored as 16 inline doubles, where m[0..2], m[4..6] and m[8..10] hold the
 * images of the X, Y and Z axes and m[12..14] the translation. Constructors build identity,
 * translation, scale, axis rotations and frames; products compose transforms in application order,
 * and GetInverse undoes one. Points pass through vec3d_t's operator, which reads these same slots.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// 4x4 同次変換行列 (core.dll と共有する 128 バイトの構造体)。
/// 列優先で m[12..14] が平行移動。点は行ベクトルとして <c>v * mat</c> で変換し、
/// <c>a * b</c> は a の後に b を施す変換 (<c>v * (a * b) == (v * a) * b</c>)。
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct mat4d_t : IEquatable<mat4d_t>
{
	/// <summary>16 個の要素</summary>
	[InlineArray(16)]
	public struct Elements
	{
		/// <summary>
		/// With InlineArray this one field stands for 16 consecutive doubles held inside the
		/// struct, so copying the struct copies every element.
		/// </summary>
		private double _e;
	}

	public Elements m;

	/// <summary>単位行列</summary>
	public mat4d_t()
	{
		// A parameterless struct constructor runs for new mat4d_t() but not for default, which is
		// why Zero is all zeros rather than identity.
		m[0] = m[5] = m[10] = m[15] = 1;
	}
	/// <summary>平行移動</summary>
	public mat4d_t(vec3d_t trans) : this()
	{
		Trans = trans;
	}
	/// <summary>一様拡大縮小</summary>
	public mat4d_t(double scale) : this()
	{
		// Only the diagonal changes; for scale 2, (1,1,1) maps to (2,2,2).
		m[0] = m[5] = m[10] = scale;
	}
	/// <summary>原点を通る軸回り (右手系) の回転</summary>
	public mat4d_t(vec3d_t axis, double angle_rad) : this()
	{
		var u = axis.GetNormalized();
		double c = Math.Cos(angle_rad), s = Math.Sin(angle_rad), t = 1 - c;
		// Rodrigues' formula laid out for row vectors: about Z by π/2, m[1] = 1 and m[4] = -1, so
		// X maps to Y. A zero axis normalizes to NaN and fills the block with NaN.
		m[0] = t * u.x * u.x + c; m[1] = t * u.x * u.y + s * u.z; m[2] = t * u.x * u.z - s * u.y;
		m[4] = t * u.x * u.y - s * u.z; m[5] = t * u.y * u.y + c; m[6] = t * u.y * u.z + s * u.x;
		m[8] = t * u.x * u.z + s * u.y; m[9] = t * u.y * u.z - s * u.x; m[10] = t * u.z * u.z + c;
	}
	/// <summary>点 <paramref name="pivot"/> を通る軸回りの回転</summary>
	public mat4d_t(vec3d_t axis, double angle_rad, vec3d_t pivot) : this(axis, angle_rad)
	{
		// Sets the translation so the pivot maps to itself: the rotated pivot plus (pivot minus
		// rotated pivot) is the pivot.
		Trans = pivot - pivot.GetMulWithoutTrans(this);
	}
	public mat4d_t(AxisAngle4d axisAngle) : this(axisAngle.Axis, axisAngle.Angle_rad) { }
	public mat4d_t(AxisAngle4d axisAngle, vec3d_t pivot) : this(axisAngle.Axis, axisAngle.Angle_rad, pivot) { }
	/// <summary>点 Point を原点とし、Z 軸を Normal に最小回転で合わせた座標系</summary>
	public mat4d_t(dvec3d_t pn) : this()
	{
		var n = pn.Normal.GetNormalized();
		// The cross of Z with the normal gives the shortest turn; when it is nearly zero the
		// normal lies along ±Z, so pointing down takes a half turn about X and pointing up stays
		// identity. A zero normal normalizes to NaN, fails both tests and also stays identity.
		var axis = vec3d_t.UnitZ.GetCross(n);
		if (axis.Length > 1e-12)
			this = new mat4d_t(axis, vec3d_t.UnitZ.GetRadian(n));
		else if (n.z < 0)
			this = new mat4d_t(vec3d_t.UnitX, Math.PI);
		Trans = pn.Point;
	}
	/// <summary>列優先 16 要素から</summary>
	public mat4d_t(IReadOnlyList<double> src) : this()
	{
		// Copies the elements in storage order; only the first 16 are read.
		for (int i = 0; i < 16; i++) m[i] = src[i];
	}
	public mat4d_t(mat4d_t src) : this() { m = src.m; }
	public mat4d_t(BinaryReader reader) : this()
	{
		// Reads the 16 doubles in the order WriteBin writes them.
		for (int i = 0; i < 16; i++) m[i] = reader.ReadDouble();
	}

	public static mat4d_t Idt => new();
	/// <summary>行 row, 列 col の要素 (列優先)</summary>
	public readonly double At(int row, int col) => m[col * 4 + row];
	public static mat4d_t Zero => default;

	/// <summary>平行移動成分</summary>
	public vec3d_t Trans
	{
		readonly get => new(m[12], m[13], m[14]);
		set { m[12] = value.x; m[13] = value.y; m[14] = value.z; }
	}
	/// <summary>平行移動を除いた行列</summary>
	public readonly mat4d_t NoTransMat
	{
		get { var r = this; r.Trans = vec3d_t.Zero; return r; }
	}
	/// <summary>Z 軸の像</summary>
	public readonly vec3d_t AxialNormal => new(m[8], m[9], m[10]);
	/// <summary>原点の像と Z 軸の像</summary>
	public readonly dvec3d_t Pn => new(Trans, AxialNormal);
	/// <summary>回転成分が単位行列でない</summary>
	public readonly bool IsRotate
	{
		get
		{
			for (int c = 0; c < 3; c++)
				for (int r = 0; r < 3; r++)
					if (m[c * 4 + r] != (c == r ? 1 : 0)) return true;
			return false;
		}
	}
	public readonly bool IsFinite
	{
		get { for (int i = 0; i < 16; i++) if (!double.IsFinite(m[i])) return false; return true; }
	}
	/// <summary>拡大率 (3x3 部分の行列式の立方根)</summary>
	public readonly double MatScale => Math.Cbrt(
		m[0] * (m[5] * m[10] - m[6] * m[9]) - m[4] * (m[1] * m[10] - m[2] * m[9]) + m[8] * (m[1] * m[6] - m[2] * m[5]));
	/// <summary>3x3 部分に倍率を掛けた行列</summary>
	public readonly mat4d_t GetScaleMat(double scale)
	{
		var r = this;
		for (int c = 0; c < 3; c++)
			for (int k = 0; k < 3; k++) r.m[c * 4 + k] *= scale;
		return r;
	}

	public readonly mat4d_t GetInverse()
	{
		Span<double> a = stackalloc double[16];
		for (int i = 0; i < 16; i++) a[i] = m[i];
		Span<double> inv = stackalloc double[16];
		// Each inv entry is a 3x3 cofactor expansion, so inv ends up as the adjugate of the
		// matrix.
		inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
		inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
		inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
		inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
		inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
		inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
		inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
		inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
		inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
		inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
		inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
		inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
		inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
		inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
		inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
		inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
		// The determinant expands the first four elements against their cofactors; it isn't
		// checked, so a singular matrix divides by zero and yields infinite or NaN elements.
		double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
		var r = Zero;
		// For a pure translation by (1,2,3) the result is a translation by (-1,-2,-3).
		for (int i = 0; i < 16; i++) r.m[i] = inv[i] / det;
		return r;
	}

	/// <summary>a の後に b を施す合成</summary>
	public static mat4d_t operator *(mat4d_t a, mat4d_t b)
	{
		// Starts from Zero, not identity, because every element is summed afresh.
		var r = Zero;
		for (int row = 0; row < 4; row++)
			for (int col = 0; col < 4; col++)
			{
				double s = 0;
				// Row-major product of the stored arrays; for row vectors this applies a first:
				// translation by t then scale 2 maps p to (p + t) * 2.
				for (int k = 0; k < 4; k++) s += a.m[row * 4 + k] * b.m[k * 4 + col];
				r.m[row * 4 + col] = s;
			}
		return r;
	}
	public static bool operator ==(mat4d_t a, mat4d_t b) => a.Equals(b);
	public static bool operator !=(mat4d_t a, mat4d_t b) => !a.Equals(b);

	public readonly void WriteBin(BinaryWriter writer)
	{
		for (int i = 0; i < 16; i++) writer.Write(m[i]);
	}
	public readonly bool Equals(mat4d_t other)
	{
		// Uses double.Equals per element, so NaN elements compare equal and +0 equals -0.
		for (int i = 0; i < 16; i++) if (!m[i].Equals(other.m[i])) return false;
		return true;
	}
	public override readonly bool Equals(object? obj) => obj is mat4d_t o && Equals(o);
	public override readonly int GetHashCode()
	{
		var h = new HashCode();
		for (int i = 0; i < 16; i++) h.Add(m[i]);
		return h.ToHashCode();
	}
	public override readonly string ToString()
	{
		var a = new string[16];
		// Invariant culture keeps '.' as the decimal point, so the comma join stays unambiguous.
		for (int i = 0; i < 16; i++) a[i] = m[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
		return string.Join(",", a);
	}
}
