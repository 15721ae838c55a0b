// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUIContent): a control's text, image and tooltip.
namespace UnityEngine;

public partial class GUIContent : Il2CppSystem.Object
{
    public GUIContent(IntPtr pointer) : base(pointer)
    {
    }

    public GUIContent()
    {
    }

    public GUIContent(string? text)
    {
        this.text = text ?? string.Empty;
    }

    public GUIContent(string? text, string? tooltip) : this(text)
    {
        this.tooltip = tooltip ?? string.Empty;
    }

    public GUIContent(Texture? image)
    {
        this.image = image;
    }

    /// <summary>
    /// New on each read; Unity shares one instance.
    /// </summary>
    public static GUIContent none => new(string.Empty);

    public string text { get; set; } = string.Empty;

    public string tooltip { get; set; } = string.Empty;

    public Texture? image { get; set; }
}
