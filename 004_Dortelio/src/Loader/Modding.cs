using System;
using System.Collections.Generic;

namespace Dortelio.Loader;

/// <summary>
/// The mod-facing facade: a service registry keyed by name, safe event dispatch, and the loader's
/// published runtime, inventory and lifecycle state.
/// </summary>
public static class Modding
{
    /// <summary>
    /// Guards Services, Warnings and the three snapshot fields. Snapshots are replaced whole, never
    /// changed in place, so a reader always holds a complete one.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static readonly Dictionary<string, object> Services = new Dictionary<string, object>(StringComparer.Ordinal);
    private static readonly List<string> Warnings = new List<string>();
    private static RuntimeSnapshot _runtime = new RuntimeSnapshot(false, false, null, "", null, null);
    private static ModInventorySnapshot _modInventory = ModInventorySnapshot.Empty();
    private static ModInventoryCatalogSnapshot _modInventoryCatalog = ModInventoryCatalogSnapshot.Empty();

    public static event Action<string> Lifecycle;
    public static event Action<string, int, string> SceneChanged;
    public static event Action<string> StartupWarning;

    public static RuntimeSnapshot Runtime { get { lock (SyncRoot) return _runtime; } }
    public static ModInventorySnapshot ModInventory { get { lock (SyncRoot) return _modInventory; } }
    public static ModInventoryCatalogSnapshot ModInventoryCatalog { get { lock (SyncRoot) return _modInventoryCatalog; } }

    /// <summary>
    /// A null value removes the service.
    /// </summary>
    public static void SetService(string key, object value)
    {
        // Blank keys are ignored. TryGetService also returns false for them.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        lock (SyncRoot)
        {
            if (value == null)
            {
                Services.Remove(key);
            }
            else
            {
                Services[key] = value;
            }
        }
    }

    public static bool TryGetService<T>(string key, out T value) where T : class
    {
        lock (SyncRoot)
        {
            // A stored value of another type gives null and false, just like a missing key.
            value = !string.IsNullOrWhiteSpace(key) && Services.TryGetValue(key, out object service) ? service as T : null;
            return value != null;
        }
    }

    /// <summary>
    /// Each subscriber runs on its own; one that throws is logged and the rest still run.
    /// </summary>
    public static void Dispatch<T>(string eventName, Action<T> handlers, T value)
    {
        if (handlers == null)
        {
            return;
        }

        // Each handler is called on its own. A plain multicast call would stop at the first
        // exception.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<T>)handler)(value);
            }
            catch (Exception ex)
            {
                // When LogSource is null, the handler's exception is dropped without being logged.
                RuntimeEntryPoint.LogSource?.LogWarning("Modding event " + eventName + " handler failed: " + ex);
            }
        }
    }

    internal static void PublishLifecycle(string name)
    {
        Dispatch("Modding.Lifecycle", Lifecycle, name);
    }

    internal static void PublishScene(string phase, int buildIndex, string name)
    {
        // The event is read once into a local, so an unsubscribe after the null check cannot null
        // it before the call. The three arguments travel as one tuple to fit Dispatch.
        Action<string, int, string> handlers = SceneChanged;
        Dispatch<(string Phase, int BuildIndex, string Name)>("Modding.SceneChanged", handlers == null ? null : scene => handlers(scene.Phase, scene.BuildIndex, scene.Name), (phase, buildIndex, name));
    }

    internal static void PublishStartupWarning(string message)
    {
        lock (SyncRoot)
        {
            // The warning is stored under the lock, but handlers run after the lock is released,
            // so they can call back into Modding.
            Warnings.Add(message);
        }

        Dispatch("Modding.StartupWarning", StartupWarning, message);
    }

    internal static void PublishModInventory(ModInventoryState inventory)
    {
        // Both snapshots are built outside the lock, then assigned together, so no read falls
        // between the two assignments.
        ModInventorySnapshot snapshot = ModInventorySnapshot.FromInternal(inventory);
        ModInventoryCatalogSnapshot catalog = ModInventoryCatalogSnapshot.FromInternal(inventory);
        lock (SyncRoot)
        {
            _modInventory = snapshot;
            _modInventoryCatalog = catalog;
        }
    }

    internal static void MarkReady(bool nativeRedLoaderUnitySupportActive, int hostedRedLoaderModCount, IReadOnlyDictionary<string, string> paths, IEnumerable<string> warnings)
    {
        lock (SyncRoot)
        {
            // The "O" format gives the ISO 8601 round-trip form of the UTC time.
            _runtime = new RuntimeSnapshot(true, false, null, DateTimeOffset.UtcNow.ToString("O"), paths, warnings, nativeRedLoaderUnitySupportActive, hostedRedLoaderModCount);
        }

        // Raised after the lock is released, so handlers can read Runtime.
        PublishLifecycle("Ready");
    }

    internal static void MarkFailed(string error, IReadOnlyDictionary<string, string> paths, IEnumerable<string> warnings)
    {
        lock (SyncRoot)
        {
            // A failed snapshot keeps the RedLoader values at their defaults: false and 0.
            _runtime = new RuntimeSnapshot(false, true, error, DateTimeOffset.UtcNow.ToString("O"), paths, warnings);
        }

        PublishLifecycle("Failed");
    }
}

/// <summary>
/// The loader's runtime as mods see it.
/// </summary>
public sealed class RuntimeSnapshot
{
    internal RuntimeSnapshot(bool isReady, bool startupFailed, string startupError, string updatedUtc, IReadOnlyDictionary<string, string> paths, IEnumerable<string> warnings, bool nativeRedLoaderUnitySupportActive = false, int hostedRedLoaderModCount = 0)
    {
        IsReady = isReady;
        StartupFailed = startupFailed;
        StartupError = startupError;
        // A null timestamp becomes the empty string.
        UpdatedUtc = updatedUtc ?? string.Empty;
        Paths = paths ?? new Dictionary<string, string>();
        // Warnings are copied into a new array, so later changes to the caller's sequence do not
        // show here.
        Warnings = warnings == null ? Array.Empty<string>() : new List<string>(warnings).ToArray();
        NativeRedLoaderUnitySupportActive = nativeRedLoaderUnitySupportActive;
        HostedRedLoaderModCount = hostedRedLoaderModCount;
    }

    public bool IsReady { get; }
    public bool StartupFailed { get; }
    public string StartupError { get; }
    public string UpdatedUtc { get; }
    public IReadOnlyDictionary<string, string> Paths { get; }
    public IReadOnlyList<string> Warnings { get; }
    public bool NativeRedLoaderUnitySupportActive { get; }
    public int HostedRedLoaderModCount { get; }
}
