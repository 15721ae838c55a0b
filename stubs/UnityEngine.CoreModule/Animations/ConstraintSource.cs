// Stand-in for UnityEngine.AnimationModule (UnityEngine.Animations.ConstraintSource): one source of a constraint.
namespace UnityEngine.Animations;

public partial struct ConstraintSource
{
    public Transform? sourceTransform { get; set; }

    public float weight { get; set; }
}
