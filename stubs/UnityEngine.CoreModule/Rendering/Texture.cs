// Stand-in for UnityEngine.CoreModule (UnityEngine.Texture): an image's size and sampling settings.
namespace UnityEngine;

public partial class Texture : Object
{
    public Texture(IntPtr pointer) : base(pointer)
    {
    }

    public Texture()
    {
    }

    public virtual int width { get; set; }

    public virtual int height { get; set; }

    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

    public TextureWrapMode wrapMode { get; set; }

    public int anisoLevel { get; set; } = 1;
}
