// Stand-in for UnityEngine.CoreModule (UnityEngine.WaitForEndOfFrame): waits to the end of the frame.
namespace UnityEngine;

public sealed partial class WaitForEndOfFrame : YieldInstruction
{
    public WaitForEndOfFrame(IntPtr pointer) : base(pointer)
    {
    }

    public WaitForEndOfFrame()
    {
    }
}
