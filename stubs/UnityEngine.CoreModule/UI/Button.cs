// Stand-in for UnityEngine.UI (UnityEngine.UI.Button): a clickable button.
namespace UnityEngine.UI;

public partial class Button : Selectable
{
    public Button(IntPtr pointer) : base(pointer)
    {
    }

    public Button()
    {
    }

    public partial class ButtonClickedEvent : Events.UnityEvent
    {
        public ButtonClickedEvent(IntPtr pointer) : base(pointer)
        {
        }

        public ButtonClickedEvent()
        {
        }
    }

    public ButtonClickedEvent onClick { get; set; } = new();

    /// <summary>A click (what the engine's submit or pointer click does): runs onClick when interactable.</summary>
    public void Press()
    {
        if (IsActive() && IsInteractable()) onClick.Invoke();
    }
}
