// Stand-in for UnityEngine.CoreModule (UnityEngine.WaitForSeconds): waits a span of scaled time.
namespace UnityEngine;

public sealed partial class WaitForSeconds : YieldInstruction
{
    public WaitForSeconds(IntPtr pointer) : base(pointer)
    {
    }

    public WaitForSeconds(float seconds)
    {
        m_Seconds = seconds;
    }

    public float m_Seconds;
}
