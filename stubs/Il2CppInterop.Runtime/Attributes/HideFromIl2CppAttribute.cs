// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Attributes;

/// <summary>Keeps a member of an injected type out of its native class.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event)]
public partial class HideFromIl2CppAttribute : Attribute
{
}
