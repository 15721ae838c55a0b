// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour): only the members Dortelio calls.
using global::UnityEngine;

namespace RedLoader.Unity.IL2CPP.UnityEngine;

/// <summary>
/// The loader's hidden behaviour that owns mod coroutines. A host installed with SetHost creates
/// it; with an external lifecycle the loader's own driver runs the lifecycle events instead.
/// </summary>
public partial class GlobalBehaviour : MonoBehaviour
{
    private static IGlobalBehaviourHost? _host;

    public GlobalBehaviour(IntPtr pointer) : base(pointer)
    {
    }

    public GlobalBehaviour()
    {
    }

    public static GlobalBehaviour? Instance { get; set; }

    /// <summary>True once UseExternalLifecycle was called.</summary>
    public static bool HasExternalLifecycle { get; private set; }

    public static void SetHost(IGlobalBehaviourHost? host) => _host = host;

    public static void UseExternalLifecycle() => HasExternalLifecycle = true;

    /// <summary>Creates the behaviour through the host when none exists yet.</summary>
    public static void Init()
    {
        if (Instance == null)
            Create();
    }

    public static void Create() => _host?.Create();
}
