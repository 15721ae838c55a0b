// Stand-in for UnityEngine.UI (UnityEngine.UI.Selectable): a UI element that can be selected and interacted with.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class Selectable : UIBehaviour
{
    public Selectable(IntPtr pointer) : base(pointer)
    {
    }

    public Selectable()
    {
    }

    public enum Transition
    {
        None = 0,
        ColorTint = 1,
        SpriteSwap = 2,
        Animation = 3,
    }

    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Selectable> allSelectablesArray =>
        new EngineArray<Selectable>(LiveOf<Selectable>(typeof(Selectable)).Where(s => s.isActiveAndEnabled));

    public bool interactable { get; set; } = true;
    public Navigation navigation { get; set; } = Navigation.defaultNavigation;
    public Transition transition { get; set; } = Transition.ColorTint;
    public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    public Graphic? targetGraphic { get; set; }

    public Image? image
    {
        get => targetGraphic as Image;
        set => targetGraphic = value;
    }

    public bool IsInteractable()
    {
        for (var t = transform; t != null; t = t.parent)
        {
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && !group.interactable) return false;
            if (group != null && group.ignoreParentGroups) break;
        }

        return interactable;
    }

    public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);

    /// <summary>
    /// Returns selectOnUp whatever the mode; Unity uses it only in Explicit mode, otherwise
    /// searching nearby.
    /// </summary>
    public Selectable? FindSelectableOnUp() => navigation.selectOnUp;

    public Selectable? FindSelectableOnDown() => navigation.selectOnDown;

    public Selectable? FindSelectableOnLeft() => navigation.selectOnLeft;

    public Selectable? FindSelectableOnRight() => navigation.selectOnRight;
}
