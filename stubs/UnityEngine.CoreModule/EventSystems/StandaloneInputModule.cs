// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.StandaloneInputModule): the mouse and keyboard input module.
namespace UnityEngine.EventSystems;

public partial class StandaloneInputModule : PointerInputModule
{
    /// <summary>
    /// Processes no input in this stub, unlike Unity.
    /// </summary>
    public StandaloneInputModule(IntPtr pointer) : base(pointer)
    {
    }

    public StandaloneInputModule()
    {
    }

    public string horizontalAxis { get; set; } = "Horizontal";
    public string verticalAxis { get; set; } = "Vertical";
    public string submitButton { get; set; } = "Submit";
    public string cancelButton { get; set; } = "Cancel";
    public float inputActionsPerSecond { get; set; } = 10f;
    public float repeatDelay { get; set; } = 0.5f;
}
