// Stand-in for UnityEngine.TextRenderingModule (UnityEngine.Font): a font asset.
namespace UnityEngine;

public sealed partial class Font : Object
{
    public Font(IntPtr pointer) : base(pointer)
    {
    }

    public Font()
    {
    }

    public Font(string name)
    {
        this.name = name;
    }

    public int fontSize { get; set; } = 16;

    public bool dynamic { get; set; } = true;

    public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname) { fontSize = size };
}
