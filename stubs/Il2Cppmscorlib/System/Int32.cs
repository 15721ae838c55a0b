// Stand-in for Il2Cppmscorlib (Il2CppSystem.Int32): an int as the runtime lays it out.
namespace Il2CppSystem;

public partial struct Int32
{
    public int m_value;

    public Object BoxIl2CppObject() => Object.Box(m_value);
}
