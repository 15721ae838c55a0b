/*
 * Holds immutable value snapshots for golf carts and log sleds. A golf cart binding pairs a
 * vehicle entity binding with native addresses for its component, its state and a slot array, plus
 * a slot count and a kind. A dynamics value carries velocity, steering rotation, power and four
 * wheel speeds. A log sled binding pairs the entity with controller, mobile and state addresses
 * and a network id. All are readonly record structs, so they are copied by value, and two
 * instances are equal when every member matches, with pointers compared as plain addresses.
 */
using System.Numerics;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    /// <summary>
    /// Readonly, so an instance cannot change after it is built; an altered copy comes from a with
    /// expression, which uses the init setters to produce a new struct and leaves the original as
    /// it was.
    /// </summary>
    private readonly record struct GolfCartBinding : IEquatable<GolfCartBinding>
    {
        public GolfCartBinding(
            VehicleEntityBinding Entity,
            nint ComponentPointer,
            nint StatePointer,
            nint SlotsPointer,
            int SlotCount,
            GolfCartKind Kind)
        {
            this.Entity = Entity;
            this.ComponentPointer = ComponentPointer;
            this.StatePointer = StatePointer;
            this.SlotsPointer = SlotsPointer;
            this.SlotCount = SlotCount;
            this.Kind = Kind;
        }

        public VehicleEntityBinding Entity { get; init; }

        public nint ComponentPointer { get; init; }

        public nint StatePointer { get; init; }

        /// <summary>
        /// SlotCount travels with SlotsPointer as its length, but this type checks neither one, so
        /// a zero or negative count passes through unchanged.
        /// </summary>
        public nint SlotsPointer { get; init; }

        public int SlotCount { get; init; }

        public GolfCartKind Kind { get; init; }

        /// <summary>
        /// The out parameters follow constructor order, so var (entity, component, state, slots,
        /// count, kind) = binding gives back exactly what was passed in; three nint outputs sit in
        /// a row, so a pattern in the wrong order still compiles and silently swaps addresses.
        /// </summary>
        public void Deconstruct(
            out VehicleEntityBinding Entity,
            out nint ComponentPointer,
            out nint StatePointer,
            out nint SlotsPointer,
            out int SlotCount,
            out GolfCartKind Kind)
        {
            Entity = this.Entity;
            ComponentPointer = this.ComponentPointer;
            StatePointer = this.StatePointer;
            SlotsPointer = this.SlotsPointer;
            SlotCount = this.SlotCount;
            Kind = this.Kind;
        }
    }

    private readonly record struct GolfCartDynamicsValues : IEquatable<GolfCartDynamicsValues>
    {
        public GolfCartDynamicsValues(
            Vector3 Velocity,
            float SteeringWheelRotation,
            float Power,
            float FrontLeftWheelRpm,
            float FrontRightWheelRpm,
            float BackLeftWheelRpm,
            float BackRightWheelRpm)
        {
            this.Velocity = Velocity;
            this.SteeringWheelRotation = SteeringWheelRotation;
            this.Power = Power;
            this.FrontLeftWheelRpm = FrontLeftWheelRpm;
            this.FrontRightWheelRpm = FrontRightWheelRpm;
            this.BackLeftWheelRpm = BackLeftWheelRpm;
            this.BackRightWheelRpm = BackRightWheelRpm;
        }

        public Vector3 Velocity { get; init; }

        public float SteeringWheelRotation { get; init; }

        public float Power { get; init; }

        public float FrontLeftWheelRpm { get; init; }

        public float FrontRightWheelRpm { get; init; }

        public float BackLeftWheelRpm { get; init; }

        public float BackRightWheelRpm { get; init; }

        /// <summary>
        /// True only when all nine floats (three from Velocity plus six scalars) are neither NaN
        /// nor infinity; for example, Power of NaN with every other value 0 makes the whole
        /// snapshot false.
        /// </summary>
        public bool IsFinite =>
            float.IsFinite(Velocity.X) &&
            float.IsFinite(Velocity.Y) &&
            float.IsFinite(Velocity.Z) &&
            float.IsFinite(SteeringWheelRotation) &&
            float.IsFinite(Power) &&
            float.IsFinite(FrontLeftWheelRpm) &&
            float.IsFinite(FrontRightWheelRpm) &&
            float.IsFinite(BackLeftWheelRpm) &&
            float.IsFinite(BackRightWheelRpm);

        public void Deconstruct(
            out Vector3 Velocity,
            out float SteeringWheelRotation,
            out float Power,
            out float FrontLeftWheelRpm,
            out float FrontRightWheelRpm,
            out float BackLeftWheelRpm,
            out float BackRightWheelRpm)
        {
            Velocity = this.Velocity;
            SteeringWheelRotation = this.SteeringWheelRotation;
            Power = this.Power;
            FrontLeftWheelRpm = this.FrontLeftWheelRpm;
            FrontRightWheelRpm = this.FrontRightWheelRpm;
            BackLeftWheelRpm = this.BackLeftWheelRpm;
            BackRightWheelRpm = this.BackRightWheelRpm;
        }
    }

    private readonly partial record struct LogSledBinding : IEquatable<LogSledBinding>
    {
        /// <summary>
        /// ControllerPointer is stored apart from Entity.ControllerPointer, and nothing ties the
        /// two values together; all three pointer arguments are nint, so passing them in the wrong
        /// order still compiles.
        /// </summary>
        public LogSledBinding(
            VehicleEntityBinding Entity,
            nint ControllerPointer,
            nint MobilePointer,
            nint StatePointer,
            ulong TranslationControllerNetworkId)
        {
            this.Entity = Entity;
            this.ControllerPointer = ControllerPointer;
            this.MobilePointer = MobilePointer;
            this.StatePointer = StatePointer;
            this.TranslationControllerNetworkId = TranslationControllerNetworkId;
        }

        public VehicleEntityBinding Entity { get; init; }

        public nint ControllerPointer { get; init; }

        public nint MobilePointer { get; init; }

        public nint StatePointer { get; init; }

        /// <summary>
        /// An identifier rather than an address, so unlike the nint members it does not point into
        /// native memory.
        /// </summary>
        public ulong TranslationControllerNetworkId { get; init; }
    }

}
