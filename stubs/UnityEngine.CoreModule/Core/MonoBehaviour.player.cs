// Stand-in for UnityEngine.CoreModule (UnityEngine.MonoBehaviour): the player helper's members.
namespace UnityEngine;

public partial class MonoBehaviour
{
    public bool IsInvoking() => PlayerLoopHost.IsInvoking(this);
}
