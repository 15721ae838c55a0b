/*
 * Immutable value grouping a layer number, two interaction boxes and a pivot point.
 */
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Record equality compares both nested boxes field by field.
/// </summary>
public readonly record struct PlayerInteractionProfile(
	int TargetLayer,
	PlayerInteractionBox FirstBox,
	PlayerInteractionBox SecondBox,
	Vector3 DistancePivot);
