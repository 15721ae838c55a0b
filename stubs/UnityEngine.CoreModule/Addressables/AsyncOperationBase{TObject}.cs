// Stand-in for Unity.ResourceManager (UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationBase<TObject>): a load operation's state, result and reference count.
namespace UnityEngine.ResourceManagement.AsyncOperations;

public partial class AsyncOperationBase<TObject> : Il2CppSystem.Object
{
    public AsyncOperationBase(IntPtr pointer) : base(pointer)
    {
        _Result_k__BackingField = default!;
    }

    public AsyncOperationBase()
    {
        _Result_k__BackingField = default!;
    }

    internal AsyncOperationBase(TObject result, Exception? failure)
    {
        _Result_k__BackingField = result;
        m_Error = failure;
        m_Status = failure == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        IsDone = true;
        m_referenceCount = 1;
    }

    public TObject _Result_k__BackingField;

    public AsyncOperationStatus m_Status;

    public int m_Version;

    public int m_referenceCount;

    internal Exception? m_Error;

    public TObject Result => _Result_k__BackingField;

    public AsyncOperationStatus Status => m_Status;

    public bool IsDone { get; }

    public Exception? OperationException => m_Error;

    /// <summary>Drops one reference; at zero the operation is spent and its version moves on.</summary>
    internal void Release()
    {
        if (m_referenceCount <= 0) return;
        if (--m_referenceCount == 0) m_Version++;
    }
}
