// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.BaseInput): the input the UI reads (the legacy Input).
namespace UnityEngine.EventSystems;

public partial class BaseInput : UIBehaviour
{
    public BaseInput(IntPtr pointer) : base(pointer)
    {
    }

    public BaseInput()
    {
    }

    public virtual Vector2 mousePosition => Input.mousePosition;

    public virtual Vector2 mouseScrollDelta => Input.mouseScrollDelta;

    public virtual bool mousePresent => Input.mousePresent;

    /// <summary>
    /// Always empty in this stub; Unity returns Input.compositionString.
    /// </summary>
    public virtual string compositionString => string.Empty;

    public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);

    public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    public virtual float GetAxisRaw(string axisName) => Input.GetAxisRaw(axisName);

    public virtual bool GetButtonDown(string buttonName) => Input.GetButtonDown(buttonName);
}
