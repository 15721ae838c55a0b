/*
 * Immutable value type describing an oriented box by its center, half extents and rotation, with
 * equality comparing all three.
 */
using UnityEngine;

namespace Dortelio.Sons;

public readonly record struct PlayerInteractionBox(
	Vector3 Center,
	Vector3 HalfExtents,
	Quaternion Rotation);
