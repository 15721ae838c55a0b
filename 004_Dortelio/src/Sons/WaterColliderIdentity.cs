/*
 * An immutable record that describes one collider by its network, prefab and scene identifiers,
 * its flags, its transform and its shape sizes, with value equality over every member.
 */
using System.Numerics;

namespace Dortelio.Sons;

public sealed record WaterColliderIdentity(
    WaterColliderIdentityKind Kind,
    ulong NetworkId,
    int PrefabId,
    int StateTypeId,
    string ScenePath,
    string HierarchyPath,
    int Shape,
    int Layer,
    string Tag,
    bool Enabled,
    bool Active,
    bool IsTrigger,
    bool IsOcean,
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Scale,
    Vector3 Center,
    Vector3 Size,
    float Radius,
    float Height,
    int Direction)
{
    /// <summary>
    /// Settable only in an initializer or a with-expression, and still part of record equality.
    /// </summary>
    public string Route { get; init; }
    public int ComponentIndex { get; init; }
    public string GeometryDigest { get; init; }
}
