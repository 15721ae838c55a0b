// Stand-in for Unity.ResourceManager (UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject>): a load's state and result (a class, as the interop makes non-blittable structs).
namespace UnityEngine.ResourceManagement.AsyncOperations;

public partial class AsyncOperationHandle<TObject> : Il2CppSystem.ValueType
{
    private bool _valid = true;

    public AsyncOperationHandle(IntPtr pointer) : base(pointer)
    {
        Result = default!;
    }

    public AsyncOperationHandle()
    {
        Result = default!;
    }

    internal AsyncOperationHandle(TObject result, Exception? failure)
    {
        Result = result;
        OperationException = failure;
        Status = failure == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        IsDone = true;
    }

    public TObject Result { get; }

    public AsyncOperationStatus Status { get; }

    public bool IsDone { get; }

    public float PercentComplete => IsDone ? 1f : 0f;

    public Exception? OperationException { get; }

    public string DebugName { get; set; } = string.Empty;

    public bool IsValid() => _valid;

    public TObject WaitForCompletion() => Result;

    internal void Invalidate() => _valid = false;
}
