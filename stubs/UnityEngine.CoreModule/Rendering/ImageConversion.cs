// Stand-in for UnityEngine.ImageConversionModule (UnityEngine.ImageConversion): texture to and from image bytes (a small uncompressed PNG writer).
using System.IO.Compression;

namespace UnityEngine;

public static partial class ImageConversion
{
    public static byte[] EncodeToPNG(this Texture2D tex)
    {
        int w = tex.width, h = tex.height;
        var raw = new MemoryStream();
        for (var y = h - 1; y >= 0; y--)
        {
            raw.WriteByte(0);
            for (var x = 0; x < w; x++)
            {
                Color32 c = tex.GetPixel(x, y);
                raw.WriteByte(c.r);
                raw.WriteByte(c.g);
                raw.WriteByte(c.b);
                raw.WriteByte(c.a);
            }
        }

        var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        WriteInt(header, 0, w);
        WriteInt(header, 4, h);
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", System.Array.Empty<byte>());
        return png.ToArray();
    }

    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

    /// <summary>Reads the size from a PNG header; pixel data is not decoded (the texture reads clear).</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        // Only PNG is accepted here, while Unity also loads JPG; markNonReadable is ignored, while
        // Unity makes the texture non-readable when it is true.
        if (data.Length < 24 || data[0] != 137 || data[1] != 80) return false;
        tex.Reinitialize(ReadInt(data, 16), ReadInt(data, 20));
        return true;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        WriteInt(len, 0, data.Length);
        s.Write(len);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        var crc = new byte[4];
        WriteInt(crc, 0, (int)Crc(typeBytes.Concat(data)));
        s.Write(crc);
    }

    private static uint Crc(IEnumerable<byte> bytes)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }

        return c ^ 0xFFFFFFFFu;
    }

    private static void WriteInt(byte[] b, int o, int v)
    {
        b[o] = (byte)(v >> 24);
        b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8);
        b[o + 3] = (byte)v;
    }

    private static int ReadInt(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
}
