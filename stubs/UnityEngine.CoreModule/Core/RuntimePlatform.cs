// Stand-in for UnityEngine.CoreModule (UnityEngine.RuntimePlatform): the platform the player runs on.
namespace UnityEngine;

public enum RuntimePlatform
{
    OSXEditor = 0,
    OSXPlayer = 1,
    WindowsPlayer = 2,
    WindowsEditor = 7,
    LinuxPlayer = 13,
    LinuxEditor = 16,
    WindowsServer = 40,
    LinuxServer = 41,
}
