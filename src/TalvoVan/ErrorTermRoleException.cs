/*
 * Carries the role name and the readable names of the offending branches when a machine role
 * branch turns out to be an error-term branch. The exception is created only internally, with
 * either a caller-supplied message or a default message built from the role and the branch.
 */
using TalvoVan.Topo;
using System;

namespace TalvoVan
{
    /// <summary>
    /// 机械安装角色分支为误差项异常类。
    /// <para>当某些机床类型（如 <see cref="Hi.NcMech.Xyzabc.GeneralXyzabcMachineTool"/> 与
    /// <see cref="NormeTo.Milling.ClMillingDevice"/>）生成机械结构时，要求传动轴、铣刀键分支必须为具体拓扑分支，而不允许为误差项分支。</para>
    /// </summary>
    public class ErrorTermRoleException : InvalidOperationException
    {
        private readonly string _role;
        private readonly string _branchName;
        private readonly string _roleBranchName;

        /// <summary>
        /// 出现误差项的角色名称。
        /// </summary>
        public string Role => _role;

        /// <summary>
        /// 错误的分支名称（提供名称时）。
        /// </summary>
        public string BranchName => _branchName;

        /// <summary>
        /// 错误的角色分支名称（未提供名称时，则为字符化的角色分支名称）。
        /// </summary>
        public string RoleBranchName => _roleBranchName;

        internal ErrorTermRoleException(string role, Branch branch, Branch roleBranch, string message) : base(message)
        {
            _role = role;
            _branchName = GetBranchName(branch);
            _roleBranchName = GetBranchName(roleBranch);
        }

        /// <summary>
        /// This short form uses the same branch for both names and builds the message as "role:
        /// name". For example, role X with a branch named Rail gives "X: Rail".
        /// </summary>
        internal ErrorTermRoleException(string role, Branch branch) : this(role, branch, branch, $"{role}: {GetBranchName(branch)}") { }

        /// <summary>
        /// Returns null for a null branch, the branch's Name when it is non-empty, and otherwise
        /// its link string, so an unnamed branch still gets a printable name.
        /// </summary>
        internal static string GetBranchName(Branch branch) => branch is null ? null :
            (string.IsNullOrEmpty(branch.Name) ? branch.ToLinkString() : branch.Name);
    }
}
