// Stand-in for SonsSdk (SonsSdk.GenericModalDialog): only the members Dortelio calls.
using Sons.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SonsSdk;

/// <summary>
/// The SDK's message box, cloned from the game's dialog by the modal driver: a title, a message,
/// up to three options and a cancel button, each with the handlers added for the current showing.
/// </summary>
public partial class GenericModalDialog : MonoBehaviour
{
    public GenericModalDialog(IntPtr pointer) : base(pointer)
    {
    }

    public GenericModalDialog()
    {
    }

    public static GenericModalDialog? Instance;

    public Canvas? _canvas;
    public LinkTextGui? _titleTextObject;
    public TextMeshProUGUI? _contentTextObject;
    public LinkTextGui? _cancelTextObject;
    public LinkTextGui? _option1TextObject;
    public LinkTextGui? _option2TextObject;
    public LinkTextGui? _option3TextObject;
    public Button? _option1Button;
    public Button? _option2Button;
    public Button? _option3Button;
    public Button? _cancelButton;
    public Image? _background;
    public GameObject? _inputField;
    public GameObject? _gamepadMenuHelper;

    public event Action? OnOption1;
    public event Action? OnOption2;
    public event Action? OnOption3;
    public event Action? OnCancel;

    /// <summary>The dialog driver of the installed SDK lifecycle, else the host's fallback.</summary>
    private static ISdkModalDialogDriver Driver =>
        SdkEvents.LifecycleDriver?.Dialogs ?? RedLoader.FallbackDrivers.Create<ISdkModalDialogDriver>("ModalFallback");

    public static void Setup() => Driver.Setup();

    /// <summary>Shows the shared dialog with this title and message.</summary>
    public static GenericModalDialog? ShowDialog(string title, string message) => Driver.Show(title, message);

    public GenericModalDialog SetOption1(string text, Action action)
    {
        Driver.SetOption1(this, text, action);
        return this;
    }

    public void ClearCallbacks()
    {
        OnOption1 = null;
        OnOption2 = null;
        OnOption3 = null;
        OnCancel = null;
    }

    /// <summary>Hides the options and the input field until a showing sets them.</summary>
    public void ResetGui()
    {
        foreach (var button in new[] { _option1Button, _option2Button, _option3Button })
        {
            if (button)
                button!.gameObject.SetActive(false);
        }
        if (_inputField)
            _inputField!.SetActive(false);
    }

    public void SetData(string title, string message)
    {
        _titleTextObject?.SetText(title);
        if (_contentTextObject)
            _contentTextObject!.text = message;
    }

    public void Option1Clicked() => Driver.Complete(this, OnOption1!);

    public void Option2Clicked() => Driver.Complete(this, OnOption2!);

    public void Option3Clicked() => Driver.Complete(this, OnOption3!);

    public void CancelClicked() => Driver.Complete(this, OnCancel!);
}
