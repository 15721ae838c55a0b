// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimationClip): an animation's length and settings.
namespace UnityEngine;

public sealed partial class AnimationClip : Object
{
    public AnimationClip(IntPtr pointer) : base(pointer)
    {
    }

    public AnimationClip()
    {
    }

    public float length { get; set; }

    public float frameRate { get; set; } = 60f;

    public bool legacy { get; set; }

    public bool isLooping { get; set; }

    public WrapMode wrapMode { get; set; }

    public bool humanMotion { get; set; }

    /// <summary>Poses the object at a time (no curves here; counts the calls).</summary>
    public int SampleCount { get; private set; }

    public void SampleAnimation(GameObject go, float time) => SampleCount++;
}
