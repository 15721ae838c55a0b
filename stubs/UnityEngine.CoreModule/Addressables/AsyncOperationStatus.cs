// Stand-in for Unity.ResourceManager (UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus): how an operation ended.
namespace UnityEngine.ResourceManagement.AsyncOperations;

public enum AsyncOperationStatus
{
    None = 0,
    Succeeded = 1,
    Failed = 2,
}
