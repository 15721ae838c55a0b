// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUIUtility): control focus and the clipboard.
namespace UnityEngine;

public partial class GUIUtility
{
    public static int keyboardControl { get; set; }

    public static int hotControl { get; set; }

    public static string systemCopyBuffer { get; set; } = string.Empty;

    public static int GetControlID(FocusType focus) => ++_nextControl;

    public static int GetControlID(int hint, FocusType focus) => ++_nextControl;

    private static int _nextControl;

    /// <summary>
    /// Returns; Unity throws ExitGUIException instead.
    /// </summary>
    public static void ExitGUI()
    {
    }

    public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint;

    public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
}
