/*
 * Defines private value types that ServerWorld code can use to bundle raw native pointers,
 * structure identifiers and System.Numerics transform data for free-form placement. As record
 * structs, they compare by value across all their fields.
 */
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
    /// Mutable record struct in which every identifier is an IntPtr or a nullable value, so a frame
    /// can be only partly filled.
    /// </summary>
    private record struct FreeFormGeometryFrame
    {
        public FreeFormCoordinateFrame Kind { get; set; }
        public IntPtr ProxyPointer { get; set; }
        public IntPtr AnimationPointer { get; set; }
        public IntPtr AnticipationPointer { get; set; }
        /// <summary>
        /// Null marks an absent id, which stays distinct from a real id of zero.
        /// </summary>
        public int? StructureTypeId { get; set; }
        public uint? StructureInstanceId { get; set; }
        public IntPtr PickupPointer { get; set; }
        public IntPtr PickupTransformPointer { get; set; }
        public IntPtr ProviderPointer { get; set; }
        public IntPtr TargetTransformPointer { get; set; }
        public ulong? ParentNetworkId { get; set; }
        /// <summary>
        /// Null when no transform is attached to this frame.
        /// </summary>
        public PlacementTransformFrame? Transform { get; set; }
    }

    /// <summary>
    /// Same pointer set as the geometry frame, but the id and transform fields are non-nullable, so
    /// they always hold a value.
    /// </summary>
    private record struct FreeFormStructureFrame
    {
        public IntPtr ProxyPointer { get; set; }
        public IntPtr AnimationPointer { get; set; }
        public IntPtr AnticipationPointer { get; set; }
        public int StructureTypeId { get; set; }
        public uint StructureInstanceId { get; set; }
        public PlacementTransformFrame Transform { get; set; }
        public System.Numerics.Vector3 Position { get; set; }
    }

    /// <summary>
    /// Keeps its own Transform and Position next to the ones already inside Structure.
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
