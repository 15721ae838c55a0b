/*
 * Reads candidate .NET assemblies into a shared PatcherContext, runs the discovered patchers'
 * initializers, invokes every patch definition against its target assembly or type, loads the
 * patched results into the runtime and finally runs the patchers' finalizers. AssemblyPatcher is
 * the engine, AssemblyPatcherCompatibility exposes it as an IAssemblyPatcherBackend, and
 * AssemblyPatcherDiagnostics keeps logging failures from escaping. Callers discover patchers and
 * read assemblies first, then call PatchAndLoad, then Dispose, which disposes every tracked
 * AssemblyDefinition and clears the context. Outcomes are counted in an AssemblyPatchingState, and
 * the names of already-loaded assemblies are recorded at each stage so a patched assembly whose
 * name is already loaded is reported instead of being loaded again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using Mono.Cecil;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;

namespace Dortelio.Preloader;

/// <summary>
/// Owns the AssemblyDefinitions it reads or receives from patches; after Dispose, the public entry
/// points throw ObjectDisposedException.
/// </summary>
internal sealed class AssemblyPatcher : IDisposable
{
    /// <summary>
    /// Shared counters for discovery, patch, load, dump and cleanup outcomes.
    /// </summary>
    private readonly AssemblyPatchingState _state;
    /// <summary>
    /// When null, patched assemblies go to the default AssemblyLoadContext; otherwise this delegate
    /// receives the patched bytes and the original file path.
    /// </summary>
    private readonly Func<byte[], string, Assembly>? _assemblyLoader;
    private readonly ManualLogSource _log = Logger.CreateLogSource("Dortelio AssemblyPatcher");
    private readonly AssemblyPatcherResolver _resolver;
    /// <summary>
    /// Every definition to dispose, shared with the resolver; reference equality keeps two distinct
    /// definitions that have the same assembly name as separate entries.
    /// </summary>
    private readonly HashSet<AssemblyDefinition> _ownedAssemblies = new(
        ReferenceEqualityComparer.Instance
    );
    /// <summary>
    /// File names with at least one applied patch; only these are written and loaded.
    /// </summary>
    private readonly HashSet<string> _patched;
    /// <summary>
    /// File names on which a patch threw; later patches skip them, and their output is never
    /// loaded.
    /// </summary>
    private readonly HashSet<string> _invalid;
    /// <summary>
    /// Simple assembly name mapped to the first stage at which it was seen loaded, used to explain
    /// why a patched copy cannot be loaded.
    /// </summary>
    private readonly Dictionary<string, string> _loadedOrigins = new(
        StringComparer.OrdinalIgnoreCase
    );
    private bool _disposed;
    private readonly AssemblyPatchingOptions _options = new();

    internal AssemblyPatcher(
        AssemblyPatchingState state,
        Func<byte[], string, Assembly>? assemblyLoader = null
    )
    {
        _state = state;
        _assemblyLoader = assemblyLoader;
        _resolver = new AssemblyPatcherResolver(_ownedAssemblies);
        // Dumps go to DumpedAssemblies under the BepInEx root, in a folder named after the
        // process.
        Context = new PatcherContext
        {
            DumpedAssembliesPath = Path.Combine(
                Paths.BepInExRootPath,
                "DumpedAssemblies",
                Paths.ProcessName
            ),
        };
        // Uses the same comparer as AvailableAssemblies so that file-name lookups in all three
        // collections agree.
        _patched = new HashSet<string>(Context.AvailableAssemblies.Comparer);
        _invalid = new HashSet<string>(Context.AvailableAssemblies.Comparer);
    }

    internal PatcherContext Context { get; }

    internal void DiscoverPatchers(string directory)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        AssemblyPatcherDiscovery.Discover(directory, Context, _log, _state, _resolver.ReaderParameters);
    }

    /// <summary>
    /// False for files that are not .NET assemblies; other read errors propagate.
    /// </summary>
    internal static bool TryLoadAssembly(string path, out AssemblyDefinition assembly)
    {
        try
        {
            assembly = AssemblyDefinition.ReadAssembly(path);
            return true;
        }
        catch (BadImageFormatException)
        {
            // The value is meaningless when false is returned; callers must check the result.
            assembly = null!;
            return false;
        }
    }

    internal void ReadAssemblies(string directory) =>
        ReadAssemblyFiles(Directory.EnumerateFiles(directory, "*.dll"));

    /// <summary>
    /// The first file with a given file name wins, so if two directories both supply Game.dll, only
    /// the first one enumerated is read.
    /// </summary>
    internal void ReadAssemblyFiles(IEnumerable<string> files)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var path in files)
        {
            var filename = Path.GetFileName(path);
            if (Context.AvailableAssemblies.ContainsKey(filename))
                continue;

            AssemblyDefinition assembly;
            try
            {
                assembly = AssemblyDefinition.ReadAssembly(path, _resolver.ReaderParameters);
            }
            catch (BadImageFormatException)
            {
                // Files that are not .NET images are skipped silently and are not counted as
                // failures.
                continue;
            }
            catch (Exception exception)
            {
                _state.DiscoveryFailureCount++;
                AssemblyPatcherDiagnostics.Write(() =>
                    _log.LogError($"Could not read patch target [{path}]: {exception}")
                );
                continue;
            }

            // Owned before the System/mscorlib filter, so those definitions are still disposed
            // even though they never become patch targets.
            _ownedAssemblies.Add(assembly);
            if (assembly.Name.Name is "System" or "mscorlib")
                continue;
            Context.AvailableAssemblies.Add(filename, assembly);
            // The original path is what a custom assembly loader receives for this file name.
            Context.AvailableAssembliesPaths[filename] = path;
        }
    }

    internal void PatchAndLoad()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Snapshot, so finalizers run on exactly the plugins that were initialized.
        var plugins = Context.PatcherPlugins.ToArray();
        // Baseline of assemblies already loaded before any patcher code runs.
        CaptureLoadedAssemblies("before patcher initialization");
        try
        {
            // An initializer failure is counted and logged but does not stop the other patchers or
            // the patching, and the finally block still runs every finalizer.
            foreach (var plugin in plugins)
                RunLifecycle(plugin, true);
            var patches = Context.PatchDefinitions.ToArray();
            _state.PatchDefinitionCount = patches.Length;
            AssemblyPatcherDiagnostics.Write(() =>
                _log.LogInfo($"Executing {patches.Length} patches")
            );
            foreach (var patch in patches)
            {
                // An assembly-level target takes precedence over a type-level target.
                var filename = patch.TargetAssembly?.TargetAssembly ?? patch.TargetType.TargetAssembly;
                if (filename == "_all")
                {
                    // Snapshot of keys, so the iteration does not depend on RunPatch replacing
                    // entries in the dictionary.
                    var names = Context.AvailableAssemblies.Keys.ToArray();
                    foreach (var current in names)
                        RunPatch(patch, current);
                }
                else
                {
                    RunPatch(patch, filename);
                }

                // Attributes any assemblies newly loaded during this patch to the patch's name.
                CaptureLoadedAssemblies(patch.FullName);
            }

            LoadPatchedAssemblies();
        }
        finally
        {
            foreach (var plugin in plugins)
                RunLifecycle(plugin, false);
        }
    }

    private void RunLifecycle(BasePatcher plugin, bool initializing)
    {
        var phase = initializing ? "initializer" : "finalizer";
        try
        {
            if (initializing)
                plugin.Initialize();
            else
                plugin.Finalizer();
        }
        catch (Exception exception)
        {
            _state.LifecycleFailureCount++;
            AssemblyPatcherDiagnostics.Write(() =>
                _log.LogError(
                    $"Failed to run {phase} of {plugin.Info.GUID}: {Unwrap(exception)}"
                )
            );
        }
        finally
        {
            // Initializers and finalizers can put new or replacement definitions into the context;
            // tracking them here ensures Dispose releases them.
            TrackAvailableAssemblies();
            CaptureLoadedAssemblies(phase + " of " + plugin.Info.GUID);
        }
    }

    private void RunPatch(PatchDefinition patch, string filename)
    {
        // Skips targets that a previous patch broke or that were never read, such as System and
        // mscorlib.
        if (_invalid.Contains(filename) || !Context.AvailableAssemblies.TryGetValue(filename, out var currentAssembly))
        {
            _state.SkippedPatchCount++;
            return;
        }

        object?[]? parameters = null;
        var assemblyPatch = patch.TargetAssembly != null;
        try
        {
            // The argument array matches the patch method's arity: slot 0 gets the assembly or
            // type, and slot 1 gets the file name when there are two parameters.
            parameters = new object?[patch.MethodInfo.GetParameters().Length];
            if (assemblyPatch)
            {
                // Reflection copies by-ref arguments back into this array, so after Invoke, slot 0
                // holds whatever assembly the patch assigned.
                parameters[0] = currentAssembly;
            }
            else
            {
                var targetType = currentAssembly.MainModule.GetType(patch.TargetType.TargetType);
                if (targetType == null)
                {
                    _state.SkippedPatchCount++;
                    AssemblyPatcherDiagnostics.Write(() =>
                        _log.LogWarning(
                            $"Skipping [{patch.FullName}]: type {patch.TargetType.TargetType} was not found in {filename}."
                        )
                    );
                    return;
                }
                parameters[0] = targetType;
            }

            if (parameters.Length == 2)
                parameters[1] = filename;

            var result = patch.MethodInfo.Invoke(patch.Instance, parameters);
            // A bool-returning patch that returns false made no change: it is neither counted nor
            // marked as patched, and any other return value is ignored.
            if (patch.MethodInfo.ReturnType == typeof(bool) && result is not true)
                return;
            if (assemblyPatch)
            {
                // A null replacement throws, which the catch below turns into a failed patch that
                // marks the file invalid.
                var replacement =
                    parameters[0] as AssemblyDefinition
                    ?? throw new InvalidOperationException(
                        "An assembly patch returned a null assembly."
                    );
                Context.AvailableAssemblies[filename] = replacement;
            }

            _patched.Add(filename);
            _state.AppliedPatchCount++;
        }
        catch (Exception exception)
        {
            _state.PatchFailureCount++;
            // Removing the file from _patched also discards earlier successful patches on it, so
            // none of its output is loaded.
            _patched.Remove(filename);
            _invalid.Add(filename);
            AssemblyPatcherDiagnostics.Write(() =>
                _log.LogError(
                    $"Failed [{patch.FullName}] on {filename}; its patched output will not be loaded: {Unwrap(exception)}"
                )
            );
        }
        finally
        {
            // Runs even after a failure, so a replacement assembly created by the patch is still
            // disposed later.
            if (assemblyPatch && parameters is { Length: > 0 })
            {
                var replacement = parameters[0] as AssemblyDefinition;
                if (replacement != null)
                    _ownedAssemblies.Add(replacement);
            }

            TrackAvailableAssemblies();
        }
    }

    private void LoadPatchedAssemblies()
    {
        // Files that failed are already out of _patched, so only cleanly patched assemblies
        // remain.
        var assemblies = Context
            .AvailableAssemblies.Where(pair => _patched.Contains(pair.Key))
            .ToArray();

        // A file name only gets an entry when its dump succeeded; without one, the assembly is
        // loaded from memory.
        var dumpPaths = new Dictionary<string, string>(
            Context.AvailableAssemblies.Comparer
        );
        if (_options.DumpAssemblies)
        {
            var dumpDestinations = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase
            );
            foreach (var pair in assemblies)
                try
                {
                    // Creating the directory inside the loop means a failure there is counted per
                    // assembly like any other dump error.
                    Directory.CreateDirectory(Context.DumpedAssembliesPath);
                    using var stream = OpenDumpFile(pair.Key, dumpDestinations);
                    pair.Value.Write(stream);
                    // The stream's Name is the full path chosen by OpenDumpFile, which may carry a
                    // numeric suffix.
                    dumpPaths.Add(pair.Key, stream.Name);
                }
                catch (Exception exception)
                {
                    _state.DumpFailureCount++;
                    AssemblyPatcherDiagnostics.Write(() =>
                        _log.LogError(
                            $"Could not dump {pair.Key}; loading from memory instead: {exception}"
                        )
                    );
                }
        }

        // Logs what is about to load and then breaks into an attached debugger, so the dumped
        // files can be inspected before loading.
        if (_options.BreakBeforeLoad)
        {
            AssemblyPatcherDiagnostics.Write(() =>
                _log.LogInfo(
                    $"Dortelio is about to load patched assemblies: {string.Join(", ", assemblies.Select(pair => pair.Key))}"
                )
            );
            if (dumpPaths.Count != 0)
            {
                AssemblyPatcherDiagnostics.Write(() =>
                    _log.LogInfo(
                        $"Patched assemblies were dumped into {Context.DumpedAssembliesPath}."
                    )
                );
            }

            Debugger.Break();
        }

        foreach (var pair in assemblies)
            try
            {
                // Refreshed before each load, so assemblies pulled in by earlier loads in this
                // loop are also detected.
                CaptureLoadedAssemblies("while loading patched assemblies");
                // Matching is by simple assembly name, so a copy loaded before patching blocks the
                // patched one, and the warning names the stage where it first appeared.
                if (_loadedOrigins.TryGetValue(
                    pair.Value.Name.Name,
                    out var origin
                ))
                {
                    _state.EarlyLoadedAssemblyCount++;
                    AssemblyPatcherDiagnostics.Write(() =>
                        _log.LogWarning(
                            $"Cannot load patched {pair.Key}: {pair.Value.Name.Name} was already loaded ({origin})."
                        )
                    );
                    continue;
                }

                Assembly loaded;
                // Loads from the dumped file only when that option is set and the dump succeeded;
                // with a custom loader, Assembly.LoadFrom is used instead of the default context.
                if (
                    _options.LoadDumpedAssemblies
                    && dumpPaths.TryGetValue(pair.Key, out var dumpPath)
                )
                    loaded =
                        _assemblyLoader == null
                            ? AssemblyLoadContext.Default.LoadFromAssemblyPath(dumpPath)
                            : Assembly.LoadFrom(dumpPath);
                else
                {
                    using var stream = new MemoryStream();
                    pair.Value.Write(stream);
                    // The stream is rewound after Write so that LoadFromStream reads from the
                    // start.
                    stream.Position = 0;
                    loaded =
                        _assemblyLoader == null
                            ? AssemblyLoadContext.Default.LoadFromStream(stream)
                            : _assemblyLoader(
                                stream.ToArray(),
                                Context.AvailableAssembliesPaths[pair.Key]
                            );
                }

                if (loaded == null)
                    throw new InvalidOperationException(
                        "The assembly loader returned null."
                    );
                // Add throws on a duplicate file name, and the catch below counts it as a load
                // failure.
                Context.LoadedAssemblies.Add(pair.Key, loaded);
                _state.LoadedAssemblyCount = Context.LoadedAssemblies.Count;
                AssemblyPatcherDiagnostics.Write(() =>
                    _log.LogDebug($"Loaded patched assembly {loaded.FullName}")
                );
            }
            catch (Exception exception)
            {
                _state.AssemblyLoadFailureCount++;
                AssemblyPatcherDiagnostics.Write(() =>
                    _log.LogError(
                        $"Could not load patched {pair.Key}: {exception}"
                    )
                );
            }
    }

    /// <summary>
    /// Opens a new dump file for writing, choosing a name that this run has not already used.
    /// </summary>
    private FileStream OpenDumpFile(
        string filename,
        ISet<string> dumpPaths
    )
    {
        // Rejects names with directory parts or dot segments, so a dump can only land directly in
        // the dump directory.
        if (
            filename != Path.GetFileName(filename)
            || filename is "." or ".."
        )
            throw new InvalidOperationException(
                $"Patcher context contains an invalid dump filename: {filename}"
            );

        var stem = Path.GetFileNameWithoutExtension(filename);
        var extension = Path.GetExtension(filename);
        var sharingViolations = 0;
        // Tries stem, stem_1, stem_2 and so on; for example, after A.dll has been dumped, a.dll
        // becomes a_1.dll, because the used-path set ignores case.
        for (var duplicate = 0; ; duplicate++)
        {
            var suffix = duplicate == 0 ? "" : "_" + duplicate;
            var destination = Path.GetFullPath(
                Path.Combine(Context.DumpedAssembliesPath, stem + suffix + extension)
            );
            if (dumpPaths.Contains(destination))
                continue;
            try
            {
                var stream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read);
                dumpPaths.Add(destination);
                return stream;
            }
            catch (IOException exception)
                when (sharingViolations < 15
                    && (exception.HResult & 0xffff) is 32 or 33
                )
            {
                sharingViolations++;
            }
        }
    }

    private void TrackAvailableAssemblies()
    {
        foreach (var current in Context.AvailableAssemblies.Values)
            if (current != null)
                _ownedAssemblies.Add(current);
    }

    private void CaptureLoadedAssemblies(string origin)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = assembly.GetName().Name;
            if (name != null)
                _loadedOrigins.TryAdd(name, origin);
        }
    }

    /// <summary>
    /// Reflection Invoke wraps a patch's exception in TargetInvocationException; this reports the
    /// inner exception instead.
    /// </summary>
    private static Exception Unwrap(Exception exception) =>
        exception is TargetInvocationException
        {
            InnerException: not null
        } invocation
            ? invocation.InnerException
            : exception;

    public void Dispose()
    {
        // A repeated Dispose call does nothing.
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            // Collects definitions that are still in the context but were never seen, so they are
            // disposed as well.
            TrackAvailableAssemblies();
            foreach (var assembly in _ownedAssemblies)
                try
                {
                    assembly.Dispose();
                }
                catch (Exception exception)
                {
                    // One failing definition does not stop the rest from being disposed.
                    _state.CleanupFailureCount++;
                    AssemblyPatcherDiagnostics.Write(() =>
                        _log.LogWarning(
                            $"Could not dispose a patcher assembly definition: {exception}"
                        )
                    );
                }

            _ownedAssemblies.Clear();
            Context.AvailableAssemblies.Clear();
            Context.AvailableAssembliesPaths.Clear();
            Context.PatchDefinitions.Clear();
            Context.PatcherPlugins.Clear();
        }
        finally
        {
            // Nested finally blocks ensure that the resolver, the log source registration and the
            // log are each released even if an earlier step throws.
            try
            {
                _resolver.Dispose();
            }
            catch (Exception exception)
            {
                _state.CleanupFailureCount++;
                AssemblyPatcherDiagnostics.Write(() =>
                    _log.LogWarning(
                        $"Could not dispose the patcher assembly resolver: {exception}"
                    )
                );
            }
            finally
            {
                try
                {
                    Logger.Sources.Remove(_log);
                }
                catch (Exception exception)
                {
                    _state.CleanupFailureCount++;
                    AssemblyPatcherDiagnostics.Write(() =>
                        _log.LogWarning(
                            $"Could not remove the patcher log source: {exception}"
                        )
                    );
                }
                finally
                {
                    // Disposed last because the failure handlers above still log through it.
                    _log.Dispose();
                }
            }
        }
    }
}

/// <summary>
/// Each instance wraps its own engine with a fresh AssemblyPatchingState.
/// </summary>
internal sealed class AssemblyPatcherCompatibility : IAssemblyPatcherBackend, IDisposable
{
    private readonly AssemblyPatcher _engine;

    private AssemblyPatcherCompatibility(
        Func<byte[], string, Assembly>? assemblyLoader
    ) => _engine = new AssemblyPatcher(new AssemblyPatchingState(), assemblyLoader);

    internal static IAssemblyPatcherBackend Create(
        Func<byte[], string, Assembly>? assemblyLoader
    ) => new AssemblyPatcherCompatibility(assemblyLoader);

    public PatcherContext Context => _engine.Context;

    public void AddPatchersFromDirectory(string directory) =>
        _engine.DiscoverPatchers(directory);

    public void LoadAssemblyDirectories(
        IEnumerable<string> directories,
        IEnumerable<string> assemblyExtensions
    )
    {
        // Materialized once because the directory list is enumerated again for each extension.
        var roots = directories.ToArray();
        // All files for the first extension come before those for the next, and since
        // ReadAssemblyFiles keeps the first file of each name, extension order decides duplicates.
        var paths = assemblyExtensions.SelectMany(extension =>
            Utility.GetUniqueFilesInDirectories(roots, "*." + extension)
        );
        _engine.ReadAssemblyFiles(paths);
    }

    public void PatchAndLoad() => _engine.PatchAndLoad();

    public void Dispose() => _engine.Dispose();
}

internal static class AssemblyPatcherDiagnostics
{
    /// <summary>
    /// Runs a logging action and swallows anything it throws, including failures from an already
    /// disposed log source.
    /// </summary>
    internal static void Write(Action write)
    {
        try
        {
            write();
        }
        catch
        {
            // Diagnostic logging must never interrupt patching or cleanup.
        }
    }
}
