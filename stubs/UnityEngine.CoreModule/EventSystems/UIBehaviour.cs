// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.UIBehaviour): the base of the UI components.
namespace UnityEngine.EventSystems;

public abstract partial class UIBehaviour : MonoBehaviour
{
    protected UIBehaviour(IntPtr pointer) : base(pointer)
    {
    }

    protected UIBehaviour()
    {
    }

    public virtual bool IsActive() => isActiveAndEnabled;

    public bool IsDestroyed() => !this;
}
