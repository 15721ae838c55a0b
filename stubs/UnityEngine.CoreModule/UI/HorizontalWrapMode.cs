// Stand-in for UnityEngine.TextRenderingModule (UnityEngine.HorizontalWrapMode): horizontal overflow.
namespace UnityEngine;

public enum HorizontalWrapMode
{
    Wrap = 0,
    Overflow = 1,
}
