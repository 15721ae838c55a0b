// Stand-in for UnityEngine.CoreModule (UnityEngine.WaitForSecondsRealtime): waits a span of real time.
namespace UnityEngine;

public partial class WaitForSecondsRealtime : CustomYieldInstruction
{
    private double _until = -1;

    public WaitForSecondsRealtime(IntPtr pointer) : base(pointer)
    {
    }

    public WaitForSecondsRealtime(float time)
    {
        waitTime = time;
    }

    public float waitTime { get; set; }

    public override bool keepWaiting
    {
        get
        {
            if (_until < 0) _until = Time.realtimeSinceStartupAsDouble + waitTime;
            if (Time.realtimeSinceStartupAsDouble < _until) return true;
            _until = -1;
            return false;
        }
    }
}
