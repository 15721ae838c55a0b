// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.RaycastResult): one UI raycast hit.
namespace UnityEngine.EventSystems;

public partial struct RaycastResult
{
    public GameObject? gameObject { get; set; }
    public BaseRaycaster? module { get; set; }
    public float distance { get; set; }
    public float index { get; set; }
    public int depth { get; set; }
    public int sortingLayer { get; set; }
    public int sortingOrder { get; set; }
    public Vector3 worldPosition { get; set; }
    public Vector3 worldNormal { get; set; }
    public Vector2 screenPosition { get; set; }
    public int displayIndex { get; set; }

    public bool isValid => module != null && gameObject != null;

    public void Clear() => this = default;
}
