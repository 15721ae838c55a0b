// Stand-in for UnityEngine.TextCoreFontEngineModule (UnityEngine.TextCore.GlyphRect): a glyph's rectangle in an atlas.
namespace UnityEngine.TextCore;

public partial struct GlyphRect
{
    public GlyphRect(int x, int y, int width, int height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public int x { get; set; }
    public int y { get; set; }
    public int width { get; set; }
    public int height { get; set; }
}
