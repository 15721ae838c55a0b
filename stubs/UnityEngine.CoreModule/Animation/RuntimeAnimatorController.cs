// Stand-in for UnityEngine.AnimationModule (UnityEngine.RuntimeAnimatorController): a controller's parameters, layers and clips.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class RuntimeAnimatorController : Object
{
    public RuntimeAnimatorController(IntPtr pointer) : base(pointer)
    {
    }

    public RuntimeAnimatorController()
    {
    }

    /// <summary>The controller's parameters (set up by whoever builds the controller).</summary>
    public List<AnimatorControllerParameter> Parameters { get; } = new();

    /// <summary>The controller's layer names, in index order.</summary>
    public List<string> Layers { get; } = new() { "Base Layer" };

    /// <summary>Hashes of the controller's states.</summary>
    public HashSet<int> States { get; } = new();

    public Il2CppReferenceArray<AnimationClip> animationClips { get; set; } = new(0);
}
