// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour: its engine messages and sibling fix): only the members Dortelio calls.
namespace RedLoader.Unity.IL2CPP.UnityEngine;

/// <summary>The behaviour's engine messages go to the fallback driver of the host.</summary>
public partial class GlobalBehaviour
{
    /// <summary>The engine's Transform.SetAsLastSibling, called on a native transform.</summary>
    public delegate void SetAsLastSiblingDelegate(IntPtr transform);

    public static SetAsLastSiblingDelegate SetAsLastSiblingDelegateField = null!;

    private static IGlobalBehaviourFallbackDriver? _fallback;

    /// <summary>Set while the application quits, so a destroy then finishes the shutdown.</summary>
    public bool isQuitting;

    private static IGlobalBehaviourFallbackDriver Fallback =>
        _fallback ??= FallbackDrivers.Create<IGlobalBehaviourFallbackDriver>("RedGlobalBehaviourFallback");

    /// <summary>Keeps the behaviour's object last among its siblings.</summary>
    public void SiblingFix() => (_host ?? (IGlobalBehaviourHost)Fallback).Maintain(this);

    public void Start() => Fallback.OnStart(this);

    public void Update() => Fallback.OnUpdate(this);

    public void FixedUpdate() => Fallback.OnFixedUpdate(this);

    public void LateUpdate() => Fallback.OnLateUpdate(this);

    public void OnGUI() => Fallback.OnGui(this);

    public void OnDestroy() => Fallback.OnDestroy(this);

    public void OnApplicationQuit() => Fallback.OnApplicationQuit(this);

    public void OnApplicationDefiniteQuit() => Fallback.OnApplicationDefiniteQuit(this);
}
