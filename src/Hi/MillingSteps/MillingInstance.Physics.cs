/*
 * Exposes the step's milling physics brief, which only this class can set, and a sequence brief
 * that anyone can set.
 */
using Hi.MillingForces;
using Hi.Physics;

namespace Hi.MillingSteps;

public partial class MillingInstance
{
    public MillingPhysicsBrief MillingPhysicsBrief { get; private set; }
    public SeqPhysicsBrief SeqPhysicsBrief { get; set; }
}
