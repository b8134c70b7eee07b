/*
 * Holds one NC syntax piece together with its tool, source feedrate in mm/s, motion-kind flags,
 * optional cutter optimization limit and the range of machining-step indices it covers, plus one
 * StepAdjustment created fresh for the whole range. The flag for an explicitly stated feedrate is
 * worked out from the piece's JSON on first read and then cached, unless a value is set first. A
 * private processed flag is reachable only through the internal ReadFlag and WriteFlag methods.
 * Moving length is not overridden here, so the interface's default sums tip travel over every
 * index of StepIndexSegment.
 */
using Hi.Common;
using Hi.Common.FileLines;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcOpt
{
    /// <summary>
    /// 该类仅存储NC代码块的信息，是后面处理工步调整的单元。
    /// </summary>
    public class MonoPiecePack : ISingleAdjustmentPack, INcOptPiecePack
    {
        /// <summary>
        /// NC语法块。
        /// </summary>
        public SyntaxPiece Piece { get; set; }
        /// <summary>
        /// 刀具编号。
        /// </summary>
        public string ToolId { get; set; }
        /// <summary>
        /// 初始速度，轨迹规划前速度，单位毫米每秒。
        /// </summary>
        public double SrcFeedrate_mmds { get; set; }
        /// <summary>
        /// 是否是圆弧NC语法。
        /// </summary>
        public bool IsArc { get; set; }
        /// <summary>
        /// 该语法块中是否包含圆弧加工事件。
        /// </summary>
        public bool HasArcMotionEvent { get; set; }
        /// <summary>
        /// 是否是快速直线移动语法。
        /// </summary>
        public bool IsRapid { get; set; }
        /// <summary>
        /// Cache for StatesItsFeedrate; null means not yet determined.
        /// </summary>
        private bool? statesItsFeedrate;
        /// <summary>
        /// 该NC代码段中是否显式指定了进给率。
        /// </summary>
        public bool StatesItsFeedrate
        {
            get
            {
                // On the first read, Feedrate.IsStatedOn is evaluated on the piece's JSON object,
                // which is passed as null when Piece is null, and the result is stored. The cast
                // unwraps the bool? assignment result. Later reads return the cached value, so a
                // Piece replaced after that read is not re-examined.
                return statesItsFeedrate ?? (bool)(statesItsFeedrate =
                    Feedrate.IsStatedOn(Piece?.JsonObject));
            }
            set
            {
                // A set value stays in force, because the getter evaluates only while the cache is
                // null.
                statesItsFeedrate = value;
            }
        }
        /// <summary>
        /// 刀心优化时该语法块的刀心轨迹允许提速提角。
        /// </summary>
        public ICutterOptOption? CutterOptLimit { get; set; }
        /// <summary>
        /// 该语法块行在机械加工步骤列表中的行下标范围。
        /// </summary>
        public IndexSegment StepIndexSegment { get; set; }
        /// <summary>
        /// 调整量。
        /// </summary>
        public StepAdjustment StepAdjustment { get; set; }
        /// <summary>
        /// False after construction and changed only through WriteFlag.
        /// </summary>
        private bool hasBeenComputed;

        internal bool ReadFlag()
        {
            return hasBeenComputed;
        }

        internal void WriteFlag(bool value)
        {
            hasBeenComputed = value;
        }

        /// <summary>
        /// 创建<see cref="MonoPiecePack"/>类型新实例。
        /// </summary>
        /// <param name="piece">NC语法块。</param>
        /// <param name="toolId">刀具编号。</param>
        /// <param name="srcFeedrate_mmds">初始速度，轨迹规划前速度，单位毫米每秒。</param>
        /// <param name="isArc">是否是圆弧NC语法。</param>
        /// <param name="hasArcMotionEvent">该语法块中是否包含圆弧加工事件。</param>
        /// <param name="isRapid">是否是快速直线移动语法。</param>
        /// <param name="cutterOptLimit">刀心优化时该语法块的刀心轨迹允许提速提角。</param>
        /// <param name="stepIndexSegment">该语法块行在机械加工步骤列表中的行下标范围。</param>
        public MonoPiecePack(SyntaxPiece piece, string toolId, double srcFeedrate_mmds,
            bool isArc, bool hasArcMotionEvent, bool isRapid, ICutterOptOption? cutterOptLimit,
            IndexSegment stepIndexSegment)
        {
            Piece = piece;
            ToolId = toolId;
            SrcFeedrate_mmds = srcFeedrate_mmds;
            IsArc = isArc;
            HasArcMotionEvent = hasArcMotionEvent;
            IsRapid = isRapid;
            CutterOptLimit = cutterOptLimit;
            StepIndexSegment = stepIndexSegment;
            // One adjustment covers all steps of StepIndexSegment, rather than one per step.
            StepAdjustment = new StepAdjustment();
        }
        /// <inheritdoc/>
        public override string ToString()
        {
            // Produces type name, first indexed file line of the sentence, step segment and
            // adjustment, joined by '@' and '#'. A null Piece or Sentence leaves that slot empty
            // instead of throwing.
            return $"{GetType().Name}@{Piece?.Sentence?.FirstIndexedFileLine}#{StepIndexSegment}@{
                StepAdjustment}";
        }
    }
}
