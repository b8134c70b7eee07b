using System;
using System.Collections.Generic;
using App.Motion;

namespace DrameLio.Acts;

/// <summary>
/// Pure description of an arc whose endpoint does not close on its own circle. The simulation
/// runs such a block as a spiral, but a real controller typically refuses it — e.g. Heidenhain
/// error 5824.
/// </summary>
public static class ArcRadialClosure {

    /// <summary>
    /// 0.008 mm — half a typical controller's 0.016 mm arc tolerance. Radius differences at or
    /// below this are not described.
    /// </summary>
    public const double AdviceThreshold_mm = 0.008;

    /// <summary>
    /// A controller's typical arc-tolerance cap (e.g. Heidenhain error 5824).
    /// </summary>
    public const double TypicalControllerTolerance_mm = 0.016;

    public const string DiagnosticId = "Arc-EndpointOffRadius";

    const string markdownDownload =
        "Arc endpoint is off its circle: begin and end radius differ by more than 0.016 mm " +
        "(see detail). The simulation runs the block as a spiral, but a typical control refuses " +
        "it (e.g. Heidenhain error 5824). If the program was unit-converted, check the conversion's " +
        "decimal handling.";

    const string markdownDefault =
        "Arc endpoint is off its circle: begin and end radius differ by more than 0.008 mm — " +
        "half a typical control's arc tolerance (see detail). The simulation runs the block as a spiral.";

    const string markdownZeroCurve =
        "Arc has no defined path: an end lies on the circle center in the active plane and " +
        "begin and end radius differ by more than 0.016 mm (see detail). The simulation " +
        "produces no motion for the block and the next block starts from its endpoint; a " +
        "control refuses such a block once the difference passes its arc tolerance (e.g. " +
        "Sinumerik alarm 14040, Fanuc alarm PS0020). Check that G17/G18/G19 selects the plane " +
        "the arc is written in and that the center (I/J/K, CC) is right.";

    /// <summary>
    /// Describes an off-circle endpoint, or returns false when it cannot be judged (a radius is
    /// not finite) or the radius difference is at or below <see cref="AdviceThreshold_mm"/>.
    /// Differences beyond <see cref="TypicalControllerTolerance_mm"/> get the text for a block
    /// a controller refuses.
    ///
    /// For a degenerate arc, where <paramref name="approxCurveLength_mm"/> is zero or less,
    /// <paramref name="travel_mm"/> is compared against the threshold instead and the text
    /// reports that the arc has no defined path.
    /// </summary>
    public static bool TryDescribe(
        double beginRadius_mm,
        double endRadius_mm,
        double approxCurveLength_mm,
        double travel_mm,
        out string text,
        out Dictionary<string, object> detail) {

        text = null;
        detail = null;
        if (!double.IsFinite(beginRadius_mm) || !double.IsFinite(endRadius_mm))
            return false;

        double difference_mm = Math.Abs(endRadius_mm - beginRadius_mm);

        if (approxCurveLength_mm <= 0) {
            if (!(travel_mm > AdviceThreshold_mm))
                return false;
            text = SRStatic.ArcDegenerateNoCenterMove;
        }
        else {
            if (difference_mm <= AdviceThreshold_mm)
                return false;
            text = difference_mm > TypicalControllerTolerance_mm
                ? SRStatic.ArcRadiusDifferenceBeyondDownload
                : SRStatic.ArcRadiusDifferenceBeyondTolerance;
        }

        detail = new Dictionary<string, object> {
            [SRStatic.RadiusDifference_mm] = difference_mm,
            [SRStatic.RadiusAt_begin_mm] = beginRadius_mm,
            [SRStatic.RadiusAt_end_mm] = endRadius_mm,
            [SRStatic.ToolTipTravel_mm] = travel_mm
        };
        return true;
    }
}
