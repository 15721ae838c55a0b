// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.Il2CppMethodInfo): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Runtime;

/// <summary>An opaque native method descriptor; read it through <see cref="UnityVersionHandler.Wrap(Il2CppMethodInfo*)"/>.</summary>
public partial struct Il2CppMethodInfo
{
}
