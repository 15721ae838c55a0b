// Stand-in for UnityEngine.AnimationModule (UnityEngine.Avatar): a rig description.
namespace UnityEngine;

public partial class Avatar : Object
{
    public Avatar(IntPtr pointer) : base(pointer)
    {
    }

    public Avatar()
    {
    }

    public bool isValid { get; set; } = true;

    public bool isHuman { get; set; }
}
