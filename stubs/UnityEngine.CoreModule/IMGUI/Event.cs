// Stand-in for UnityEngine.IMGUIModule (UnityEngine.Event): the current GUI event, which the host sets.
namespace UnityEngine;

public sealed partial class Event : Il2CppSystem.Object
{
    public Event(IntPtr pointer) : base(pointer)
    {
    }

    public Event()
    {
    }

    public Event(Event other)
    {
        type = other.type;
        keyCode = other.keyCode;
        mousePosition = other.mousePosition;
        button = other.button;
        character = other.character;
        modifiers = other.modifiers;
    }

    public static Event? current { get; set; } = new() { type = EventType.Layout };

    public EventType type { get; set; }

    /// <summary>
    /// Follows type, so Use() changes it too; Unity's rawType keeps the type from before Use.
    /// </summary>
    public EventType rawType => type;

    public KeyCode keyCode { get; set; }

    public char character { get; set; }

    public Vector2 mousePosition { get; set; }

    public Vector2 delta { get; set; }

    public int button { get; set; }

    public int clickCount { get; set; }

    public EventModifiers modifiers { get; set; }

    public bool shift => (modifiers & EventModifiers.Shift) != 0;

    public bool control => (modifiers & EventModifiers.Control) != 0;

    public bool alt => (modifiers & EventModifiers.Alt) != 0;

    public bool isKey => type is EventType.KeyDown or EventType.KeyUp;

    public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.MouseMove;

    public string commandName { get; set; } = string.Empty;

    public void Use() => type = EventType.Used;

    public static Event KeyboardEvent(string key) =>
        new() { type = EventType.KeyDown, keyCode = Enum.TryParse<KeyCode>(key, true, out var code) ? code : KeyCode.None };
}
