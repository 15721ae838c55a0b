// Stand-in for UnityEngine.CoreModule (UnityEngine.Texture2D): a 2D image with pixels in memory.
namespace UnityEngine;

public sealed partial class Texture2D : Texture
{
    private Color[] _pixels;

    public Texture2D(IntPtr pointer) : base(pointer)
    {
        _pixels = System.Array.Empty<Color>();
    }

    public Texture2D(int width, int height)
        : this(width, height, TextureFormat.RGBA32, false)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
        _pixels = new Color[Math.Max(0, width * height)];
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        : this(width, height, textureFormat, mipChain)
    {
    }

    public TextureFormat format { get; private set; }

    /// <summary>
    /// This stub makes a new 4x4 texture on each read; Unity returns one shared texture.
    /// </summary>
    public static Texture2D whiteTexture => Filled(Color.white);

    public static Texture2D blackTexture => Filled(Color.black);

    private static Texture2D Filled(Color color)
    {
        var texture = new Texture2D(4, 4);
        System.Array.Fill(texture._pixels, color);
        return texture;
    }

    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
    }

    public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? _pixels[y * width + x] : default;

    /// <summary>
    /// This stub copies only what fits; Unity rejects an array of the wrong length.
    /// </summary>
    public void SetPixels(Color[] colors) => System.Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

    public Color[] GetPixels() => (Color[])_pixels.Clone();

    /// <summary>Reads from the active render target; the stand-in has no pixels there, so the area reads as clear.</summary>
    public void ReadPixels(Rect source, int destX, int destY)
    {
        for (var y = 0; y < (int)source.height; y++)
        {
            for (var x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }
    }

    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);

    public void Apply()
    {
    }

    public void Apply(bool updateMipmaps)
    {
    }

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
    }

    public bool Reinitialize(int width, int height)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[Math.Max(0, width * height)];
        return true;
    }
}
