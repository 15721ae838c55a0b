/*
 * Declares immutable value-equality records that PlayerPreservation uses to hold captured
 * transform poses, transform-to-Bolt-property bindings, item tokens, and Animator parameter and
 * layer values.
 */
namespace Dortelio.Sons;

using Bolt;
using UnityEngine;

public static partial class PlayerPreservation
{
    private sealed record TransformData(PoseData? Simulate, PoseData? Render, byte[] Schema);

    /// <summary>
    /// Only the root Transform and Bolt transform property are non-nullable; either child transform
    /// and the NetworkTransform may be absent.
    /// </summary>
    private sealed record TransformBinding(Transform Root, Transform? Simulate, Transform? Render,
        NetworkProperty_Transform Property, NetworkTransform? Network, nint Storage);

    private sealed record ItemTokenData(int ItemId, string? Modules);

    /// <summary>
    /// DefaultValue and Value are ints whatever the parameter Kind.
    /// </summary>
    private sealed record AnimationParameter(string Name, int Hash, AnimatorControllerParameterType Kind,
        int DefaultValue, bool Curve, int Value);

    private sealed partial record AnimationLayer(string Name, int State, int ShortName, int Tag, bool Loop, float Time,
        float Weight, float Length, float Speed, float Multiplier);
}
