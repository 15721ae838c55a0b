// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimatorUpdateMode): when an Animator updates.
namespace UnityEngine;

public enum AnimatorUpdateMode
{
    Normal = 0,
    AnimatePhysics = 1,
    UnscaledTime = 2,
}
