// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Injection.RegisterTypeOptions.LogSuccess): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

public partial class RegisterTypeOptions
{
    /// <summary>Logs the class once it is injected.</summary>
    public bool LogSuccess { get; init; }
}
