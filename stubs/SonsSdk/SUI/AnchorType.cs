// Stand-in for SUI (SUI.AnchorType): only the members Dortelio calls.
namespace SUI;

public enum AnchorType
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    Middle,
    BottomLeft,
    BottomCenter,
    BottomRight,
    Fill
}
