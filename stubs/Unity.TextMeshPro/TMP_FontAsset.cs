// Stand-in for Unity.TextMeshPro (TMPro.TMP_FontAsset): a font for TextMeshPro text.
using UnityEngine;

namespace TMPro;

public partial class TMP_FontAsset : ScriptableObject
{
    public TMP_FontAsset(IntPtr pointer) : base(pointer)
    {
    }

    public TMP_FontAsset()
    {
    }

    public Material? material { get; set; }

    public Font? sourceFontFile { get; set; }

    public static TMP_FontAsset CreateFontAsset(Font font) => new() { name = font.name, sourceFontFile = font };
}
