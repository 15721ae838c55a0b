// Stand-in for UnityEngine.UI (UnityEngine.UI.GridLayoutGroup): a grid layout.
namespace UnityEngine.UI;

public partial class GridLayoutGroup : LayoutGroup
{
    public GridLayoutGroup(IntPtr pointer) : base(pointer)
    {
    }

    public GridLayoutGroup()
    {
    }

    public Vector2 cellSize { get; set; } = new(100f, 100f);

    public Vector2 spacing { get; set; }
}
