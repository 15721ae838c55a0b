// Stand-in for SUI (SUI.EDockType): only the members Dortelio calls.
namespace SUI;

public enum EDockType
{
    Fill,
    Top,
    Bottom,
    Left,
    Right,
    TopLeft,
    TopMiddle,
    TopRight,
    Middle,
    BottomLeft,
    BottomMiddle,
    BottomRight
}
