/*
 * Adapts a name and a delegate into an IAnchoredCollidableBased, producing the collidable node on
 * demand instead of holding it. Both values stay settable after construction.
 */
namespace Hi.Collision
{
    /// <summary>
    /// 委托作为继承IAnchoredCollidableBased的类。
    /// </summary>
    public class FuncAnchoredCollidable : IAnchoredCollidableBased
    {
        private string? collidableName;
        /// <summary>
        /// Invoked on every GetAnchoredCollidableNode call, so no node is cached here. A null
        /// delegate makes that call return null rather than throw.
        /// </summary>
        private System.Func<IAnchoredCollidableNode>? getAnchoredCollidableNodeFunc;
        public FuncAnchoredCollidable(string collidableName, System.Func<IAnchoredCollidableNode> getAnchoredCollidableNodeFunc)
        {
            CollidableName = collidableName;
            GetAnchoredCollidableNodeFunc = getAnchoredCollidableNodeFunc;
        }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public string? CollidableName { get => this.collidableName; set => this.collidableName = value; }
        /// <summary>
        /// 获取碰撞节点的函数。
        /// </summary>
        public System.Func<IAnchoredCollidableNode>? GetAnchoredCollidableNodeFunc { get => this.getAnchoredCollidableNodeFunc; set => this.getAnchoredCollidableNodeFunc = value; }
        /// <summary>
        /// 调用此类传入的的委托，实现对得节点的获取。
        /// </summary>
        public IAnchoredCollidableNode? GetAnchoredCollidableNode() => this.GetAnchoredCollidableNodeFunc?.Invoke();
    }
}
