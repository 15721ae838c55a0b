// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimatorCullingMode): what an off-screen Animator does.
namespace UnityEngine;

public enum AnimatorCullingMode
{
    AlwaysAnimate = 0,
    CullUpdateTransforms = 1,
    CullCompletely = 2,
}
