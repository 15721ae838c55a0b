// Stand-in for UnityEngine.CoreModule (UnityEngine.Cursor): cursor visibility and lock state.
namespace UnityEngine;

public partial class Cursor
{
    public static bool visible { get; set; } = true;

    public static CursorLockMode lockState { get; set; }
}
