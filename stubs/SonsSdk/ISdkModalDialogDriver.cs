// Stand-in for SonsSdk (SonsSdk.ISdkModalDialogDriver): the members its Dortelio implementers provide.
namespace SonsSdk;

public partial interface ISdkModalDialogDriver
{
    GenericModalDialog Show(string title, string message);

    void Close();

    void Open(GenericModalDialog dialog, string title, string message);

    void Close(GenericModalDialog dialog);

    void Complete(GenericModalDialog dialog, Action callback);

    void SetOption1(GenericModalDialog dialog, string text, Action action);

    void SetOption2(GenericModalDialog dialog, string text, Action action);

    void SetOption3(GenericModalDialog dialog, string text, Action action);

    void SetCancel(GenericModalDialog dialog, Action action);

    void Setup();
}
