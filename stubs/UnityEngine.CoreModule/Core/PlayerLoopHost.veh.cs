// Stand-in for UnityEngine.CoreModule (the host's player loop): pending invokes of one script, whatever their method.
namespace UnityEngine;

public static partial class PlayerLoopHost
{
    internal static bool IsInvokingAny(MonoBehaviour owner)
    {
        lock (Gate) return Timers.Any(t => ReferenceEquals(t.Owner, owner));
    }
}
