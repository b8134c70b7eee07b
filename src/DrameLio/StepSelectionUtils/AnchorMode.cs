namespace DrameLio.StepSelectionUtils
{
    /// <summary>
    /// 与接触模式有关的枚举值
    /// </summary>
    public enum AnchorMode
    {
        /// <summary>
        /// 无《接触模式》属性
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// 线段起点
        /// </summary>
        LineBegin = 1,

        /// <summary>
        /// 线段终点 
        /// </summary>
        LineEnd = 1 << 1,

        /// <summary>
        /// 第一接触点 
        /// </summary>
        FirstTouch = 1 << 2,

        /// <summary>
        /// 最后接触点
        /// </summary>
        LastTouch = 1 << 3,

    }
}
