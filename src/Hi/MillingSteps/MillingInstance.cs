/*
 * Records one milling step, with the caller-assigned step index as its database key: whether the
 * tool touched material, its bounding box in the tool-running frame, cutting width and removal
 * rate. The constructor fixes everything except the removal rate and the sequence brief.
 */
using Hi.Cbtr;
using Hi.Geom;
using Hi.MillingForces;
using Hi.Physics;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Hi.MillingSteps;

public partial class MillingInstance : ISuccessivePhysicsBriefAccessor
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StepIndex { get; }
    public bool IsTouched { get; }

    /// <summary>
    /// 当該切削ステップの Aabc たち。
    /// </summary>
    public Box3d BoundingBoxOnToolRunningCoordinate { get; private set; }

    /// <summary>
    /// 切削幅。工具経路 RP ごとに TMin, TMax の差の最大値
    /// </summary>
    public double CuttingWidth_mm { get; private set; }

    /// <summary>
    /// 切込み量
    /// </summary>
    public double CuttingDepth_mm => BoundingBoxOnToolRunningCoordinate?.IsReversedPoleBox ??
        false ? 0 : (BoundingBoxOnToolRunningCoordinate?.Dim.Z ?? 0.0f);

    /// <summary>
    /// Starts as NaN, meaning no rate has been computed or overwritten yet.
    /// </summary>
    private double mrr_mm3ds = double.NaN;

    /// <summary>
    /// 一時的にのみ外部公開している。
    /// </summary>
    public double Mrr_mm3ds
    {
        get => this.mrr_mm3ds;
        private set => this.mrr_mm3ds = value;
    }

    internal MillingInstance(
        int stepIndex,
        Substraction substraction,
        MillingPhysicsBrief millingPhysicsBrief,
        Box3d boundingBoxOnToolRunningCoordinate,
        double cuttingWidth_mm
        )
    {
        StepIndex = stepIndex;
        // A null substraction counts as untouched, so UpdateMrr will then set the rate to zero.
        IsTouched = substraction?.IsTouched ?? false;

        MillingPhysicsBrief = millingPhysicsBrief;
        BoundingBoxOnToolRunningCoordinate = boundingBoxOnToolRunningCoordinate;
        CuttingWidth_mm = cuttingWidth_mm;
    }
}
