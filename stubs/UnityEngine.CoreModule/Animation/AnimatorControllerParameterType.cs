// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimatorControllerParameterType): kinds of parameter.
namespace UnityEngine;

public enum AnimatorControllerParameterType
{
    Float = 1,
    Int = 3,
    Bool = 4,
    Trigger = 9,
}
