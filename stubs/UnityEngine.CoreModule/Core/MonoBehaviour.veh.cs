// Stand-in for UnityEngine.CoreModule (UnityEngine.MonoBehaviour): whether any Invoke is pending on the script.
namespace UnityEngine;

public partial class MonoBehaviour
{
    public bool IsInvoking() => PlayerLoopHost.IsInvokingAny(this);
}
