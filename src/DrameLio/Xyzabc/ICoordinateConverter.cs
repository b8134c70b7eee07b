/*
 * Declares conversions between machine-coordinate XYZABC vectors, tilt matrices for ABC angles in
 * radians, and attacher Np vectors or matrices, plus checks for which of the A, B and C axes
 * exist.
 */
namespace DrameLio.Xyzabc
{
    using Hi.Geom;
    using Vec3d = Hi.Geom.vec3d_t;
    using DVec3d = Hi.Geom.dvec3d_t;
    using Mat4d = Hi.Geom.mat4d_t;

    public interface ICoordinateConverter
    {
        bool IsAxisAExisted();
        bool IsAxisBExisted();
        bool IsAxisCExisted();

        bool TiltMatToMcAbc(Mat4d tiltMat, out Vec3d mcAbc_rad);
        Mat4d McAbcToTiltMat(Vec3d mcAbc_rad);
        DVec3d McToAttacherNp(DVec3d mcXyzabc);
        Mat4d McToAttacherMat(DVec3d mcXyzabc);
        bool AttacherNpToMc(DVec3d pn, out DVec3d mcXyzabc_rad);
    }
}
