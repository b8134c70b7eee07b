/*
 * Wraps a native interpolation record built once from a start and an end matrix. It exposes the
 * native start, end and position values and a managed copy of the rotation axis and angle.
 * GetInterpolation asks the native side for the matrix at a given alpha using the stored record,
 * which is readonly and passed by in.
 */
using App.Motion;
using Hi.Cbtr;
using Hi.Collision;
using Hi.Common;
using Hi.Geom;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan;
using TalvoVan.Kinematics;
using TalvoVan.Topo;
using Hi.NcMech.Tools;
using Hi.Physics;

namespace NormeTo
{
    public class MatInterpolationKit
    {
        private readonly NativeMotionApi.MatInterpolationKit kit;
        private readonly AxisAngle4d rotationAxisAngle;

        public AxisAngle4d RotationAxisAngle => rotationAxisAngle;

        public vec3d_t Trans => kit.Position;

        /// <summary>
        /// These are read back from the native record, not from the constructor arguments.
        /// </summary>
        public mat4d_t Mat0 => kit.StartMat;
        public mat4d_t Mat1 => kit.EndMat;

        public MatInterpolationKit(mat4d_t m0, mat4d_t m1)
        {
            NativeMotionApi.MatInterpolationBuild(in m0, in m1, out kit);
            // Copied once here, so RotationAxisAngle returns the same managed object on every read
            // instead of rebuilding it.
            rotationAxisAngle = new AxisAngle4d(kit.AxisAngle.Direction, kit.AxisAngle.Angle);
        }


        public mat4d_t GetInterpolation(double alpha)
        {
            NativeMotionApi.MatInterpolationGetInterpolation(
                in kit, alpha, 
                out mat4d_t ret);
            return ret;
        }
    }
}
