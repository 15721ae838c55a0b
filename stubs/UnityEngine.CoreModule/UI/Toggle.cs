// Stand-in for UnityEngine.UI (UnityEngine.UI.Toggle): an on/off switch.
namespace UnityEngine.UI;

public partial class Toggle : Selectable
{
    private bool _isOn;

    public Toggle(IntPtr pointer) : base(pointer)
    {
    }

    public Toggle()
    {
    }

    public partial class ToggleEvent : Events.UnityEvent<bool>
    {
        public ToggleEvent(IntPtr pointer) : base(pointer)
        {
        }

        public ToggleEvent()
        {
        }
    }

    public ToggleEvent onValueChanged { get; set; } = new();

    public Graphic? graphic { get; set; }

    public bool isOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value) return;
            _isOn = value;
            onValueChanged.Invoke(value);
        }
    }

    public void SetIsOnWithoutNotify(bool value) => _isOn = value;
}
