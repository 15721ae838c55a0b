// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.EventSystem): the UI's selection and the current event system.
namespace UnityEngine.EventSystems;

public partial class EventSystem : UIBehaviour
{
    private static EventSystem? _current;

    public EventSystem(IntPtr pointer) : base(pointer)
    {
    }

    public EventSystem()
    {
    }

    /// <summary>The event system in use: the one set, else the first enabled one.</summary>
    public static EventSystem? current
    {
        get => _current != null && _current ? _current : LiveOf<EventSystem>(typeof(EventSystem)).FirstOrDefault(e => e.isActiveAndEnabled);
        set => _current = value;
    }

    public GameObject? currentSelectedGameObject { get; private set; }

    public GameObject? firstSelectedGameObject { get; set; }

    public bool sendNavigationEvents { get; set; } = true;

    public int pixelDragThreshold { get; set; } = 10;

    public bool alreadySelecting { get; private set; }

    public BaseInputModule? currentInputModule => GetComponent<BaseInputModule>();

    public bool isFocused => Application.isFocused;

    /// <summary>
    /// Sends no select or deselect events, unlike Unity.
    /// </summary>
    public void SetSelectedGameObject(GameObject? selected)
    {
        alreadySelecting = true;
        currentSelectedGameObject = selected;
        alreadySelecting = false;
    }

    public void SetSelectedGameObject(GameObject? selected, BaseEventData? pointer) => SetSelectedGameObject(selected);

    /// <summary>True when the pointer is over a raycast-target graphic of any raycaster.</summary>
    public bool IsPointerOverGameObject()
    {
        var results = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, results);
        return results.Count > 0;
    }

    /// <summary>
    /// Ignores pointerId here; Unity checks that pointer's own data.
    /// </summary>
    public bool IsPointerOverGameObject(int pointerId) => IsPointerOverGameObject();

    public void RaycastAll(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> raycastResults)
    {
        raycastResults.Clear();
        foreach (var raycaster in LiveOf<BaseRaycaster>(typeof(BaseRaycaster)).Where(r => r.isActiveAndEnabled))
            raycaster.Raycast(eventData, raycastResults);
    }
}
