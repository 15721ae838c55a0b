// Stand-in for UnityEngine.UI (UnityEngine.UI.Navigation): how keyboard/gamepad navigation leaves a selectable.
namespace UnityEngine.UI;

public partial struct Navigation
{
    [Flags]
    public enum Mode
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
        Automatic = 3,
        Explicit = 4,
    }

    public Mode mode { get; set; }
    public bool wrapAround { get; set; }
    public Selectable? selectOnUp { get; set; }
    public Selectable? selectOnDown { get; set; }
    public Selectable? selectOnLeft { get; set; }
    public Selectable? selectOnRight { get; set; }

    public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
}
