// Stand-in for UnityEngine.CoreModule (UnityEngine.RenderTexture): a render target's size and format.
namespace UnityEngine;

public partial class RenderTexture : Texture
{
    public RenderTexture(IntPtr pointer) : base(pointer)
    {
    }

    public RenderTexture(int width, int height, int depth)
        : this(width, height, depth, RenderTextureFormat.Default)
    {
    }

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
        this.width = width;
        this.height = height;
        this.depth = depth;
        this.format = format;
    }

    /// <summary>
    /// This stub ignores readWrite.
    /// </summary>
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        : this(width, height, depth, format)
    {
    }

    public static RenderTexture? active { get; set; }

    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }
    public int antiAliasing { get; set; } = 1;
    public bool useMipMap { get; set; }
    public bool autoGenerateMips { get; set; } = true;
    public bool enableRandomWrite { get; set; }

    private bool _created;

    public bool Create() => _created = true;

    public bool IsCreated() => _created;

    public void Release() => _created = false;

    /// <summary>
    /// This stub always makes a new texture; Unity reuses pooled ones.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) =>
        new(width, height, depthBuffer, format);

    public static void ReleaseTemporary(RenderTexture temp) => temp.Release();
}
