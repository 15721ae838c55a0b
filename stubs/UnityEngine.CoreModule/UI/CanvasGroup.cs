// Stand-in for UnityEngine.UIModule (UnityEngine.CanvasGroup): alpha and interaction of a UI subtree.
namespace UnityEngine;

public sealed partial class CanvasGroup : Behaviour
{
    public CanvasGroup(IntPtr pointer) : base(pointer)
    {
    }

    public CanvasGroup()
    {
    }

    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
    public bool ignoreParentGroups { get; set; }
}
