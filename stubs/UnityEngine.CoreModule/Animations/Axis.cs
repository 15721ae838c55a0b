// Stand-in for UnityEngine.AnimationModule (UnityEngine.Animations.Axis): constrained axes.
namespace UnityEngine.Animations;

[Flags]
public enum Axis
{
    None = 0,
    X = 1,
    Y = 2,
    Z = 4,
}
