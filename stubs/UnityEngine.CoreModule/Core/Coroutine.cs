// Stand-in for UnityEngine.CoreModule (UnityEngine.Coroutine): a running coroutine, stepped by PlayerLoopHost.
namespace UnityEngine;

public sealed partial class Coroutine : YieldInstruction
{
    public Coroutine(IntPtr pointer) : base(pointer)
    {
        Owner = null!;
    }

    internal Coroutine(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator routine)
    {
        Owner = owner;
        Routine = routine;
        Stack.Push(routine);
    }

    internal MonoBehaviour Owner { get; }

    internal Il2CppSystem.Collections.IEnumerator? Routine { get; }

    internal Stack<Il2CppSystem.Collections.IEnumerator> Stack { get; } = new();

    internal object? Waiting { get; set; }

    internal double WaitUntil { get; set; }

    internal int WaitFrame { get; set; }

    /// <summary>The method a coroutine started by name runs (StopCoroutine(name) finds it by this).</summary>
    internal string? MethodName { get; set; }

    /// <summary>True once the routine ran to its end or was stopped.</summary>
    public bool Finished { get; internal set; }
}
