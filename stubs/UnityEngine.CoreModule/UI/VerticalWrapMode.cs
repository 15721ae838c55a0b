// Stand-in for UnityEngine.TextRenderingModule (UnityEngine.VerticalWrapMode): vertical overflow.
namespace UnityEngine;

public enum VerticalWrapMode
{
    Truncate = 0,
    Overflow = 1,
}
