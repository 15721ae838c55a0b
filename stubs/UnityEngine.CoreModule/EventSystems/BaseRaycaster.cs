// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.BaseRaycaster): finds what the pointer is over.
namespace UnityEngine.EventSystems;

public abstract partial class BaseRaycaster : UIBehaviour
{
    protected BaseRaycaster(IntPtr pointer) : base(pointer)
    {
    }

    protected BaseRaycaster()
    {
    }

    public virtual Camera? eventCamera => null;

    /// <summary>
    /// Zero in this stub and below; Unity gives int.MinValue.
    /// </summary>
    public virtual int sortOrderPriority => 0;

    public virtual int renderOrderPriority => 0;

    public abstract void Raycast(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> resultAppendList);
}
