// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.Il2CppClass): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Runtime;

/// <summary>An opaque native class descriptor.</summary>
public partial struct Il2CppClass
{
}
