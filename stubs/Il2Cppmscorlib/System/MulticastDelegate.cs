// Stand-in for Il2Cppmscorlib (Il2CppSystem.MulticastDelegate): the base of the wrapped delegate types.
namespace Il2CppSystem;

public partial class MulticastDelegate : Delegate
{
    public MulticastDelegate(IntPtr pointer) : base(pointer)
    {
    }

    protected MulticastDelegate()
    {
    }
}
