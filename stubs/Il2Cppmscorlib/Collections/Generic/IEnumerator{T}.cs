// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.IEnumerator<T>): a wrapped enumerator (a class, as the interop makes interfaces).
namespace Il2CppSystem.Collections.Generic;

public partial class IEnumerator<T> : IEnumerator
{
    private readonly System.Collections.Generic.IEnumerator<T>? _typed;

    public IEnumerator(IntPtr pointer) : base(pointer)
    {
    }

    public IEnumerator(System.Collections.Generic.IEnumerator<T> managed) : base(managed)
    {
        _typed = managed;
    }

    public new T Current => _typed != null ? _typed.Current : default!;
}
