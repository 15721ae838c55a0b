// Stand-in for Unity.TextMeshPro (TMPro.TextMeshProUGUI): TextMeshPro text on a canvas.
namespace TMPro;

public partial class TextMeshProUGUI : TMP_Text
{
    public TextMeshProUGUI(IntPtr pointer) : base(pointer)
    {
    }

    public TextMeshProUGUI()
    {
    }
}
