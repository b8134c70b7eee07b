/*
 * Holds a half-open step interval [Begin, End) with an anchor step and boundary; Begin 3, End 7
 * gives Length 4.
 */
namespace DrameLio.StepSelectionUtils;
public readonly record struct FeatureSegment( int Begin, int End, int AnchorStepIndex, FeatureSegmentBoundary Boundary )
{
    /// <summary>セグメントの長さを求めます。</summary>
    public int Length => End - Begin;
    public bool Contains( int stepIndex )
    {
        return Begin <= stepIndex
            && stepIndex < End;
    }
}
