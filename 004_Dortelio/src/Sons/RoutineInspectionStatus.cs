/*
 * Outcome of inspecting a routine by signature, and the kind of managed body found.
 */
namespace Dortelio.Sons;

public enum RoutineInspectionStatus
{
    Inspected,
    InvalidSignature,
    UnsupportedSignature,
    MethodMissing,
    Ambiguous,
    InspectionFailed
}

public enum RoutineBodyKind
{
    BodyUnavailable,
    UnsupportedUnstrippingStub,
    GeneratedMethodMapping,
    OtherManagedBody
}
