// Stand-in for Assembly-CSharp (Vector3S): a saved vector's components, made from a Unity vector.
#nullable disable
public partial class Vector3S
{
    public float x;
    public float y;
    public float z;

    public static explicit operator global::Vector3S(global::UnityEngine.Vector3 value) =>
        new global::Vector3S { x = value.x, y = value.y, z = value.z };
}
