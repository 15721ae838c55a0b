// Stand-in for SUI (SUI.SKeybindOptions): only the members Dortelio calls.
using RedLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

/// <summary>
/// A keybind row: its label, the bound keybind setting with the input icon shown for it, and a
/// button that starts a rebind.
/// </summary>
public partial class SKeybindOptions : SUiElement<SKeybindOptions>
{
    public SKeybindOptions(GameObject root) : base(root)
    {
        TextObject = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        TextObject.transform.SetParent(root.transform, false);
        var binding = new GameObject("InputButton");
        binding.transform.SetParent(root.transform, false);
        BindingButton = binding.AddComponent<Button>();
        BindingButton.onClick.AddListener((Action)(() => IsRebinding = _keybindConfig != null));
    }

    public TextMeshProUGUI TextObject { get; }

    public Button BindingButton { get; }

    public KeybindConfigEntry? _keybindConfig;

    /// <summary>The icon shown for the binding, made by the input icon driver.</summary>
    public GameObject? _instance;

    /// <summary>The game's icon component the binding's icon is drawn with.</summary>
    public DynamicInputIcon? DynamicInputIcon { get; set; }

    public float BindingHeight { get; private set; }

    /// <summary>True from a press on the binding button until a key is taken or the rebind is cancelled.</summary>
    public bool IsRebinding { get; private set; }

    public SKeybindOptions Text(string text)
    {
        TextObject.text = text;
        return this;
    }

    /// <summary>Shows this keybind setting; a rebind in progress for another setting stops.</summary>
    public SKeybindOptions Config(KeybindConfigEntry config)
    {
        if (!ReferenceEquals(_keybindConfig, config))
            CancelRebind();
        _keybindConfig = config;
        return this;
    }

    public SKeybindOptions BindingInputHeight(float height)
    {
        BindingHeight = height;
        return this;
    }

    public void CancelRebind() => IsRebinding = false;

    /// <summary>Puts the setting back to its default binding.</summary>
    public void RevertToDefault()
    {
        CancelRebind();
        _keybindConfig?.ResetToDefault();
    }
}
