// Stand-in for SUI (SUI.SUiElement: parenting, removal, layout widths, backgrounds and tooltips): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

public partial class SUiElement
{
    public RectTransform RectTransform =>
        Root.transform as RectTransform ?? Root.AddComponent<RectTransform>();

    public float? PreferredWidth { get; protected set; }

    public float? FlexibleWidth { get; protected set; }

    /// <summary>Null when the element is not of that kind.</summary>
    public T? As<T>() where T : SUiElement => this as T;

    public void SetParent(Transform? parent) => Root.transform.SetParent(parent, false);

    public void SetParent(SUiElement parent) => SetParent(parent.Root.transform);

    /// <summary>Destroys the element's object.</summary>
    public void Remove() => UnityEngine.Object.Destroy(Root);

    /// <summary>The image the element's background is drawn on, added on first use.</summary>
    protected Image BackgroundImage => Root.GetComponent<Image>() ?? Root.AddComponent<Image>();
}

public partial class SUiElement<T>
{
    public T Name(string name)
    {
        Root.name = name;
        return (T)(object)this;
    }

    public T PWidth(float width)
    {
        PreferredWidth = width;
        return (T)(object)this;
    }

    public T FlexWidth(float width)
    {
        FlexibleWidth = width;
        return (T)(object)this;
    }

    /// <summary>Puts a tooltip on the element: the tooltip driver shows it while the pointer is over it.</summary>
    public T Tooltip(string text)
    {
        var info = Root.GetComponent<TooltipInfo>() ?? Root.AddComponent<TooltipInfo>();
        info.Text = text;
        return (T)(object)this;
    }

    public T Background(Color color)
    {
        BackgroundImage.color = color;
        return (T)(object)this;
    }

    public T Background(SUI.BackgroundDefinition background)
    {
        background.ApplyTo(BackgroundImage);
        return (T)(object)this;
    }

    /// <summary>Tints the background with a hex colour, keeping its sprite.</summary>
    public T Background(string hexColor)
    {
        BackgroundImage.color = SUI.ColorFromString(hexColor);
        return (T)(object)this;
    }

    public T Material(Material? material)
    {
        BackgroundImage.material = material;
        return (T)(object)this;
    }

    /// <summary>The background sprite's pixels-per-unit multiplier.</summary>
    public T Ppu(float multiplier)
    {
        BackgroundImage.pixelsPerUnitMultiplier = multiplier;
        return (T)(object)this;
    }

    /// <summary>Adds a child and returns the element, for chaining.</summary>
    public new T Add(SUiElement child)
    {
        base.Add(child);
        return (T)(object)this;
    }

    /// <summary>container - child: adds the child to the container and returns the container.</summary>
    public static T operator -(SUiElement<T> parent, SUiElement child) => parent.Add(child);
}
