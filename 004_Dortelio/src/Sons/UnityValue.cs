using System.Numerics;

namespace Dortelio.Sons;

/// <summary>
/// Copies of Unity values into System.Numerics values, taken when a request is built.
/// </summary>
internal static class UnityValue
{
    internal static Vector3 Vector3(UnityEngine.Vector3 value) => new(value.x, value.y, value.z);
}
