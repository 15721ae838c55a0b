// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Hook.Dobby.DobbyLib): the Dobby binding RedLoader ships, bound by name.
using System.Runtime.InteropServices;

namespace RedLoader.Unity.IL2CPP.Hook.Dobby;

/// <summary>Calls into the native "dobby" library; where it is absent, each call fails to load it.</summary>
public static unsafe partial class DobbyLib
{
    [DllImport("dobby", EntryPoint = "DobbyPrepare")]
    public static extern int Prepare(nint target, nint replacement, nint* trampoline);

    [DllImport("dobby", EntryPoint = "DobbyCommit")]
    public static extern int Commit(nint target);

    [DllImport("dobby", EntryPoint = "DobbyDestroy")]
    public static extern int Destroy(nint target);
}
