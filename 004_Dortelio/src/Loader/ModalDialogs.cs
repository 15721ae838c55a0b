/*
 * Builds one shared modal dialog by cloning the game's starting-dialog GUI under the SUI viewport,
 * then drives it through the SDK dialog interface. Show calls Setup, which builds only while
 * GenericModalDialog.Instance is missing or destroyed, and then Open clears, fills and shows the
 * dialog. The option and cancel setters add handlers to the dialog's events, and Close clears them
 * again, so callers set options after Open. Setup clones through an inactive staging object, and
 * the finally block destroys it whether setup succeeds or throws.
 */
using Object = UnityEngine.Object;
using SonsSdk;
using SUI;
using UnityEngine;

namespace Dortelio.Loader;

internal sealed class ModalDialogs : ISdkModalDialogDriver
{
    /// <summary>
    /// Single shared driver; the private constructor keeps every caller on this instance.
    /// </summary>
    internal static readonly ModalDialogs Instance = new();

    private ModalDialogs() { }

    public GenericModalDialog Show(string title, string message)
    {
        // Setup returns at once once a dialog exists, so every Show reuses the same object.
        Setup();
        Open(GenericModalDialog.Instance, title, message);
        return GenericModalDialog.Instance;
    }

    public void Close()
    {
        // Unity object truthiness is false for null or destroyed objects, so Close does nothing
        // before Setup or after the dialog is gone.
        if (GenericModalDialog.Instance)
            Close(GenericModalDialog.Instance);
    }

    public void Open(GenericModalDialog dialog, string title, string message)
    {
        // Callbacks are cleared first so handlers added for an earlier showing cannot fire now;
        // options must therefore be set after this call.
        dialog.ClearCallbacks();
        dialog.ResetGui();
        dialog.SetData(title, message);
        dialog.gameObject.SetActive(true);
        dialog._canvas.overrideSorting = true;
    }

    public void Close(GenericModalDialog dialog)
    {
        dialog.ClearCallbacks();
        dialog.gameObject.SetActive(false);
    }

    /// <summary>
    /// Closing first means the callback runs with the dialog hidden and its handlers cleared, so a
    /// callback that reopens the dialog starts clean.
    /// </summary>
    public void Complete(GenericModalDialog dialog, System.Action callback)
    {
        Close(dialog);
        callback?.Invoke();
    }

    public void SetOption1(GenericModalDialog dialog, string text, System.Action action)
    {
        dialog._option1TextObject.SetText(text);
        dialog._option1Button.gameObject.SetActive(true);
        // Handlers are added, not replaced, so two SetOption1 calls between Open and Close leave
        // both actions attached.
        dialog.OnOption1 += action;
    }

    public void SetOption2(GenericModalDialog dialog, string text, System.Action action)
    {
        dialog._option2TextObject.SetText(text);
        dialog._option2Button.gameObject.SetActive(true);
        dialog.OnOption2 += action;
    }

    public void SetOption3(GenericModalDialog dialog, string text, System.Action action)
    {
        dialog._option3TextObject.SetText(text);
        dialog._option3Button.gameObject.SetActive(true);
        dialog.OnOption3 += action;
    }

    /// <summary>
    /// Only the handler is attached; the cancel text is left as it was.
    /// </summary>
    public void SetCancel(GenericModalDialog dialog, System.Action action) => dialog.OnCancel += action;

    public void Setup()
    {
        if (GenericModalDialog.Instance)
            return;

        // The template is the GUI of the starting dialog held by the game's modal dialog manager
        // singleton.
        var gui = Endnight.Types.SingletonBehaviour<global::Sons.Gui.ModalDialogManager>
            ._instance.GameStartingDialog._gui;
        GameObject staging = null;
        GameObject dialogObject = null;
        try
        {
            staging = new GameObject("SUI Modal Staging");
            // Instantiating under an inactive parent keeps the clone's components from waking
            // before they are reconfigured below.
            staging.SetActive(false);
            dialogObject = Object.Instantiate(gui.gameObject, staging.transform, true);
            dialogObject.SetActive(false);
            dialogObject.SetParent(SUI.SUI.SUIViewport.transform, false);

            // From here gui refers to the clone's component, not the template's.
            gui = dialogObject.GetComponent<global::Sons.Gui.DynamicModalDialogGui>();
            var dialog = dialogObject.AddComponent<GenericModalDialog>();
            // Each text field keeps the grabbed text component; only the component it was reached
            // through is destroyed.
            dialog._titleTextObject = gui.TitleTextString.GetComponent<global::Sons.Gui.LinkTextGui>();
            Object.DestroyImmediate(gui.TitleTextString);
            dialog._contentTextObject = gui.ContentTextString.GetComponent<TMPro.TextMeshProUGUI>();
            Object.DestroyImmediate(gui.ContentTextString);
            dialog._cancelTextObject  = gui.BackTextString.GetComponent<global::Sons.Gui.LinkTextGui>();
            Object.DestroyImmediate(gui.BackTextString);
            dialog._option1TextObject = gui.Option1TextString.GetComponent<global::Sons.Gui.LinkTextGui>();
            Object.DestroyImmediate(gui.Option1TextString);
            dialog._option2TextObject = gui.Option2TextString.GetComponent<global::Sons.Gui.LinkTextGui>();
            Object.DestroyImmediate(gui.Option2TextString);
            dialog._option3TextObject = gui.Option3TextString.GetComponent<global::Sons.Gui.LinkTextGui>();
            Object.DestroyImmediate(gui.Option3TextString);
            dialog._option1Button = gui.Option1Button;
            // A fresh click event drops the listeners copied from the game's GUI, so clicks reach
            // only the dialog's handlers.
            dialog._option1Button.onClick = new();
            dialog._option1Button.onClick.AddListener((System.Action)dialog.Option1Clicked);
            dialog._option2Button = gui.Option2Button;
            dialog._option2Button.onClick = new();
            dialog._option2Button.onClick.AddListener((System.Action)dialog.Option2Clicked);
            dialog._option3Button = gui.Option3Button;
            dialog._option3Button.onClick = new();
            dialog._option3Button.onClick.AddListener((System.Action)dialog.Option3Clicked);
            dialog._cancelButton = gui.BackButton;
            // The cancel button is forced visible; option buttons are turned on only by the
            // SetOption methods.
            dialog._cancelButton.gameObject.SetActive(true);
            dialog._cancelButton.onClick = new();
            dialog._cancelButton.onClick.AddListener((System.Action)dialog.CancelClicked);
            dialog._background = gui.Background;
            dialog._inputField = gui.InputField;
            dialog._gamepadMenuHelper = gui.GamepadMenuHelper;

            var existingEventSystem = gui.EventSystem;
            // The cloned event system is removed only when it lies inside the clone, so one
            // elsewhere in the scene is untouched.
            if (existingEventSystem &&
                existingEventSystem.transform.IsChildOf(dialogObject.transform))
            {
                // Input modules require an EventSystem on the same object, so they are destroyed
                // before it.
                foreach (var component in existingEventSystem.GetComponents<UnityEngine.EventSystems.BaseInputModule>())
                    Object.DestroyImmediate(component);
                Object.DestroyImmediate(existingEventSystem);
            }

            dialog._canvas = dialogObject.GetComponent<Canvas>();
            dialogObject.transform.localScale = Vector3.one;

            var rect = dialogObject.GetComponent<RectTransform>();
            // Anchors stretch the dialog over the whole viewport.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;

            // The game's controller is removed once its references are copied, leaving
            // GenericModalDialog in charge of the clone.
            Object.DestroyImmediate(gui);
            // Assigned last, so a throw above leaves Instance unset and the next Setup tries
            // again.
            GenericModalDialog.Instance = dialog;
        }
        catch
        {
            // A half-built clone is destroyed and the original exception rethrown.
            DiscardFailedSetup(dialogObject);
            throw;
        }
        finally
        {
            // Staging is discarded on both paths; on success the dialog has already been moved out
            // of it.
            DiscardFailedSetup(staging);
        }
    }

    /// <summary>
    /// Each step is guarded on its own so a failed deactivate still lets Destroy run; deactivating
    /// hides the object at once, while Destroy finishes later in the frame.
    /// </summary>
    private static void DiscardFailedSetup(GameObject gameObject)
    {
        if (!gameObject)
            return;

        try { gameObject.SetActive(false); }
        catch (System.Exception exception) { ReportCleanupFailure(exception); }

        try { Object.Destroy(gameObject); }
        catch (System.Exception exception) { ReportCleanupFailure(exception); }
    }

    /// <summary>
    /// Logging is wrapped too, so a failing logger cannot replace the exception being rethrown.
    /// </summary>
    private static void ReportCleanupFailure(System.Exception exception)
    {
        try
        {
            RedLoader.RLog.Warning("Failed to clean up an incomplete modal dialog: " +
                                   exception);
        }
        catch
        {
            // Loader callbacks must never escape while unwinding setup.
        }
    }
}
