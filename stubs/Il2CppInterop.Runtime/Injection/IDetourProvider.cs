// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Injection.IDetourProvider): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

public partial interface IDetourProvider
{
    IDetour Create<TDelegate>(nint original, TDelegate target) where TDelegate : Delegate;
}
