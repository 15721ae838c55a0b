// Stand-in for Il2Cppmscorlib (Il2CppSystem.MulticastDelegate): the base of the wrapped delegate types.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem;

public partial class MulticastDelegate : Delegate
{
    public MulticastDelegate(IntPtr pointer) : base(pointer)
    {
    }

    protected MulticastDelegate()
    {
    }

    /// <summary>The combined delegates, or null when this holds a single one (as the runtime keeps it).</summary>
    public Il2CppReferenceArray<Delegate>? delegates =>
        ManagedDelegate != null && ManagedDelegate.GetInvocationList().Length > 1 ? GetInvocationList() : null;
}
