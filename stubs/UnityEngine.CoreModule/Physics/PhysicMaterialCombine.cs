// Stand-in for UnityEngine.PhysicsModule (UnityEngine.PhysicMaterialCombine): how two materials combine.
namespace UnityEngine;

public enum PhysicMaterialCombine
{
    Average = 0,
    Multiply = 1,
    Minimum = 2,
    Maximum = 3,
}
