// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.BaseEventData): data of a UI event.
namespace UnityEngine.EventSystems;

public partial class BaseEventData : Il2CppSystem.Object
{
    public BaseEventData(IntPtr pointer) : base(pointer)
    {
    }

    public BaseEventData(EventSystem? eventSystem)
    {
        EventSystem = eventSystem;
    }

    internal EventSystem? EventSystem { get; }

    public bool used { get; private set; }

    public GameObject? selectedObject
    {
        get => EventSystem?.currentSelectedGameObject;
        set => EventSystem?.SetSelectedGameObject(value);
    }

    public void Use() => used = true;

    public void Reset() => used = false;
}
