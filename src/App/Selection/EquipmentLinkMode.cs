namespace App.Selection
{
    /// <summary>
    /// 装备链接状态
    /// </summary>
    internal enum EquipmentLinkMode
    {
        /// <summary>
        /// 未绑定
        /// </summary>
        Unbound,

        /// <summary>
        /// 已绑定
        /// </summary>
        Bound,

        /// <summary>
        /// 待定
        /// </summary>
        Pending
    }
}
