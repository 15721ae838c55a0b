// Stand-in for UnityEngine.PhysicsModule (UnityEngine.PhysicMaterial): friction and bounce of a collider.
namespace UnityEngine;

public partial class PhysicMaterial : Object
{
    public PhysicMaterial(IntPtr pointer) : base(pointer)
    {
    }

    public PhysicMaterial()
    {
    }

    public PhysicMaterial(string name)
    {
        this.name = name;
    }

    public float dynamicFriction { get; set; } = 0.6f;

    public float staticFriction { get; set; } = 0.6f;

    public float bounciness { get; set; }

    public PhysicMaterialCombine frictionCombine { get; set; }

    public PhysicMaterialCombine bounceCombine { get; set; }
}
