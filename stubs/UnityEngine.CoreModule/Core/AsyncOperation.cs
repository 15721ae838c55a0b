// Stand-in for UnityEngine.CoreModule (UnityEngine.AsyncOperation): an engine operation; the stand-in finishes them at once.
namespace UnityEngine;

public partial class AsyncOperation : YieldInstruction
{
    public AsyncOperation(IntPtr pointer) : base(pointer)
    {
    }

    public AsyncOperation()
    {
    }

    public bool isDone { get; set; }

    public float progress { get; set; }

    public int priority { get; set; }

    public bool allowSceneActivation { get; set; } = true;

    public Il2CppSystem.Action<AsyncOperation>? completed { get; set; }

    internal static AsyncOperation Completed() => new() { isDone = true, progress = 1f };
}
