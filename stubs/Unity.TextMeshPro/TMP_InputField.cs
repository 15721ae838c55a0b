// Stand-in for Unity.TextMeshPro (TMPro.TMP_InputField): an editable TextMeshPro field; setting text raises onValueChanged.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public partial class TMP_InputField : Selectable
{
    private string _text = string.Empty;

    public TMP_InputField(IntPtr pointer) : base(pointer)
    {
    }

    public TMP_InputField()
    {
    }

    public enum ContentType
    {
        Standard = 0,
        Autocorrected = 1,
        IntegerNumber = 2,
        DecimalNumber = 3,
        Alphanumeric = 4,
        Name = 5,
        EmailAddress = 6,
        Password = 7,
        Pin = 8,
        Custom = 9,
    }

    public enum LineType
    {
        SingleLine = 0,
        MultiLineSubmit = 1,
        MultiLineNewline = 2,
    }

    public partial class OnChangeEvent : UnityEngine.Events.UnityEvent<string>
    {
        public OnChangeEvent(IntPtr pointer) : base(pointer)
        {
        }

        public OnChangeEvent()
        {
        }
    }

    public partial class SubmitEvent : UnityEngine.Events.UnityEvent<string>
    {
        public SubmitEvent(IntPtr pointer) : base(pointer)
        {
        }

        public SubmitEvent()
        {
        }
    }

    public partial class SelectionEvent : UnityEngine.Events.UnityEvent<string>
    {
        public SelectionEvent(IntPtr pointer) : base(pointer)
        {
        }

        public SelectionEvent()
        {
        }
    }

    public OnChangeEvent onValueChanged { get; set; } = new();
    public SubmitEvent onEndEdit { get; set; } = new();
    public SubmitEvent onSubmit { get; set; } = new();
    public SelectionEvent onSelect { get; set; } = new();
    public SelectionEvent onDeselect { get; set; } = new();
    public TMP_Text? textComponent { get; set; }
    public RectTransform? textViewport { get; set; }
    public Scrollbar? verticalScrollbar { get; set; }
    public float scrollSensitivity { get; set; } = 1f;
    public Graphic? placeholder { get; set; }
    public int characterLimit { get; set; }
    public ContentType contentType { get; set; }
    public LineType lineType { get; set; }
    public bool readOnly { get; set; }
    public bool richText { get; set; } = true;
    public float pointSize { get; set; } = 14f;
    public TMP_FontAsset? fontAsset { get; set; }
    public Color caretColor { get; set; } = Color.white;
    public Color selectionColor { get; set; } = new(0.66f, 0.81f, 1f, 0.75f);
    public bool isFocused { get; private set; }

    public string text
    {
        get => _text;
        set
        {
            // Content type and line type never filter the text here; TextMeshPro validates
            // characters set through text.
            var next = Limit(value);
            if (next == _text) return;
            _text = next;
            if (textComponent != null) textComponent.text = next;
            onValueChanged.Invoke(next);
        }
    }

    public void SetTextWithoutNotify(string input)
    {
        _text = Limit(input);
        if (textComponent != null) textComponent.text = _text;
    }

    private string Limit(string? value)
    {
        value ??= string.Empty;
        return characterLimit > 0 && value.Length > characterLimit ? value[..characterLimit] : value;
    }

    /// <summary>
    /// Focuses at once and raises onSelect here; TextMeshPro activates the field on its next
    /// update.
    /// </summary>
    public void ActivateInputField()
    {
        isFocused = true;
        onSelect.Invoke(_text);
    }

    public void DeactivateInputField(bool clearSelection = false)
    {
        if (!isFocused) return;
        isFocused = false;
        onEndEdit.Invoke(_text);
        onDeselect.Invoke(_text);
    }

    /// <summary>The user pressing enter (the host's stand-in for the keyboard): onSubmit with the text.</summary>
    public void Submit() => onSubmit.Invoke(_text);
}
