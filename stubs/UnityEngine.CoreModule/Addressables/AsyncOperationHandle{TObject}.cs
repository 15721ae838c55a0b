// Stand-in for Unity.ResourceManager (UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject>): a handle on a load operation (a class, as the interop makes non-blittable structs).
namespace UnityEngine.ResourceManagement.AsyncOperations;

public partial class AsyncOperationHandle<TObject> : Il2CppSystem.ValueType
{
    public AsyncOperationHandle(IntPtr pointer) : base(pointer)
    {
    }

    public AsyncOperationHandle()
    {
    }

    internal AsyncOperationHandle(AsyncOperationBase<TObject> operation)
    {
        m_InternalOp = operation;
        m_Version = operation.m_Version;
    }

    public AsyncOperationBase<TObject>? m_InternalOp;

    public int m_Version;

    public TObject Result => m_InternalOp != null ? m_InternalOp.Result : default!;

    public AsyncOperationStatus Status => m_InternalOp?.Status ?? AsyncOperationStatus.None;

    public bool IsDone => m_InternalOp?.IsDone ?? false;

    public float PercentComplete => IsDone ? 1f : 0f;

    public Exception? OperationException => m_InternalOp?.OperationException;

    public string DebugName { get; set; } = string.Empty;

    /// <summary>Valid while the operation lives at the version the handle was made for.</summary>
    public bool IsValid() => m_InternalOp != null && m_InternalOp.m_referenceCount > 0 && m_InternalOp.m_Version == m_Version;

    public TObject WaitForCompletion() => Result;
}
