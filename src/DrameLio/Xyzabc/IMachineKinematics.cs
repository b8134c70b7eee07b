using Hi.Geom;

namespace DrameLio.Xyzabc
{
	/// <summary>
	/// Kinematics of a machine: between the machine coordinates (MC: X, Y, Z in mm and A, B, C in radian)
	/// and the tool pose on the table (PN: tool tip point and tool axial normal).
	/// </summary>
	public interface IMachineKinematics
	{
		/// <summary>
		/// Tool pose on the table for the machine coordinates.
		/// </summary>
		dvec3d_t McToPn(dvec3d_t mcXyzabc);

		/// <summary>
		/// Tool mount frame on the table for the machine coordinates.
		/// </summary>
		mat4d_t McToMat(dvec3d_t mcXyzabc);

		/// <summary>
		/// Machine coordinates for a tool pose on the table; false when none reaches it.
		/// </summary>
		bool PnToMc(dvec3d_t pn, out dvec3d_t mcXyzabc_rad);

		/// <summary>
		/// Rotation of the tool on the table for the rotary axes alone.
		/// </summary>
		mat4d_t McAbcToMat(vec3d_t mcAbc_rad);

		/// <summary>
		/// Rotary axes that give the tool the orientation of <paramref name="tiltMat"/>; false when none does.
		/// </summary>
		bool OrientationToMcAbc(mat4d_t tiltMat, out vec3d_t mcAbc_rad);

		/// <summary>
		/// Rotary axes that point the tool along <paramref name="toolAxialNormal"/>; false when none does.
		/// </summary>
		bool OrientationToMcAbc(vec3d_t toolAxialNormal, out vec3d_t mcAbc_rad);

		/// <inheritdoc cref="OrientationToMcAbc(mat4d_t, out vec3d_t)"/>
		/// <param name="travel">Limits of A/B/C; null for none.</param>
		bool OrientationToMcAbc(mat4d_t tiltMat, AbcTravel travel, out vec3d_t mcAbc_rad);

		/// <inheritdoc cref="OrientationToMcAbc(vec3d_t, out vec3d_t)"/>
		/// <param name="travel">Limits of A/B/C; null for none.</param>
		bool OrientationToMcAbc(vec3d_t toolAxialNormal, AbcTravel travel, out vec3d_t mcAbc_rad);
	}
}
