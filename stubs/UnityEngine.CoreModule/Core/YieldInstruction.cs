// Stand-in for UnityEngine.CoreModule (UnityEngine.YieldInstruction): something a coroutine waits on.
namespace UnityEngine;

public partial class YieldInstruction : Il2CppSystem.Object
{
    public YieldInstruction(IntPtr pointer) : base(pointer)
    {
    }

    public YieldInstruction()
    {
    }
}
