// Stand-in for RedLoader (RedLoader.ModBase): only the members Dortelio calls.
using System.Drawing;
using System.Reflection;
using HarmonyLib;

namespace RedLoader;

/// <summary>
/// A RedLoader mod. Register and Unregister go through the registration driver the loader installs
/// with SetRegistrationDriver; the driver calls back into the steps of IModRegistrationCallbacks.
/// </summary>
public abstract partial class ModBase : IModRegistrationCallbacks
{
    private static Func<ModBase, IModRegistrationDriver>? _driverFactory;
    private IModRegistrationDriver? _driver;

    /// <summary>Every registered mod, in registration order.</summary>
    public static readonly List<ModBase> _registeredMelons = new();

    public static IReadOnlyList<ModBase> RegisteredMelons => _registeredMelons;

    /// <summary>Before a mod's registration publishes it.</summary>
    public static readonly MelonEvent<ModBase> OnMelonInitializing = new();

    /// <summary>After a mod is registered.</summary>
    public static readonly MelonEvent<ModBase> OnMelonRegistered = new();

    /// <summary>After a mod is unregistered.</summary>
    public static readonly MelonEvent<ModBase> OnMelonUnregistered = new();

    /// <summary>The mod's id; the host sets it from the manifest when it registers the mod.</summary>
    public string ID { get; set; } = string.Empty;

    /// <summary>The assembly the mod was loaded from.</summary>
    public Assembly ModAssembly { get; set; } = null!;

    /// <summary>True while the mod is registered.</summary>
    public bool Registered { get; private set; }

    public MelonInfoAttribute Info { get; set; } = null!;

    public Harmony? HarmonyInstance { get; set; }

    public RLog.Instance LoggerInstance { get; set; } = null!;

    public Color ConsoleColor { get; set; } = RLog.DefaultMelonColor;

    public Color AuthorConsoleColor { get; set; } = RLog.DefaultTextColor;

    /// <summary>Lower runs first.</summary>
    public int Priority { get; set; }

    public string SupportedGameVersion { get; set; } = string.Empty;

    public string[] OptionalDependencies { get; set; } = Array.Empty<string>();

    public virtual string MelonTypeName => "Mod";

    /// <summary>This mod's own registration event.</summary>
    public readonly MelonEvent OnRegister = new();

    /// <summary>Installs the factory that makes each mod's registration driver.</summary>
    public static void SetRegistrationDriver(Func<ModBase, IModRegistrationDriver> factory) => _driverFactory = factory;

    public bool Register()
    {
        IModRegistrationDriver? driver = Driver;
        if (driver is null)
        {
            RLog.Error($"'{ID}' cannot register: no mod registration driver is installed.");
            return false;
        }
        return driver.Register();
    }

    public void Unregister(string reason = "", bool silent = false) => Driver?.Unregister(reason, silent);

    /// <summary>
    /// Takes this one mod down: its callbacks, its place in the registered list, its Harmony
    /// patches. The driver calls it for each mod of an assembly being unregistered.
    /// </summary>
    public void UnregisterInstance(string reason, bool silent)
    {
        if (!Registered) return;
        List<Action>? callbacks = _driver?.Callbacks;
        if (callbacks is not null)
        {
            for (int index = callbacks.Count - 1; index >= 0; index--) callbacks[index]();
            callbacks.Clear();
        }
        _registeredMelons.Remove(this);
        Registered = false;
        HarmonyInstance?.UnpatchAll(HarmonyInstance.Id);
        OnDeinitializeMelon();
        if (!silent) RLog.Msg($"{MelonTypeName} '{Info?.Name ?? ID}' unregistered" + (string.IsNullOrEmpty(reason) ? "." : ": " + reason));
        OnMelonUnregistered.Invoke(this);
    }

    private IModRegistrationDriver? Driver => _driver ??= _driverFactory?.Invoke(this);

    public virtual void OnEarlyInitializeMelon() { }

    public virtual void OnInitializeMelon() { }

    public virtual void OnLateInitializeMelon() { }

    public virtual void OnDeinitializeMelon() { }

    public virtual void OnUpdate() { }

    /// <summary>Assembly-wide Harmony patches of the mod; false fails the registration.</summary>
    protected virtual bool RegisterInternal() => true;

    void IModRegistrationCallbacks.SetRegistered(bool registered) => Registered = registered;

    /// <summary>Subscribes the per-frame callbacks, each with its undo in the driver's list.</summary>
    void IModRegistrationCallbacks.RegisterCallbacks() => Subscribe(GlobalEvents.OnUpdate, OnUpdate);

    void IModRegistrationCallbacks.EarlyInitialize() => OnEarlyInitializeMelon();

    bool IModRegistrationCallbacks.RegisterInternal() => RegisterInternal();

    void IModRegistrationCallbacks.PrintLoadInfo() =>
        LoggerInstance?.Msg($"{Info?.Name ?? ID} v{Info?.Version} by {Info?.Author} registered.");

    void IModRegistrationCallbacks.SubscribeInitialization() =>
        Subscribe(GlobalEvents.OnApplicationStart, () => _driver?.InitializeMod(), once: true);

    void IModRegistrationCallbacks.Initialize() => OnInitializeMelon();

    void IModRegistrationCallbacks.SubscribeLateInitialization() =>
        Subscribe(GlobalEvents.OnApplicationLateStart, OnLateInitializeMelon, once: true);

    void IModRegistrationCallbacks.LateInitialize() => OnLateInitializeMelon();

    private void Subscribe(MelonEvent melonEvent, LemonAction action, bool once = false)
    {
        melonEvent.Subscribe(action, 0, once);
        _driver?.Callbacks?.Add(() => melonEvent.Unsubscribe(action));
    }
}
