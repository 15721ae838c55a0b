// Stand-in for SUI (SUI.SUiElement): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

/// <summary>
/// A UI element built on its own GameObject. The layout calls record what was asked; children
/// added with Add are parented under Root.
/// </summary>
public partial class SUiElement
{
    public SUiElement(GameObject root)
    {
        Root = root;
    }

    public GameObject Root { get; }

    public EDockType DockType { get; protected set; }

    public AnchorType AnchorType { get; protected set; }

    public Vector2 SizeDelta { get; protected set; }

    public Vector2 Offset { get; protected set; }

    public Vector4 Margins { get; protected set; }

    public Vector2? PivotPoint { get; protected set; }

    public float? PreferredHeight { get; protected set; }

    public float? MinHeight { get; protected set; }

    public float? FlexibleHeight { get; protected set; }

    public void Add(SUiElement child)
    {
        child.Root.transform.SetParent(Root.transform, false);
    }
}

/// <summary>
/// The fluent layout calls, each returning the element itself.
/// </summary>
public partial class SUiElement<T> : SUiElement
{
    public SUiElement(GameObject root) : base(root)
    {
    }

    public T Dock(EDockType dock)
    {
        DockType = dock;
        return (T)(object)this;
    }

    public T Anchor(AnchorType anchor)
    {
        AnchorType = anchor;
        return (T)(object)this;
    }

    public T Size(float width, float height)
    {
        SizeDelta = new Vector2(width, height);
        return (T)(object)this;
    }

    public T Position(float? x, float? y)
    {
        Offset = new Vector2(x ?? Offset.x, y ?? Offset.y);
        return (T)(object)this;
    }

    public T Pivot(float? x, float? y)
    {
        PivotPoint = new Vector2(x ?? 0.5f, y ?? 0.5f);
        return (T)(object)this;
    }

    public T Margin(float left, float right, float top, float bottom)
    {
        Margins = new Vector4(left, right, top, bottom);
        return (T)(object)this;
    }

    public T PHeight(float height)
    {
        PreferredHeight = height;
        return (T)(object)this;
    }

    public T MHeight(float height)
    {
        MinHeight = height;
        return (T)(object)this;
    }

    public T FlexHeight(float height)
    {
        FlexibleHeight = height;
        return (T)(object)this;
    }

    public T Active(bool active)
    {
        Root.SetActive(active);
        return (T)(object)this;
    }
}
