/*
 * Implements the SDK modal dialog driver as a single instance. It forwards every call, from
 * showing and closing dialogs to setting their three option buttons and cancel action, to
 * ModalDialogs.Instance.
 */
using SonsSdk;
using System;
using UnityEngine;
using UnityEngine.Assertions;

namespace Dortelio.Loader;

internal sealed class ModalFallback : ISdkModalDialogDriver
{
    private static readonly ModalFallback Driver = new();

    /// <summary>
    /// The private constructor leaves Driver as the only instance other code can obtain, through
    /// Create.
    /// </summary>
    private ModalFallback()
    {
    }

    internal static ISdkModalDialogDriver Create() => Driver;

    /// <summary>
    /// A null title is passed through to ModalDialogs unchanged.
    /// </summary>
    public GenericModalDialog Show(string? title, string message)
        => ModalDialogs.Instance.Show(title, message);

    public void Close() => ModalDialogs.Instance.Close();

    public void Open(GenericModalDialog dialog, string title, string message)
        => ModalDialogs.Instance.Open(dialog, title, message);

    public void Close(GenericModalDialog dialog)
        => ModalDialogs.Instance.Close(dialog);

    /// <summary>
    /// The optional callback is passed on as given, null included.
    /// </summary>
    public void Complete(GenericModalDialog dialog, Action? callback)
        => ModalDialogs.Instance.Complete(dialog, callback);

    public void SetOption1(GenericModalDialog dialog, string? text, Action? action)
        => ModalDialogs.Instance.SetOption1(dialog, text, action);

    public void SetOption2(GenericModalDialog dialog, string? text, Action? action)
        => ModalDialogs.Instance.SetOption2(dialog, text, action);

    public void SetOption3(GenericModalDialog dialog, string? text, Action? action)
        => ModalDialogs.Instance.SetOption3(dialog, text, action);

    public void SetCancel(GenericModalDialog dialog, Action? action)
        => ModalDialogs.Instance.SetCancel(dialog, action);

    public void Setup() => ModalDialogs.Instance.Setup();
}
