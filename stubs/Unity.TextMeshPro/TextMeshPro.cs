// Stand-in for Unity.TextMeshPro (TMPro.TextMeshPro): TextMeshPro text in the world.
namespace TMPro;

public partial class TextMeshPro : TMP_Text
{
    public TextMeshPro(IntPtr pointer) : base(pointer)
    {
    }

    public TextMeshPro()
    {
    }
}
