// Stand-in for UnityEngine.CoreModule (UnityEngine.WaitForFixedUpdate): waits for the next physics step.
namespace UnityEngine;

public sealed partial class WaitForFixedUpdate : YieldInstruction
{
    public WaitForFixedUpdate(IntPtr pointer) : base(pointer)
    {
    }

    public WaitForFixedUpdate()
    {
    }
}
