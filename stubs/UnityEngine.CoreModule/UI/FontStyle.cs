// Stand-in for UnityEngine.TextRenderingModule (UnityEngine.FontStyle): text styles.
namespace UnityEngine;

public enum FontStyle
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
    BoldAndItalic = 3,
}
