// Stand-in for SUI (SUI.MenuButtonRegistrationPolicy): only the members Dortelio calls.
namespace SUI;

/// <summary>The filter the host sets to decide which menu button ids SUI registers.</summary>
public static partial class MenuButtonRegistrationPolicy
{
    public static Func<string, bool>? Filter { get; private set; }

    public static void SetFilter(Func<string, bool> filter) => Filter = filter;
}
