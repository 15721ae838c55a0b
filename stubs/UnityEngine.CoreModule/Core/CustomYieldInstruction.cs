// Stand-in for UnityEngine.CoreModule (UnityEngine.CustomYieldInstruction): waits while keepWaiting is true.
namespace UnityEngine;

public abstract partial class CustomYieldInstruction : Il2CppSystem.Collections.IEnumerator
{
    protected CustomYieldInstruction(IntPtr pointer) : base(pointer)
    {
    }

    protected CustomYieldInstruction()
    {
    }

    public abstract bool keepWaiting { get; }

    public override Il2CppSystem.Object? Current => null;

    public override bool MoveNext() => keepWaiting;

    public override void Reset()
    {
    }
}
