// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.Il2CppTypeStruct): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Runtime;

/// <summary>An opaque native type descriptor; read it through <see cref="UnityVersionHandler.Wrap(Il2CppTypeStruct*)"/>.</summary>
public partial struct Il2CppTypeStruct
{
}
