// Stand-in for Il2Cppmscorlib (Il2CppSystem.ValueType): the base of the wrapped (boxed) value types.
namespace Il2CppSystem;

public partial class ValueType : Object
{
    public ValueType(IntPtr pointer) : base(pointer)
    {
    }

    public ValueType()
    {
    }
}
