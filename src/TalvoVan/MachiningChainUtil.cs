/*
 * Extension helpers for machining chains: one pairs each machine code with its transformer by
 * position, and the other checks, by concrete chain type, that role branches are not error terms,
 * throwing on the first one that is.
 */
using TalvoVan.Topo;
using System.Collections.Generic;
using Hi.NcMech.Xyzabc;
using NormeTo.Milling;

namespace TalvoVan
{
    /// <summary>
    /// 机床通则：代码表、角色状态表。
    /// </summary>
    public static class MachiningChainUtil
    {
        /// <summary>
        /// 建立代码和转换器的字典。
        /// </summary>
        /// <param name="chain">机床链。</param>
        /// <returns>字典。</returns>
        public static Dictionary<string, IDynamicRegular> GetMcCodeTransformerDictionary(this IMachiningChain chain)
        {
            // Only the length of McCodes drives the loop, so McTransformers is read at the same
            // positions as a parallel sequence.
            int count = chain.McCodes.Length;

            var result = new Dictionary<string, IDynamicRegular>(count);
            for (int i = 0; i < count; i++)
            {
                // Indexer assignment is used rather than Add, so a repeated code keeps the
                // transformer at its last position instead of throwing.
                result[chain.McCodes[i]] = chain.McTransformers[i];
            }
            return result;
        }

        /// <summary>
        /// 要求机床通则中的机械安装角色分支不为误差项分支。
        /// <para>对于 <see cref="GeneralXyzabcMachineTool"/> 与 <see cref="ClMillingDevice"/>，传动轴、铣刀键分支不得为误差项分支，工件基准分支则允许为误差项分支。</para>
        /// </summary>
        /// <param name="chain">机床链。</param>
        /// <exception cref="ErrorTermRoleException">出现误差项角色分支时抛出。</exception>
        public static void RequireRoleBranchesNotErrorTerm(this IMachiningChain chain)
        {
            // Chains of other types pass without any check. Axes are checked in order X to C and
            // then the spindle, so the first error-term branch in that order is the one reported.
            switch (chain)
            {
                case GeneralXyzabcMachineTool tool:
                    Require(tool.AxisX, CharSettings.X_Axis);
                    Require(tool.AxisY, CharSettings.Y_Axis);
                    Require(tool.AxisZ, CharSettings.Z_Axis);
                    Require(tool.AxisA, CharSettings.A_Axis);
                    Require(tool.AxisB, CharSettings.B_Axis);
                    Require(tool.AxisC, CharSettings.C_Axis);
                    Require(tool.Spindle, CharSettings.Spindle);
                    break;
                case ClMillingDevice tool:
                    Require(tool.KeyBranch, CmcCommon.KeyBranch);
                    break;
            }
        }

        private static void Require(Branch branch, string role)
        {
            // A null branch is accepted; only a present error-term branch throws, and it is passed
            // as both the branch and the role branch.
            if (branch != null && branch.IsErrorTerm) throw new ErrorTermRoleException(role, branch, branch, $"{role} 分支不得为误差项分支。");
        }
    }
}
