/*
 * Exposes a settable SeqPhysicsState, aliased here as SeqPhysicsBrief, on implementers.
 */
using SeqPhysicsBrief = Hi.Physics.SeqPhysicsState;

namespace Hi.Physics;

public interface ISuccessivePhysicsBriefAccessor
{
    SeqPhysicsBrief SeqPhysicsBrief { get; set; }
}
