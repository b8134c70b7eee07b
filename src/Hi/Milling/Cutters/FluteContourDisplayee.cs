using Hi.Disp;
using Hi.Milling.FluteContours;

namespace Hi.Milling.Cutters;

/// <summary>Draws the side edge of one flute of the cutter given by the host, as a narrow band toward the axis.</summary>
public class FluteContourDisplayee(Func<MillingCutter> millingCutterHost, FluteContour fluteContour) : IDisplayee
{
    public void Display(Bind bind)
    {
        if (millingCutterHost?.Invoke() == null || fluteContour?.ShiftedSideContour is not ISideContour side)
            return;
        side.GetDrawing(out var face, out var line, out var topo);
        face.Display(bind);
        line.Display(bind);
        face.Dispose();
        line.Dispose();
        topo.Dispose();
    }
}
