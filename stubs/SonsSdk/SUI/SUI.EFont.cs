// Stand-in for SUI (SUI.SUI.EFont): only the members Dortelio calls.
namespace SUI;

public static partial class SUI
{
    /// <summary>The fonts SUI labels can be set in.</summary>
    public enum EFont
    {
        LiberationSans,
        Light,
        MouldyCheeseRegular
    }
}
