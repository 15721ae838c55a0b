// Stand-in for Unity.TextMeshPro (TMPro.TMP_Text): TextMeshPro text and its settings; sizes are estimated from the text.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public abstract partial class TMP_Text : MaskableGraphic
{
    protected TMP_Text(IntPtr pointer) : base(pointer)
    {
    }

    protected TMP_Text()
    {
    }

    private string _text = string.Empty;

    public virtual string text
    {
        get => _text;
        set => _text = value ?? string.Empty;
    }

    public TMP_FontAsset? font { get; set; }
    public Material? fontSharedMaterial { get; set; }
    public Material? fontMaterial { get; set; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public FontStyles fontStyle { get; set; }
    public bool richText { get; set; } = true;
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public Vector4 margin { get; set; }
    public float characterSpacing { get; set; }
    public float lineSpacing { get; set; }
    public float wordSpacing { get; set; }
    public int maxVisibleCharacters { get; set; } = 99999;

    public int maxVisibleLines { get; set; } = 99999;
    public bool isRightToLeftText { get; set; }
    public bool autoSizeTextContainer { get; set; }

    /// <summary>An estimate: half the font size per character of the longest line.</summary>
    public float preferredWidth => _text.Split('\n').Max(l => l.Length) * fontSize * 0.5f + margin.x + margin.z;

    /// <summary>An estimate: one font-size line per line of text.</summary>
    public float preferredHeight => (_text.Count(c => c == '\n') + 1) * fontSize * 1.2f + margin.y + margin.w;

    public Bounds textBounds => new(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));

    public void SetText(string sourceText) => text = sourceText;

    public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

    public Vector2 GetPreferredValues() => new(preferredWidth, preferredHeight);

    public Vector2 GetPreferredValues(string sourceText)
    {
        var saved = _text;
        _text = sourceText ?? string.Empty;
        var size = GetPreferredValues();
        _text = saved;
        return size;
    }

    /// <summary>
    /// Does nothing here; TextMeshPro regenerates the text mesh.
    /// </summary>
    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
    {
    }
}
