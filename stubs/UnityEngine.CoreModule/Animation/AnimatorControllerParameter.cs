// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimatorControllerParameter): one controller parameter.
namespace UnityEngine;

public partial class AnimatorControllerParameter : Il2CppSystem.Object
{
    public AnimatorControllerParameter(IntPtr pointer) : base(pointer)
    {
    }

    public AnimatorControllerParameter()
    {
    }

    private string _name = string.Empty;

    public string name
    {
        get => _name;
        set => _name = value ?? string.Empty;
    }

    public int nameHash => Animator.StringToHash(_name);

    public AnimatorControllerParameterType type { get; set; }

    public float defaultFloat { get; set; }

    public int defaultInt { get; set; }

    public bool defaultBool { get; set; }
}
