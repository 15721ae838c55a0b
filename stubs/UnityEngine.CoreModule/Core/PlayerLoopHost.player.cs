// Stand-in for UnityEngine.CoreModule (the engine's player loop): the player helper's members.
namespace UnityEngine;

public static partial class PlayerLoopHost
{
    /// <summary>True while any Invoke of the owner is still scheduled.</summary>
    internal static bool IsInvoking(MonoBehaviour owner)
    {
        lock (Gate) return Timers.Any(t => ReferenceEquals(t.Owner, owner));
    }
}
