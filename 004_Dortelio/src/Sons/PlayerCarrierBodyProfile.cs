/*
 * Three immutable value records bundle settings for a player carrier: body values typed with
 * Unity's rigidbody enums, friction and bounce values typed with PhysicMaterialCombine, and
 * ground-contact values. Each record's constructor stores its arguments as given, and its
 * Deconstruct hands them back in the same order, so positional construction and deconstruction
 * round-trip. Init-only properties allow with-copies that change a single field, and the
 * compiler-generated equality compares every field.
 */
using System;
using UnityEngine;


namespace Dortelio.Sons;

/// <summary>
/// default(PlayerCarrierBodyProfile) leaves every float and int at zero, every flag false and each
/// enum at its zero value. A profile created without the constructor therefore has Mass 0,
/// UseGravity false and DetectCollisions false.
/// </summary>
public readonly record struct PlayerCarrierBodyProfile
    : IEquatable<PlayerCarrierBodyProfile>
{
    public float Mass { get; init; }

    public float Drag { get; init; }

    public float AngularDrag { get; init; }

    public float MaximumDepenetrationVelocity { get; init; }

    public float MaximumLinearVelocity { get; init; }

    public float MaximumAngularVelocity { get; init; }

    public float SleepThreshold { get; init; }

    public RigidbodyConstraints Constraints { get; init; }

    public CollisionDetectionMode CollisionDetection { get; init; }

    public RigidbodyInterpolation Interpolation { get; init; }

    public int SolverIterations { get; init; }

    public int SolverVelocityIterations { get; init; }

    public bool UseGravity { get; init; }

    public bool IsKinematic { get; init; }

    public bool DetectCollisions { get; init; }

    /// <summary>
    /// Assigns each argument to the property of the same name with no range checks, so a negative
    /// Mass or zero SolverIterations is kept exactly as passed. The parameters share the property
    /// names, which is why the left side needs the this. prefix.
    /// </summary>
    public PlayerCarrierBodyProfile(
        float Mass,
        float Drag,
        float AngularDrag,
        float MaximumDepenetrationVelocity,
        float MaximumLinearVelocity,
        float MaximumAngularVelocity,
        float SleepThreshold,
        RigidbodyConstraints Constraints,
        CollisionDetectionMode CollisionDetection,
        RigidbodyInterpolation Interpolation,
        int SolverIterations,
        int SolverVelocityIterations,
        bool UseGravity,
        bool IsKinematic,
        bool DetectCollisions)
    {
        this.Mass = Mass;
        this.Drag = Drag;
        this.AngularDrag = AngularDrag;
        this.MaximumDepenetrationVelocity =
            MaximumDepenetrationVelocity;
        this.MaximumLinearVelocity = MaximumLinearVelocity;
        this.MaximumAngularVelocity = MaximumAngularVelocity;
        this.SleepThreshold = SleepThreshold;
        this.Constraints = Constraints;
        this.CollisionDetection = CollisionDetection;
        this.Interpolation = Interpolation;
        this.SolverIterations = SolverIterations;
        this.SolverVelocityIterations =
            SolverVelocityIterations;
        this.UseGravity = UseGravity;
        this.IsKinematic = IsKinematic;
        this.DetectCollisions = DetectCollisions;
    }

    /// <summary>
    /// Out parameters follow the constructor's order exactly, so a positional deconstruction fills
    /// locals in that order. Reordering either list without the other would silently swap
    /// same-typed values such as Drag and AngularDrag, or UseGravity and IsKinematic, with no
    /// compile error.
    /// </summary>
    public void Deconstruct(
        out float Mass,
        out float Drag,
        out float AngularDrag,
        out float MaximumDepenetrationVelocity,
        out float MaximumLinearVelocity,
        out float MaximumAngularVelocity,
        out float SleepThreshold,
        out RigidbodyConstraints Constraints,
        out CollisionDetectionMode CollisionDetection,
        out RigidbodyInterpolation Interpolation,
        out int SolverIterations,
        out int SolverVelocityIterations,
        out bool UseGravity,
        out bool IsKinematic,
        out bool DetectCollisions)
    {
        Mass = this.Mass;
        Drag = this.Drag;
        AngularDrag = this.AngularDrag;
        MaximumDepenetrationVelocity =
            this.MaximumDepenetrationVelocity;
        MaximumLinearVelocity = this.MaximumLinearVelocity;
        MaximumAngularVelocity = this.MaximumAngularVelocity;
        SleepThreshold = this.SleepThreshold;
        Constraints = this.Constraints;
        CollisionDetection = this.CollisionDetection;
        Interpolation = this.Interpolation;
        SolverIterations = this.SolverIterations;
        SolverVelocityIterations =
            this.SolverVelocityIterations;
        UseGravity = this.UseGravity;
        IsKinematic = this.IsKinematic;
        DetectCollisions = this.DetectCollisions;
    }
}

public readonly record struct PlayerCarrierMaterialProfile
    : IEquatable<PlayerCarrierMaterialProfile>
{
    /// <summary>
    /// Present is only stored here. No member of this struct reads it or makes the friction and
    /// bounce values depend on it, and a default instance has it false.
    /// </summary>
    public bool Present { get; init; }

    public float StaticFriction { get; init; }

    public float DynamicFriction { get; init; }

    public float Bounciness { get; init; }

    public PhysicMaterialCombine FrictionCombine
    { get; init; }

    public PhysicMaterialCombine BounceCombine
    { get; init; }

    /// <summary>
    /// Stores the six values unchanged, with no check that friction or bounciness falls in any
    /// range.
    /// </summary>
    public PlayerCarrierMaterialProfile(
        bool Present,
        float StaticFriction,
        float DynamicFriction,
        float Bounciness,
        PhysicMaterialCombine FrictionCombine,
        PhysicMaterialCombine BounceCombine)
    {
        this.Present = Present;
        this.StaticFriction = StaticFriction;
        this.DynamicFriction = DynamicFriction;
        this.Bounciness = Bounciness;
        this.FrictionCombine = FrictionCombine;
        this.BounceCombine = BounceCombine;
    }

    /// <summary>
    /// Returns the values in constructor order, Present first, so two friction floats come back in
    /// the same static-then-dynamic sequence they went in.
    /// </summary>
    public void Deconstruct(
        out bool Present,
        out float StaticFriction,
        out float DynamicFriction,
        out float Bounciness,
        out PhysicMaterialCombine FrictionCombine,
        out PhysicMaterialCombine BounceCombine)
    {
        Present = this.Present;
        StaticFriction = this.StaticFriction;
        DynamicFriction = this.DynamicFriction;
        Bounciness = this.Bounciness;
        FrictionCombine = this.FrictionCombine;
        BounceCombine = this.BounceCombine;
    }
}

/// <summary>
/// With only three fields, a with-expression is the usual way to vary one setting while copying
/// HeightOffset and the others from an existing profile.
/// </summary>
public readonly record struct PlayerCarrierContactProfile
    : IEquatable<PlayerCarrierContactProfile>
{
    public float HeightOffset { get; init; }

    public float GroundAngleMaximumConstruction
    { get; init; }

    public int SmoothedLayerMask { get; init; }

    /// <summary>
    /// Stores the three values unchanged. SmoothedLayerMask is a plain int, so any bit pattern,
    /// including zero or negative values, is accepted.
    /// </summary>
    public PlayerCarrierContactProfile(
        float HeightOffset,
        float GroundAngleMaximumConstruction,
        int SmoothedLayerMask)
    {
        this.HeightOffset = HeightOffset;
        this.GroundAngleMaximumConstruction =
            GroundAngleMaximumConstruction;
        this.SmoothedLayerMask = SmoothedLayerMask;
    }

    /// <summary>
    /// Out order matches the constructor, so deconstructing and rebuilding a profile yields an
    /// equal record.
    /// </summary>
    public void Deconstruct(
        out float HeightOffset,
        out float GroundAngleMaximumConstruction,
        out int SmoothedLayerMask)
    {
        HeightOffset = this.HeightOffset;
        GroundAngleMaximumConstruction =
            this.GroundAngleMaximumConstruction;
        SmoothedLayerMask = this.SmoothedLayerMask;
    }
}
