using App.Motion;
using Hi.Cbtr;
using Hi.Common;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.NcMech.Workpieces;
using Xunit;

namespace Hi.Tests;

public class RemovalTests
{
    // A flat end mill of 10 mm over a 50 x 50 x 20 block, the stock at 0.25 mm.
    static readonly MillingCutter cutter = new() { ShaperProfile = new AptProfile { Apt = new GeneralApt(10, 0, 5, 0, 0, 0, 20) } };

    static (Substraction, LayerMillingEngagement, double) Cut(vec3d_t from, vec3d_t to)
    {
        var service = new WorkpieceService(new Workpiece { InitGeom = new Box3d(new vec3d_t(0, 0, 0), new vec3d_t(50, 50, 20)) });
        double volume0 = service.BuildMeshedGeom(0.25).Volume_mm3;
        var seq = new SeqPair<mat4d_t>(new mat4d_t(from), new mat4d_t(to));
        NativeMotionApi.MillingMotionUtilGetCdnTransformFromWorkpieceGeomToToolRunning(seq.pre, seq.cur, out var toToolRunning);
        var step = new MachineMotionStep { SeqOnWorkpieceGeomCoordinate = seq, CdnTransformWorkpieceGeomToToolRunning = toToolRunning };
        // As MachiningVolumeRemovalProc.StepGetGeomBoolCache gives it for a sweeping step.
        var cache = new GeomBoolCache(GeomBoolCacheEnum.MotionState) { CachedTris = cutter.GetSweptable(0.0025).Sweep(seq.pre, seq.cur), PreferredCubeWidth = 0.25 };
        var substraction = service.Substract(cache, step, cutter, null, 72, out var engagement);
        Assert.Equal(volume0 - substraction.RemovedVolume_mm3, service.BuiltMeshedGeom.Volume_mm3, 6);
        return (substraction, engagement, volume0);
    }

    [Fact]
    public void SlotIntoABlockRemovesVolumeAndEngagesTheFrontOfTheLayersInTheCut()
    {
        // From outside the block to 20 mm into it, 5 mm deep: a slot of 10 x 20 plus the half disc ahead.
        var (substraction, engagement, _) = Cut(new vec3d_t(-10, 25, 15), new vec3d_t(20, 25, 15));
        Assert.Equal(5 * (200 + Math.PI * 25 / 2), substraction.RemovedVolume_mm3, 12.0);
        Assert.True(substraction.IsTouched);
        // The contact faces the motion: its projection across the feed is the slot's section, 10 x 5.
        Assert.Equal(50, substraction.ContactContoursArea.Value, 1.0);
        int inCut = Enumerable.Range(0, engagement.Count).Count(i => engagement.GetEngagedRatio(i) > 0);
        Assert.Equal(20, inCut);   // the 0.25 mm layers under the block's top
        int front = 0, back = 36;
        Assert.True(engagement.IsEngaged(0, front) && engagement.IsEngaged(19, front));
        Assert.False(engagement.IsEngaged(0, back));
        Assert.InRange(engagement.GetEngagedRatio(0), 0.5, 0.75);
        Assert.InRange(engagement.AvgTouchedPeriodRatio, 0.5, 0.75);
        var read = StepLuggageOf(engagement);
        Assert.Equal(engagement.Count, read.Count);
        Assert.Equal(engagement.GetEngagedRatio(5), read.GetEngagedRatio(5));
    }

    static LayerMillingEngagement StepLuggageOf(LayerMillingEngagement engagement)
        => BinIoUtil.GetWithReader(r => new LayerMillingEngagement(r), BinIoUtil.GetBytesWithWriter(engagement.WriteBin));

    [Fact]
    public void StepInTheAirRemovesNothing()
    {
        var (substraction, engagement, _) = Cut(new vec3d_t(-10, 25, 30), new vec3d_t(20, 25, 30));
        Assert.Equal(0, substraction.RemovedVolume_mm3);
        Assert.False(substraction.IsTouched);
        Assert.Equal(0, engagement.AvgTouchedPeriodRatio);
    }
}
