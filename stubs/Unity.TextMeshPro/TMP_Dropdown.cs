// Stand-in for Unity.TextMeshPro (TMPro.TMP_Dropdown): a list of options with one chosen.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public partial class TMP_Dropdown : Selectable
{
    private int _value;

    public TMP_Dropdown(IntPtr pointer) : base(pointer)
    {
    }

    public TMP_Dropdown()
    {
    }

    public partial class OptionData : Il2CppSystem.Object
    {
        public OptionData(IntPtr pointer) : base(pointer)
        {
        }

        public OptionData()
        {
        }

        public OptionData(string text)
        {
            this.text = text;
        }

        public string text { get; set; } = string.Empty;

        public Sprite? image { get; set; }
    }

    public partial class OptionDataList : Il2CppSystem.Object
    {
        public OptionDataList(IntPtr pointer) : base(pointer)
        {
        }

        public OptionDataList()
        {
        }

        public Il2CppSystem.Collections.Generic.List<OptionData> options { get; set; } = new();
    }

    public partial class DropdownEvent : UnityEngine.Events.UnityEvent<int>
    {
        public DropdownEvent(IntPtr pointer) : base(pointer)
        {
        }

        public DropdownEvent()
        {
        }
    }

    public OptionDataList m_Options { get; set; } = new();

    public Il2CppSystem.Collections.Generic.List<OptionData> options
    {
        get => m_Options.options;
        set => m_Options.options = value;
    }

    public DropdownEvent onValueChanged { get; set; } = new();
    public TMP_Text? captionText { get; set; }
    public TMP_Text? itemText { get; set; }
    public RectTransform? template { get; set; }

    public int value
    {
        get => _value;
        set
        {
            var next = options.Count == 0 ? 0 : Math.Clamp(value, 0, options.Count - 1);
            if (next == _value) return;
            _value = next;
            RefreshShownValue();
            onValueChanged.Invoke(next);
        }
    }

    public void SetValueWithoutNotify(int input)
    {
        _value = options.Count == 0 ? 0 : Math.Clamp(input, 0, options.Count - 1);
        RefreshShownValue();
    }

    public void ClearOptions()
    {
        options.Clear();
        _value = 0;
        RefreshShownValue();
    }

    public void AddOptions(Il2CppSystem.Collections.Generic.List<string> newOptions)
    {
        foreach (var option in newOptions) options.Add(new OptionData(option));
        RefreshShownValue();
    }

    public void AddOptions(Il2CppSystem.Collections.Generic.List<OptionData> newOptions)
    {
        foreach (var option in newOptions) options.Add(option);
        RefreshShownValue();
    }

    /// <summary>
    /// Only the caption text is refreshed in this stub; TextMeshPro also sets the caption image.
    /// </summary>
    public void RefreshShownValue()
    {
        if (captionText != null) captionText.text = options.Count > _value ? options[_value].text : string.Empty;
    }
}
