// Stand-in for UnityEngine.UI (UnityEngine.UI.VerticalLayoutGroup): a column layout.
namespace UnityEngine.UI;

public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
{
    public VerticalLayoutGroup(IntPtr pointer) : base(pointer)
    {
    }

    public VerticalLayoutGroup()
    {
    }
}
