// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.PointerInputModule): an input module for pointers.
namespace UnityEngine.EventSystems;

public abstract partial class PointerInputModule : BaseInputModule
{
    protected PointerInputModule(IntPtr pointer) : base(pointer)
    {
    }

    protected PointerInputModule()
    {
    }
}
