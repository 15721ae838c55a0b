// Stand-in for Unity.TextMeshPro (TMPro.TextMeshProUGUI): only the members Dortelio calls.
using UnityEngine;

namespace TMPro;

public partial class TextMeshProUGUI : MonoBehaviour
{
    public string text { get; set; } = string.Empty;

    public bool enableAutoSizing { get; set; }

    public float fontSize { get; set; }

    public float fontSizeMin { get; set; }

    public float fontSizeMax { get; set; }

    public float characterSpacing { get; set; }

    public Color color { get; set; } = Color.white;

    public Vector4 margin { get; set; }
}
