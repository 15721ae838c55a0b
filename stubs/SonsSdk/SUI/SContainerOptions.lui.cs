// Stand-in for SUI (SUI.SContainerOptions: layout direction and padding): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

public partial class SContainerOptions
{
    /// <summary>
    /// Lays the children out in a row with this spacing. The alignment is two letters, vertical
    /// then horizontal: T/C/B and S(tart)/C(entre)/E(nd), e.g. "CE" is middle right.
    /// </summary>
    public SContainerOptions Horizontal(float spacing = 0f, string alignment = "CS")
    {
        var layout = Root.GetComponent<HorizontalLayoutGroup>() ?? Root.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = Alignment(alignment);
        return this;
    }

    public SContainerOptions Padding(float left, float right, float top, float bottom)
    {
        var layout = Root.GetComponent<LayoutGroup>();
        if (layout != null)
            layout.padding = new RectOffset((int)left, (int)right, (int)top, (int)bottom);
        PaddingInsets = new Vector4(left, right, top, bottom);
        return this;
    }

    public Vector4 PaddingInsets { get; private set; }

    private static TextAnchor Alignment(string code)
    {
        var vertical = code.Length > 0 ? char.ToUpperInvariant(code[0]) : 'C';
        var horizontal = code.Length > 1 ? char.ToUpperInvariant(code[1]) : 'S';
        var row = vertical switch { 'T' => 0, 'B' => 2, _ => 1 };
        var column = horizontal switch { 'C' => 1, 'E' => 2, _ => 0 };
        return (TextAnchor)(row * 3 + column);
    }
}
