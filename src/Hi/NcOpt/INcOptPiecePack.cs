using System.Collections.Generic;
using System.Linq;
using Hi.Common;
using Hi.MachiningSteps;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcOpt
{
    /// <summary>
    /// NC优化NC代码块包接口。
    /// </summary>
    public interface INcOptPiecePack
    {
        /// <summary>
        /// NC语法块。
        /// </summary>
        SyntaxPiece Piece { get; }
        /// <summary>
        /// 刀具编号。
        /// </summary>
        string ToolId { get; }
        /// <summary>
        /// 初始速度，轨迹规划前速度，单位毫米每秒。
        /// </summary>
        double SrcFeedrate_mmds { get; }
        /// <summary>
        /// 是否是圆弧NC语法。
        /// </summary>
        bool IsArc { get; }
        /// <summary>
        /// 该语法块中是否包含圆弧加工事件。
        /// </summary>
        bool HasArcMotionEvent { get; }
        /// <summary>
        /// 是否是快速直线移动语法。
        /// </summary>
        bool IsRapid { get; }
        /// <summary>
        /// 该NC代码段中是否显式指定了进给率。
        /// </summary>
        bool StatesItsFeedrate { get; }
        /// <summary>
        /// 刀心优化时该语法块的刀心轨迹允许提速提角。
        /// </summary>
        ICutterOptOption? CutterOptLimit { get; }
        /// <summary>
        /// 该语法块行在机械加工步骤列表中的行下标范围。
        /// </summary>
        IndexSegment StepIndexSegment { get; }
        /// <summary>
        /// 计算该NC代码块的刀位点移动距离。单位mm.
        /// </summary>
        /// <param name="machiningSteps"></param>
        /// <returns></returns>
        public double GetMovingLength_mm(List<MachiningStep> machiningSteps)
        {
            return StepIndexSegment.Enumerate().Sum(CalculateStepTravel);
            double CalculateStepTravel(int d)
            {
                return StepFeedSolver.GetTipTravelOfStep_mm(machiningSteps, d);
            }
        }
    }
}
