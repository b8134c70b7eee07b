/*
 * Reads and adjusts anchor poses in a machining equipment's assembly topology. The query methods
 * each build a new TopoReflection with GetAsmbTp. They translate the equipment's anchors into that
 * copy through AnchorMap, ask HostAsmbTwins.B for the relative matrix, and keep only its
 * translation. TryAlignWorkpieceProgramZeroToIso computes a static transform for the fixture
 * branch and first installs it on the copy. It then checks the resulting program-zero position
 * against the requested offset, and only after that check passes does it assign a transform to the
 * real branch. AlignmentState carries the copy, host assembly, progress channel and transform
 * parts between the private helpers, which expect Reflection and HostAsmb to be set.
 */
using System;
using Hi.Common.Messages;
using Hi.Geom;
using TalvoVan.Topo;
using Hi.NcMech.Xyzabc;

namespace NormeTo.MachiningEquipmentUtils
{
    /// <summary>
    /// 提供作用于具备运动链的加工设备的实用方法。
    /// </summary>
    public static class MachiningEquipmentUtil
    {
        /// <summary>
        /// 构造该加工设备装配体的拓扑副本。
        /// </summary>
        private static TopoReflection GetAsmbTp(this IMachiningEquipment equipment)
        {
            // A new copy is built on every call, so anchors from the equipment must be mapped
            // through its AnchorMap before querying it.
            return new TopoReflection(equipment.GetAsmb(), true);
        }

        /// <summary>
        /// 获取刀具安装点在 Program 坐标系中的机床位置。
        /// 没有工件编程零点时以工作台安装点代替。
        /// </summary>
        public static bool TryGetMachinePositionAtProgramZero(this IMachiningEquipment equipment,
            out vec3d_t mcXyz)
        {
            mcXyz = default;
            var asmbTp = equipment.GetAsmbTp();
            // A null chain, tool mount or anchor all end in false here.
            var toolAnchor = equipment.GetMachiningChain()?.GetToolMount()?.GetAnchor();
            if (toolAnchor == null)
                return false;
            var progPos = equipment.Workpiece?.ProgramZeroAnchor;
            // The chain is not null-checked again because a non-null tool anchor was just obtained
            // from it.
            progPos ??= equipment.GetMachiningChain().GetTableMount()?.GetAnchor();
            if (progPos == null)
                return false;
            // The result is the tool anchor's pose relative to the program zero (or the table
            // mount), and only its translation is returned.
            if (!asmbTp.HostAsmbTwins.B.TryGetMat4d(asmbTp.AnchorMap[toolAnchor],
                    asmbTp.AnchorMap[progPos],
                out var mat))
                return false;
            mcXyz = mat.Trans;
            return true;
        }

        /// <summary>
        /// 获取刀具安装点在 Table 坐标系中的机床位置。
        /// </summary>
        /// <param name="equipment"></param>
        /// <param name="mcXyz">刀具安装点在 Table 坐标系中的位置</param>
        public static bool TryGetMachinePositionAtTableMountZero(this IMachiningEquipment equipment,
            out vec3d_t mcXyz)
        {
            mcXyz = default;
            var asmbTp = equipment.GetAsmbTp();
            var toolAnchor = equipment.GetMachiningChain()?.GetToolMount()?.GetAnchor();
            if (toolAnchor == null)
                return false;
            var tableAnchor = equipment.GetMachiningChain().GetTableMount()?.GetAnchor();
            if (tableAnchor == null)
                return false;
            if (!asmbTp.HostAsmbTwins.B.TryGetMat4d(asmbTp.AnchorMap[toolAnchor],
                    asmbTp.AnchorMap[tableAnchor],
                out var mat))
                return false;
            mcXyz = mat.Trans;
            return true;
        }

        /// <summary>
        /// 获取工作台安装锚点到工件编程零点锚点的变换矩阵。
        /// 如果没有工件坐标系，返回恒等矩阵。
        /// </summary>
        public static mat4d_t? GetProgramToPnMat4d(this IMachiningEquipment equipment)
        {
            // A null result means no table mount; a missing program zero instead gives identity,
            // so callers can tell the two cases apart.
            var tbMount = equipment?.GetMachiningChain()?.GetTableMount()?.GetAnchor();
            if (tbMount == null)
                return null;
            var progPos = equipment.Workpiece?.ProgramZeroAnchor;
            if (progPos == null)
                return mat4d_t.Idt;
            var host = equipment.GetAsmb();
            // This reads the live assembly rather than a topology copy.
            if (host == null || !host.TryGetMat4d(tbMount, progPos, out var mat))
                return null;
            return mat;
        }

        /// <summary>
        /// 调整夹具几何锚点到工作台的静态变换，使工件编程零点相对刀具安装点的位置等于给定向量。
        /// </summary>
        /// <param name="equipment">具备运动链和工件/夹具的加工设备。</param>
        /// <param name="isoOffset">工件编程零点相对刀具安装点应达到的位置。</param>
        /// <param name="fixtureGeomToTable">传出参数，调整后 fixture 几何锚点到工作台分支静态变换的平移部分。</param>
        /// <param name="progress">（可选）用于接收工件安装对齐过程中产生的警告和错误消息的进度通道。</param>
        /// <returns>成功构造符合要求的工件坐标系时返回 <c>true</c>；否则返回 <c>false</c>。</returns>
        public static bool TryAlignWorkpieceProgramZeroToIso(this IMachiningEquipment equipment,
            vec3d_t isoOffset,
            out vec3d_t fixtureGeomToTable,
            IProgress<IMessage>? progress = null)
        {
            // Reflection and HostAsmb stay null until the two branch checks pass. The helpers that
            // read them are only called after that.
            var state = default(AlignmentState);
            state.Progress = progress;
            fixtureGeomToTable = default;
            var workpiece = equipment?.Workpiece;
            var fixture = equipment?.Fixture;
            if (workpiece == null || fixture == null)
                return false;
            if (equipment.GetMachiningChain() is not IXyzabcMachineTool mc)
                return false;

            var toolMount = mc.GetToolMount()?.GetAnchor();
            // The table anchor comes from the fixture, not from the chain's table mount.
            var tableAnchor = fixture.TableMount;
            var geomAnchor = fixture.GeomAnchor;
            var progZero = workpiece.ProgramZeroAnchor;

            if (toolMount == null || tableAnchor == null || geomAnchor == null || progZero == null)
                return false;

            // 几何锚点到工作台安装锚点的分支承载 fixture 的几何坐标系位置变换。
            var fixtureBranch = Branch.Get(geomAnchor, tableAnchor);
            // 该分支不存在，机床拓扑配置不完整。
            if (fixtureBranch == null)
            {
                var geomName = geomAnchor.Name;
                var tableName = tableAnchor.Name;
                if (state.Progress != null)
                    MessageUtil.ConfigurationWarningFmt(state.Progress, "FixtureGeomTopoBranchMissing",
                        $"The fixture branch between geometric anchor '{geomName}' and table mounting anchor '{tableName}' is not bound by any motion-chain or part transform.",
                        null);
                return false;
            }
            // 变换非静态，工件安装偏差无法通过机床拓扑进行静态调整。
            if (fixtureBranch.Transformer is IDynamicTransformer)
            {
                var geomName = geomAnchor.Name;
                var tableName = tableAnchor.Name;
                if (state.Progress != null)
                    MessageUtil.ConfigurationWarningFmt(state.Progress, "FixtureGeomTopoBranchNotStatic",
                        $"The fixture branch between geometric anchor '{geomName}' and table mounting anchor '{tableName}' is not a static transformation, so the fixture pose cannot be statically adjusted.",
                        null);
                return false;
            }

            // Fixture 在装配体拓扑的副本上逆推。
            state.Reflection = equipment.GetAsmbTp();
            state.HostAsmb = state.Reflection.HostAsmbTwins.B;

            // 获得 toolMount 在 tableMount 工作台坐标系中的位置变换。
            if (!TryGetRelativeMat4d(toolMount, tableAnchor, out var tableMountPose, ref state)) return false;

            // 获得 fixture 几何坐标系在工件编程坐标系中的位置变换。
            if (!TryGetRelativeMat4d(geomAnchor, progZero, out var geomZeroPose, ref state)) return false;

            // isoOffset 乘以 tableMountPose 的逆矩阵，给出所需位置在工作台坐标系中的坐标。
            var desiredGeomOInTable = isoOffset * tableMountPose.GetInverse();
            // 通过坐标的差结合 fixture 几何坐标系到料台的变换矩阵的线性部分求出调整变换的平移部分。
            state.BaseMatrix = fixtureBranch.Transformer.GetMat().NoTransMat;
            // When BaseMatrix is identity, this is a plain subtraction. For example,
            // geomZeroPose.Trans (5,0,0) and desiredGeomOInTable (-90,20,-20) give Offset
            // (95,-20,20).
            state.Offset = geomZeroPose.Trans - desiredGeomOInTable * state.BaseMatrix;
            // 线性部分为恒等时用静态平移表示，否则用带全部元素的静态变换。
            state.UseFreeform = !IsMat4dEqual(state.BaseMatrix);

            // 在拓扑副本上验算修改后工件编程零点相对刀具安装点的位置，通过后再安装到原分支。
            state.Reflection.BranchMap[fixtureBranch].Transformer = MakeTrans(ref state);
            // The candidate is accepted only if the recomputed position lies within 1E-9 of
            // isoOffset.
            if (!state.HostAsmb.TryGetMat4d(state.Reflection.AnchorMap[toolMount], state.Reflection.AnchorMap[progZero], out var workpiecePose)
                || (workpiecePose.Trans - isoOffset).Length > 1E-9)
            {
                if (state.Progress != null)
                    MessageUtil.ConfigurationWarningFmt(state.Progress, "FixtureCoordTopoInvalid",
                        $"Failed to construct a valid fixture coordinate system. fixture geom '{geomAnchor.Name}', table anchor '{tableAnchor.Name}'.",
                        null);
                return false;
            }
            // MakeTrans is called again so that the real branch gets its own transformer object,
            // distinct from the one installed on the copy.
            fixtureBranch.Transformer = MakeTrans(ref state);

            // Only the translation part is reported, even when a freeform transform was installed.
            fixtureGeomToTable = state.Offset;
            return true;
        }

        /// <summary>
        /// 判定矩阵是否恒等。
        /// </summary>
        private static bool IsMat4dEqual(mat4d_t lm)
        {
            var im = mat4d_t.Idt;
            // All 16 elements of the matrix are compared as doubles with the identity. A
            // difference above 1E-15 in any one of them makes the matrix count as non-identity.
            for (int n = 0; n < 16; n++)
            {
                var span = App.Selection.UnsafeSpans.AsSpan<mat4d_t.Elements, double>(ref lm.m, 16);
                if (Math.Abs(span[n] - App.Selection.UnsafeSpans.AsSpan<mat4d_t.Elements, double>(ref im.m, 16)[n]) > 1E-15)
                    return false;
            }

            return true;
        }

        #region IXyzabcMachineTool

        /// <summary>
        /// 将机床 X/Y/Z 运动轴设为给定值后，获取刀具安装点相对于机床锚点在工作台坐标系中的位置。
        /// </summary>
        /// <param name="g54seriesOffset">依次赋给 X/Y/Z 运动轴的步进值</param>
        /// <param name="position">计算得到的位置</param>
        /// <returns>能得到该位置时返回 true</returns>
        public static bool TryGetIsoCoordinatePosition(this IMachiningEquipment equipment,
            vec3d_t g54seriesOffset,
            out vec3d_t position)
        {
            position = default;
            // Only XYZABC chains are handled; any other chain returns false.
            if (equipment.GetMachiningChain() is not IXyzabcMachineTool mc)
                return false;
            var toolMount = mc.GetToolMount()?.GetAnchor();
            var tableMount = mc.GetTableMount()?.GetAnchor();
            if (toolMount == null || tableMount == null)
                return false;
            if (mc is GeneralXyzabcMachineTool gmt)
            {
                // An X, Y or Z axis marked as an error term makes the method fail. A missing axis
                // does not.
                if ((gmt.AxisX?.IsErrorTerm ?? false) || (gmt.AxisY?.IsErrorTerm ?? false) ||
                    (gmt.AxisZ?.IsErrorTerm ?? false))
                    return false;
            }

            var asmbTp = equipment.GetAsmbTp();
            var host = asmbTp.HostAsmbTwins.B;
            // The table mount's pose in the machine anchor frame is read before any axis step is
            // changed.
            if (!host.TryGetMat4d(asmbTp.AnchorMap[mc.GetAnchor()], asmbTp.AnchorMap[tableMount], out var tableMountPoseInMc))
                return false;
            var mcTr = mc.McTransformers;
            // Index 0, 1 and 2 feed the first three McTransformers, so their order must be X, Y,
            // Z.
            var skillSeries = new double[] { g54seriesOffset.x, g54seriesOffset.y, g54seriesOffset.z };
            // Null entries are skipped, and a transformer array shorter than three only sets the
            // axes it has.
            for (var i = 0; i < 3 && mcTr != null && i < mcTr.Length; i++)
            {
                if (mcTr[i] == null) continue;
                // The original branch is found by reference equality of its transformer. Its twin
                // in the copy gets the step only if that twin is IDynamicRegular; otherwise the
                // axis keeps its current value.
                foreach (var branchKeyValuePair in asmbTp.BranchMap)
                    if (ReferenceEquals(branchKeyValuePair.Key.Transformer, mcTr[i]) && branchKeyValuePair.Value.Transformer is IDynamicRegular dr
                    )
                        dr.Step = skillSeries[i];
            }

            // This pose is read after the steps are applied, so it reflects the stepped axes.
            if (!host.TryGetMat4d(asmbTp.AnchorMap[tableMount], asmbTp.AnchorMap[toolMount], out var mcPose))
                return false;
            // The translation is mapped through the table mount's pose in the machine frame.
            position = mcPose.Trans * tableMountPoseInMc;
            return true;
        }

        #endregion

        /// <summary>
        /// 在拓扑副本中获得 <paramref name="from"/> 相对于 <paramref name="to"/> 的位置变换。
        /// </summary>
        /// <param name="from">位姿源锚点（宿主装配体中的锚点）。</param>
        /// <param name="to">位姿参考锚点（宿主装配体中的锚点）。</param>
        /// <returns>成功获得变换时返回 <c>true</c>。</returns>
        private static bool TryGetRelativeMat4d(Anchor from,
            Anchor to,
            out mat4d_t mat4,
            ref AlignmentState ctx)
        {
            // Both anchors must belong to the equipment's assembly, because they are looked up in
            // the copy's AnchorMap.
            if (ctx.HostAsmb.TryGetMat4d(ctx.Reflection.AnchorMap[from], ctx.Reflection.AnchorMap[to], out mat4))
                return true;
            // On failure a warning is sent only when a progress channel was given.
            if (ctx.Progress != null)
                MessageUtil.ConfigurationWarningFmt(ctx.Progress, "TryGetRelativeMat4d",
                    $"Failed to get the relative transformation from anchor '{from.Name}' to anchor '{to.Name}' in the test topology.",
                    null);
            return false;
        }

        /// <summary>
        /// 根据状态中是否需要完整线性部分，创建静态平移或静态自由变换。
        /// </summary>
        private static ITransformer MakeTrans(ref AlignmentState ctx)
        {
            // With an identity linear part a pure translation is enough.
            if (!ctx.UseFreeform)
                return new StaticTranslation(ctx.Offset);
            else
            {
                // The fixture branch's linear part is kept and its translation is replaced by
                // Offset.
                var newmat = ctx.BaseMatrix;
                newmat.Trans = ctx.Offset;
                return new StaticFreeform(newmat);
            }
        }

        /// <summary>
        /// 容器，减少Try方法声明中的参数数量
        /// </summary>
        private struct AlignmentState
        {
            /// <summary>
            /// HostAsmb is Reflection's B twin; both are assigned together in
            /// TryAlignWorkpieceProgramZeroToIso.
            /// </summary>
            public Asmb HostAsmb;
            public TopoReflection Reflection;
            public IProgress<IMessage>? Progress;
            /// <summary>
            /// This flag, Offset and BaseMatrix are filled before MakeTrans reads them.
            /// </summary>
            public bool UseFreeform;
            public vec3d_t Offset;
            public mat4d_t BaseMatrix;
        }
    }
}
