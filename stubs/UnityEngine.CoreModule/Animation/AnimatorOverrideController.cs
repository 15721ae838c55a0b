// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimatorOverrideController): a controller with clips swapped.
namespace UnityEngine;

public partial class AnimatorOverrideController : RuntimeAnimatorController
{
    public AnimatorOverrideController(IntPtr pointer) : base(pointer)
    {
    }

    public AnimatorOverrideController()
    {
    }

    public AnimatorOverrideController(RuntimeAnimatorController controller)
    {
        runtimeAnimatorController = controller;
    }

    public RuntimeAnimatorController? runtimeAnimatorController { get; set; }
}
