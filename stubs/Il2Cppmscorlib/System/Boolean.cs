// Stand-in for Il2Cppmscorlib (Il2CppSystem.Boolean): a bool as the runtime lays it out.
namespace Il2CppSystem;

public partial struct Boolean
{
    public bool m_value;

    public Object BoxIl2CppObject() => Object.Box(m_value);
}
