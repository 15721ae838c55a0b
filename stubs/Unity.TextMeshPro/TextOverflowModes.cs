// Stand-in for Unity.TextMeshPro (TMPro.TextOverflowModes): what happens to text that does not fit.
namespace TMPro;

public enum TextOverflowModes
{
    Overflow = 0,
    Ellipsis = 1,
    Masking = 2,
    Truncate = 3,
    ScrollRect = 4,
    Page = 5,
    Linked = 6,
}
