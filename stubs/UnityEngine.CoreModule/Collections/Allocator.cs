// Stand-in for UnityEngine.CoreModule (Unity.Collections.Allocator): native memory lifetimes.
namespace Unity.Collections;

public enum Allocator
{
    Invalid = 0,
    None = 1,
    Temp = 2,
    TempJob = 3,
    Persistent = 4,
}
