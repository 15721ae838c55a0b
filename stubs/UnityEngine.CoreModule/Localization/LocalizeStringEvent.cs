// Stand-in for Unity.Localization (UnityEngine.Localization.Components.LocalizeStringEvent): a component that sets localized text.
namespace UnityEngine.Localization.Components;

public partial class LocalizeStringEvent : MonoBehaviour
{
    public LocalizeStringEvent(IntPtr pointer) : base(pointer)
    {
    }

    public LocalizeStringEvent()
    {
    }

    public void RefreshString()
    {
    }
}
