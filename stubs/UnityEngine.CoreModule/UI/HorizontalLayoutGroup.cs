// Stand-in for UnityEngine.UI (UnityEngine.UI.HorizontalLayoutGroup): a row layout.
namespace UnityEngine.UI;

public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
{
    public HorizontalLayoutGroup(IntPtr pointer) : base(pointer)
    {
    }

    public HorizontalLayoutGroup()
    {
    }
}
