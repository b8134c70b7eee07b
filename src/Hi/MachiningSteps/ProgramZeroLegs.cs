/*
 * Holds the two matrices that map between the NC program zero and the workpiece pose in the
 * geometry frame, one for each direction. Equality is the record's member-wise comparison of the
 * two matrices, and Identity hands out one shared instance.
 */
using Hi.Geom;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// NC 程序零位偏置矩阵的正向与反向两条腿。
    /// 提供恒等数据 <see cref="Identity"/>。
    /// </summary>
    public sealed record ProgramZeroLegs
    {
        private static readonly ProgramZeroLegs IdentityLegs = new ProgramZeroLegs(Hi.Geom.mat4d_t.Idt, Hi.Geom.mat4d_t.Idt);

        public static ProgramZeroLegs Identity => IdentityLegs;

        /// <summary>(<c>NC</c> 程序零位) → (工件在<c>几何坐标系</c> 下的位姿).</summary>
        public Hi.Geom.mat4d_t ProgramZeroToWorkpieceGeomMat4d { get; }

        /// <summary>逆矩阵，用于把<c>几何坐标系</c> 坐标转回 <c>NC</c> 程序坐标。</summary>
        public Hi.Geom.mat4d_t WorkpieceGeomToProgramZeroMat4d { get; }

        /// <summary>使用两条矩阵腿构造偏置对象。</summary>
        public ProgramZeroLegs(Hi.Geom.mat4d_t programZeroToWorkpieceGeomMat4d, Hi.Geom.mat4d_t workpieceGeomToProgramZeroMat4d)
        {
            // Both legs are stored as given; nothing here checks that one is the inverse of the
            // other, so callers must keep them consistent.
            ProgramZeroToWorkpieceGeomMat4d = programZeroToWorkpieceGeomMat4d;
            WorkpieceGeomToProgramZeroMat4d = workpieceGeomToProgramZeroMat4d;
        }
    }
}
