// Stand-in for Il2Cppmscorlib (Il2CppSystem.Single): a float as the runtime lays it out.
namespace Il2CppSystem;

public partial struct Single
{
    public float m_value;

    public Object BoxIl2CppObject() => Object.Box(m_value);
}
