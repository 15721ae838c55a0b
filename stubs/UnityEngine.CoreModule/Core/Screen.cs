// Stand-in for UnityEngine.CoreModule (UnityEngine.Screen): the window size the host sets.
namespace UnityEngine;

public partial class Screen
{
    public static int width { get; set; } = 1920;

    public static int height { get; set; } = 1080;

    public static float dpi { get; set; } = 96f;

    public static bool fullScreen { get; set; }

    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

    /// <summary>
    /// refreshRate is always 60 here, not the display's.
    /// </summary>
    public static Resolution currentResolution => new() { width = width, height = height, refreshRate = 60 };

    public static void SetResolution(int width, int height, bool fullscreen)
    {
        Screen.width = width;
        Screen.height = height;
        fullScreen = fullscreen;
    }

    public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
    {
        Screen.width = width;
        Screen.height = height;
        fullScreenMode = fullscreenMode;
    }
}
