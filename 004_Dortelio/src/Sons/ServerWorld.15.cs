namespace Dortelio.Sons;

using RedLoader;
using SonsSdk;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using UnityEngine;

public static partial class ServerWorld
{
    private readonly partial record struct PlacementTransformFrame(
        IntPtr OwnerPointer,
        IntPtr TransformPointer,
        System.Numerics.Matrix4x4 Matrix,
        System.Numerics.Quaternion Rotation);

    /// <summary>
    /// Equality compares every member, raw native pointers included, so frames read from different
    /// native objects never compare equal even when their geometry matches.
    /// </summary>
    private readonly record struct FreeFormGeometryFrame
    {
        public FreeFormCoordinateFrame Kind { get; init; }
        public IntPtr ProxyPointer { get; init; }
        public IntPtr AnimationPointer { get; init; }
        public IntPtr AnticipationPointer { get; init; }
        /// <summary>
        /// Null stays distinct from zero here, so a missing id and id 0 make unequal frames.
        /// </summary>
        public int? StructureTypeId { get; init; }
        public uint? StructureInstanceId { get; init; }
        public IntPtr PickupPointer { get; init; }
        public IntPtr PickupTransformPointer { get; init; }
        public IntPtr ProviderPointer { get; init; }
        public IntPtr TargetTransformPointer { get; init; }
        public ulong? ParentNetworkId { get; init; }
        public PlacementTransformFrame? Transform { get; init; }
    }

    /// <summary>
    /// Unlike the geometry frame, the ids and transform are required here and have no absent state.
    /// </summary>
    private readonly record struct FreeFormStructureFrame
    {
        public IntPtr ProxyPointer { get; init; }
        public IntPtr AnimationPointer { get; init; }
        public IntPtr AnticipationPointer { get; init; }
        public int StructureTypeId { get; init; }
        public uint StructureInstanceId { get; init; }
        public PlacementTransformFrame Transform { get; init; }
        public System.Numerics.Vector3 Position { get; init; }
    }

    /// <summary>
    /// Equality includes the whole embedded structure frame, so element frames match only when
    /// their structures also match.
    /// </summary>
    private readonly record struct FreeFormTargetElementFrame(
        FreeFormStructureFrame Structure,
        int RootChildCount,
        PlacementTransformFrame Transform,
        System.Numerics.Vector3 Position);

    private readonly partial record struct BlueprintProgressBinding(
        IntPtr EntityPointer,
        IntPtr NodePointer,
        IntPtr RecipePointer,
        IntPtr LinksPointer,
        int ListVersion,
        int LinkCount,
        int RecipeId,
        bool IsActive,
        bool IsPendingDestroy,
        bool HasRuntimeIngredients);
}
