/*
 * Holds the immutable views that ModRuntime publishes. A snapshot carries the runtime flags, one
 * entry per planned mod, and counts computed once when it is built. An entry copies one mod's
 * identity, status and flags, and each hook pairs a lowercased hook name with its bound method
 * name. The constructors are internal, so only this assembly can create these views.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader;

public sealed class ModRuntimeSnapshot
{
    internal ModRuntimeSnapshot(bool loadAttempted, bool loadCompleted, bool executionEnabled, bool stopped, IReadOnlyList<ModRuntimeEntry> mods)
    {
        LoadAttempted = loadAttempted; LoadCompleted = loadCompleted; ExecutionEnabled = executionEnabled; Stopped = stopped;
        // The counts are computed once from the list. Loaded also counts mods that failed after
        // loading, because Loaded is never cleared.
        Mods = mods; LoadedCount = mods.Count(mod => mod.Loaded); ActiveCount = mods.Count(mod => mod.Active);
        // Deferred mods are counted by their status text, the "Deferred" value set during Load.
        FailedCount = mods.Count(mod => mod.Failed); DeferredCount = mods.Count(mod => mod.Status == "Deferred");
        // Totals the bound hooks across all mods, including mods that are skipped at dispatch.
        HookCount = mods.Sum(mod => mod.Hooks.Count);
    }
    /// <summary>
    /// A fixed version number for the snapshot's shape.
    /// </summary>
    public int Schema => 1;
    public bool LoadAttempted { get; }
    public bool LoadCompleted { get; }
    public bool ExecutionEnabled { get; }
    public bool Stopped { get; }
    public int LoadedCount { get; }
    public int ActiveCount { get; }
    public int FailedCount { get; }
    public int DeferredCount { get; }
    public int HookCount { get; }
    public IReadOnlyList<ModRuntimeEntry> Mods { get; }
}

public sealed class ModRuntimeEntry
{
    internal ModRuntimeEntry(string modId, string name, string version, string manifestPath, string assemblyPath, string status, string detail,
        bool entrypointInvoked, bool entrypointCompleted, bool loaded, bool failed, bool active, IReadOnlyList<ModRuntimeHook> hooks)
    {
        ModId = modId; Name = name; Version = version; ManifestPath = manifestPath; AssemblyPath = assemblyPath; Status = status; Detail = detail;
        EntrypointInvoked = entrypointInvoked; EntrypointCompleted = entrypointCompleted; Loaded = loaded; Failed = failed; Active = active; Hooks = hooks;
    }
    public string ModId { get; }
    public string Name { get; }
    public string Version { get; }
    public string ManifestPath { get; }
    public string AssemblyPath { get; }
    public string Status { get; }
    public string Detail { get; }
    public bool EntrypointInvoked { get; }
    public bool EntrypointCompleted { get; }
    public bool Loaded { get; }
    public bool Failed { get; }
    /// <summary>
    /// True only if the mod is loaded, not failed, execution is enabled and the runtime was not
    /// stopped when the snapshot was published.
    /// </summary>
    public bool Active { get; }
    public IReadOnlyList<ModRuntimeHook> Hooks { get; }
}

public sealed class ModRuntimeHook
{
    /// <summary>
    /// Name is the hook's enum name in lowercase, and MethodName is the name of the method bound to
    /// it.
    /// </summary>
    internal ModRuntimeHook(string name, string methodName) { Name = name; MethodName = methodName; }
    public string Name { get; }
    public string MethodName { get; }
}
