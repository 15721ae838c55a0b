// Stand-in for UnityEngine.CoreModule (UnityEngine.WaitUntil): waits until a condition holds.
namespace UnityEngine;

public sealed partial class WaitUntil : CustomYieldInstruction
{
    private readonly Il2CppSystem.Func<bool>? _predicate;

    public WaitUntil(IntPtr pointer) : base(pointer)
    {
    }

    public WaitUntil(Il2CppSystem.Func<bool> predicate)
    {
        _predicate = predicate;
    }

    public override bool keepWaiting => _predicate != null && !_predicate.Invoke();
}
