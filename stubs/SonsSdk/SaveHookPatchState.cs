// Stand-in for SonsSdk (SonsSdk.SaveHookPatchState): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>How far the SDK's save callback patch got: NotPatched, then Applying, then Patched or Indeterminate.</summary>
public enum SaveHookPatchState
{
    NotPatched,
    Applying,
    Patched,
    Indeterminate,
}
