/*
 * NotApplicable and NotSolved are aliases that equal PhysicsInputsMissing and ModelUnavailable.
 */
namespace Hi.Physics;

public enum ThermalStepOutcome
{
    Served,

    NoThermalChain,

    ThermalConstantsNotGiven,

    PhysicsInputsMissing,

    ModelUnavailable,

    NotApplicable = PhysicsInputsMissing,

    NotSolved = ModelUnavailable
}
