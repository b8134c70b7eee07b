namespace DrameLio.StepSelectionUtils
{
    /// <summary>
    /// 特征段边界的判定方式
    /// </summary>
    public enum FeatureSegmentBoundary
    {
        /// <summary>
        /// 特征段界限:按“刀触与否”判断"加工区间"的边界
        /// </summary>
        Touch,

        /// <summary>
        /// 特征段界限:按“特征”判断"加工区间"的边界
        /// </summary>
        Feature

    }
}
