// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimatorStateInfo): the state a layer is in.
namespace UnityEngine;

public partial struct AnimatorStateInfo
{
    public int fullPathHash { get; set; }
    public int shortNameHash { get; set; }
    public int nameHash => shortNameHash;
    public float normalizedTime { get; set; }
    public float length { get; set; }
    public float speed { get; set; }
    public float speedMultiplier { get; set; }
    public int tagHash { get; set; }
    public bool loop { get; set; }

    public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash || Animator.StringToHash(name) == fullPathHash;

    public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash;
}
