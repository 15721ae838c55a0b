/*
 * Coordinates startup of the IL2CPP interop runtime for the preloader and reports its progress.
 * One process-wide owner instance attaches logging, redirects GameAssembly imports and then runs
 * interop initialization: it readies the assemblies, sets the database variable, installs the
 * managed resolvers, publishes native types and starts Il2CppInterop. Later steps depend on
 * earlier ones: patching needs a "ready" runtime, and preloading and hook preparation need
 * completed patching. Status strings and counters from each step feed a camelCase JSON snapshot. A
 * helper class recognises one specific EventDebugger type and its fields by module MVID and
 * metadata token, and emits the IL for a null-aware owned cast.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text.Json;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using BepInEx;
using BepInEx.Logging;
using Microsoft.Win32;
using LogLevel = BepInEx.Logging.LogLevel;
using FieldAttributes = AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes;
using Il2CppInterop.HarmonySupport;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;

namespace Dortelio.Preloader;

/// <summary>
/// All public startup entry points funnel through one owner instance, so the status fields below
/// describe one process-wide startup sequence.
/// </summary>
public sealed class PreloaderServices
{
    /// <summary>
    /// The same directory serves as the value of the database environment variable, the search root
    /// for both assembly resolvers and the source of preloaded DLLs.
    /// </summary>
    public string InteropAssemblyPath => _settings.InteropDirectory;
    public string GameAssemblyPath => _settings.GameAssemblyPath;

    /// <summary>
    /// Set to the interop directory only after generation succeeds and before the runtime is
    /// created, so anything reading it during startup sees the ready assemblies.
    /// </summary>
    private const string DatabaseLocationVariable = "IL2CPP_INTEROP_DATABASES_LOCATION";
    private readonly object _resolverSync = new();
    private static readonly JsonSerializerOptions StateJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private static readonly object OwnershipSync = new();
    /// <summary>
    /// The shared instance is built only on the first GetSharedInstance call, and only if no other
    /// instance has already claimed ownership.
    /// </summary>
    private static readonly Lazy<PreloaderServices> SharedInstance = new(static () => new());
    private static PreloaderServices? _owner;

    private readonly InteropSettings _settings = new();
    private bool _sharedInstanceRequested;
    /// <summary>
    /// Kept as an int so Interlocked.Exchange can flip it from 0 to 1. It is never reset, so a
    /// failed initialization cannot be retried.
    /// </summary>
    private int _initializationAttempted;
    private bool _nativeResolverInstalled;
    private bool _assemblyResolverInstalled;
    /// <summary>
    /// Moves from "not-started" to "starting", then to "ready" or "failed". RequireReadyRuntime
    /// accepts only "ready".
    /// </summary>
    private string _initializationStatus = "not-started";
    private string _initializationDetail = "";
    private InteropGeneration? _generation;
    private InteropNativeTypeRegistration.Report _nativeTypePublication = InteropNativeTypeRegistration.Report.NotAttempted;
    private bool _wrappersValidated;
    private AssemblyPatchingState? _patching;
    private string _preloadStatus = "not-started";
    private int _preloadedAssemblyCount;
    private int _preloadFailureCount;
    private PreloaderLogging? _logging;

    /// <summary>
    /// Returns whichever instance already owns startup, falling back to the lazy shared one. The
    /// requested flag set here appears in the ownership state JSON.
    /// </summary>
    public static object GetSharedInstance()
    {
        lock (OwnershipSync)
        {
            _owner ??= SharedInstance.Value;
            _owner._sharedInstanceRequested = true;
            return _owner;
        }
    }

    /// <summary>
    /// The first caller becomes the owner and can call again freely. Any other instance throws, so
    /// a second instance can never start the runtime twice.
    /// </summary>
    private void ClaimOwnership()
    {
        lock (OwnershipSync)
        {
            _owner ??= this;
            if (!ReferenceEquals(_owner, this))
                throw new InvalidOperationException(
                    "Another preloader services instance owns runtime startup. " +
                    "Use PreloaderServices.GetSharedInstance() to access it.");
        }
    }

    /// <summary>
    /// Global sinks are installed before the PreloaderLogging instance attaches. The finally block
    /// registers console shutdown even when Attach throws.
    /// </summary>
    public object AttachPreloaderLogging()
    {
        ClaimOwnership();
        LogEventDispatcher.Install();
        ConsoleLogging.Attach();
        NativeHookStatusWriter.Install();
        _logging ??= new();
        try
        {
            return _logging.Attach();
        }
        finally
        {
            ConsoleLogging.RegisterShutdown();
        }
    }
    /// <summary>
    /// Requires AttachPreloaderLogging to have run first; otherwise the null-forgiving access
    /// throws a NullReferenceException.
    /// </summary>
    public void StartRuntimeLogging()
    {
        _logging!.StartRuntimeLogging();
        _logging.AttachRuntimeSources();
        ConsoleLogging.SetPhase("runtime", "Game runtime logging is active.");
    }
    public void PrepareCompatibilityLogging()
    {
        _logging!.PrepareCompatibilityLogging();
        ConsoleLogging.SetPhase("runtime", "Compatibility runtime logging is active.");
    }
    /// <summary>
    /// Null-safe, so it can run on error paths before logging was ever attached.
    /// </summary>
    public void AbortPreloaderLogging(Exception error) => _logging?.Abort(error);
    /// <summary>
    /// Native logging needs a started runtime as well as attached preloader logging.
    /// </summary>
    public void AttachNativeRuntimeLogging()
    {
        RequireReadyRuntime();
        _logging!.AttachNativeRuntimeLogging();
    }
    /// <summary>
    /// If logging was never attached, this serializes a null state, which yields the JSON literal
    /// null.
    /// </summary>
    public string CreateLoggingStateJson() => JsonSerializer.Serialize(_logging?.CreateState());

    /// <summary>
    /// The flag checked under the lock makes repeated calls no-ops. This matters because
    /// NativeLibrary.SetDllImportResolver throws if a resolver is already set for the same
    /// assembly.
    /// </summary>
    public void InstallGameAssemblyResolver()
    {
        ClaimOwnership();
        lock (_resolverSync)
        {
            if (_nativeResolverInstalled) return;
            NativeLibrary.SetDllImportResolver(
                typeof(IL2CPP).Assembly,
                ResolveNativeLibrary);

            Volatile.Write(ref _nativeResolverInstalled, true);
        }
    }
    /// <summary>
    /// Makes the interop assemblies ready (cached or generated), installs the assembly resolvers
    /// for them, publishes the native types and starts Il2CppInterop. Only the first call runs;
    /// later calls only require that it succeeded.
    /// </summary>
    public void InitializeInterop()
    {
        ClaimOwnership();
        // Exchange returns the previous value, so only the first caller initializes. A concurrent
        // or later caller only checks the status, and throws while it is still "starting" or
        // "failed".
        if (Interlocked.Exchange(ref _initializationAttempted, 1) != 0)
        {
            RequireReadyRuntime();
            return;
        }
        Volatile.Write(ref _initializationStatus, "starting");
        try
        {
            _generation = new InteropGeneration(_settings);
            _generation.EnsureReady();
            Environment.SetEnvironmentVariable(DatabaseLocationVariable, InteropAssemblyPath);
            // The AppDomain event and the default load context event both search the interop
            // directory. The flag records that the handlers need removing if a later step fails.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveInteropAssembly;
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += ResolveManagedInteropAssembly;
            _assemblyResolverInstalled = true;
            // Publication must happen before the runtime starts, while MonoManager has not run.
            Volatile.Write(ref _nativeTypePublication, InteropNativeTypeRegistration.TryPublish(GameAssemblyPath));
            // The runtime configuration takes only the major, minor and build parts of the Unity
            // version.
            var unity = BepInEx.Unity.Common.UnityInfo.Version;
            Il2CppInteropRuntime.Create(new RuntimeConfiguration
                {
                    UnityVersion = new Version(unity.Major, unity.Minor, unity.Build),
                    DetourProvider = new InteropDetourProvider()
                })
                .AddLogger(new InteropLogger(Logger.CreateLogSource("Il2CppInterop")))
                .AddHarmonySupport()
                .Start();
            // The detail is taken from the generation state only on success; on failure it holds
            // the exception message instead.
            _initializationDetail = _generation.State.Detail;
            Volatile.Write(ref _initializationStatus, "ready");
        }
        catch (Exception error)
        {
            // Only the assembly resolvers are rolled back here. The bare throw rethrows the
            // original exception with its stack intact.
            _initializationDetail = InteropGenerationDiagnostics.Message(error);
            if (_assemblyResolverInstalled)
                CleanupFailedInterop("assembly resolvers", () =>
                {
                    AppDomain.CurrentDomain.AssemblyResolve -= ResolveInteropAssembly;
                    System.Runtime.Loader.AssemblyLoadContext.Default.Resolving -= ResolveManagedInteropAssembly;
                    _assemblyResolverInstalled = false;
                });
            Volatile.Write(ref _initializationStatus, "failed");
            throw;
        }
    }
    /// <summary>
    /// Swallows any exception from the cleanup action, and even a failure to log it, so the
    /// caller's original exception is what propagates.
    /// </summary>
    private static void CleanupFailedInterop(string operation, Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch (Exception cleanupError)
        {
            try
            {
                PreloaderLog.Log.LogWarning(
                    $"IL2CPP startup cleanup failed ({operation}): {cleanupError}");
            }
            catch
            {
                // Original startup failure is more important than cleanup logging.
            }
        }
    }
    /// <summary>
    /// Both entry points share one implementation and differ only in the assembly loader passed to
    /// AssemblyPatching.Run.
    /// </summary>
    public void RunAssemblyPatchers() => RunAssemblyPatchers(null);
    /// <summary>
    /// The compatibility loader loads the patched bytes with Assembly.Load(byte[]) and ignores the
    /// name argument.
    /// </summary>
    public void RunCompatibilityAssemblyPatchers() =>
        RunAssemblyPatchers((bytes, _) => Assembly.Load(bytes));
    private void RunAssemblyPatchers(
        Func<byte[], string, Assembly>? loadAssembly)
    {
        RequireReadyRuntime();
        // Patching runs at most once. A failed attempt also leaves _patching set, so it blocks any
        // rerun.
        if (_patching is not null)
            throw new InvalidOperationException(
                "Assembly patching has already been attempted.");
        // The state object exists before Run starts, so the state JSON shows "running" during
        // patching. Run receives and updates the same object, whose Completed flag gates
        // preloading and hook preparation.
        _patching = new()
        {
            CompatibilityEngineUsed = false,
            Status = "running",
            Detail =
                "Dortelio is running its patcher engine with " +
                "BepInEx-compatible plugin contracts."
        };
        try
        {
            AssemblyPatching.Run(
                InteropAssemblyPath, _patching, loadAssembly);
        }
        catch (Exception error)
        {
            _patching.Status = "failed";
            _patching.Detail =
                InteropGenerationDiagnostics.Message(error);
            throw;
        }
    }
    /// <summary>
    /// Any status other than "not-started" returns early, including "failed". The class-init
    /// resolver is installed before the enable check, so it is present even when preloading is
    /// disabled.
    /// </summary>
    public void PreloadInteropAssemblies()
    {
        RequireReadyRuntime();
        if (_patching?.Completed != true)
            throw new InvalidOperationException(
                "Assembly patching must complete before interop preloading.");
        if (_preloadStatus != "not-started") return;
        InteropClassInitResolver.TryInstall(GameAssemblyPath);
        if (!_settings.PreloadEnabled)
        {
            _preloadStatus = "disabled";
            return;
        }
        _preloadStatus = "loading";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Loads each interop DLL by simple name except netstandard and Il2Cppnetstandard.
            // Loading by name lets assemblies not found by default probing reach the resolvers
            // installed during initialization.
            Parallel.ForEach(
                Directory.EnumerateFiles(InteropAssemblyPath, "*.dll")
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(static name => !string.Equals(
                        name, "netstandard",
                        StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(
                        name, "Il2Cppnetstandard",
                        StringComparison.OrdinalIgnoreCase)),
                name =>
                {
                    try
                    {
                        var assembly = Assembly.Load(new AssemblyName(name));
                        InteropGenerationDiagnostics.Log(
                            LogLevel.Debug,
                            $"Preloaded interop assembly {name} from {assembly.Location} " +
                            $"(MVID {assembly.ManifestModule.ModuleVersionId}).");
                        // Interlocked is used because the loop body runs on several threads at
                        // once.
                        Interlocked.Increment(ref _preloadedAssemblyCount);
                    }
                    catch (Exception error)
                    {
                        Interlocked.Increment(ref _preloadFailureCount);
                        InteropGenerationDiagnostics.Log(
                            LogLevel.Warning,
                            "Could not preload interop assembly " + name + ".",
                            error);
                    }
                });
            // The counters are read only after Parallel.ForEach returns. Per-assembly errors are
            // counted rather than thrown, so the outer catch sees failures such as enumerating a
            // missing directory.
            _preloadStatus = _preloadFailureCount == 0
                ? "completed"
                : "completed-with-errors";
            InteropGenerationDiagnostics.Log(
                LogLevel.Info,
                $"Preloaded {_preloadedAssemblyCount} interop assemblies in " +
                $"{stopwatch.Elapsed.TotalSeconds:F2}s " +
                $"({_preloadFailureCount} failed).");
        }
        catch
        {
            _preloadStatus = "failed";
            throw;
        }
    }

    /// <summary>
    /// Builds a detour and a trampoline typed as the callback's delegate type. Applying the detour
    /// is deferred to the caller through apply, and the detour is returned as an IDisposable the
    /// caller owns.
    /// </summary>
    public IDisposable PrepareRuntimeInvokeHook(
        IntPtr original,
        Delegate callback,
        out Delegate trampoline,
        out Action apply)
    {
        RequireReadyRuntime();
        if (_patching?.Completed != true)
            throw new InvalidOperationException(
                "Assembly patching must complete before runtime invoke hook preparation.");
        var detour = NativeDetourFactory.Create(original, callback);
        trampoline = detour.GenerateTrampoline(callback.GetType());
        apply = detour.ApplyForProcessLifetime;
        return detour;
    }
    /// <summary>
    /// Returns true only when the detour factory holds no live detour on this address.
    /// </summary>
    public bool CanUseCompatibilityRuntimeInvoke(IntPtr original) =>
        !NativeDetourFactory.HasLiveTarget(original);
    /// <summary>
    /// Fields written through Volatile are read the same way. The camelCase options apply to the
    /// nested state objects as well as this anonymous one.
    /// </summary>
    public string CreateStateJson()
    {
        return JsonSerializer.Serialize(new
        {
            ownership = CreateOwnershipState(),
            initialization = Volatile.Read(ref _initializationStatus),
            initializationDetail = _initializationDetail,
            nativeTypePublication = Volatile.Read(ref _nativeTypePublication),
            logging = _logging?.CreateState(),
            nativeDllResolverInstalled = Volatile.Read(ref _nativeResolverInstalled),
            managedAssemblyResolverInstalled = _assemblyResolverInstalled,
            managedLoadContextResolverInstalled = false,
            generation = _generation?.State,
            wrapperTypeSystemValidated = _wrappersValidated,
            wrapperCollectionForced = false,
            runtimeDetours = NativeDetourFactory.CreateState(),
            nativeHookStatuses = NativeHookStatusWriter.CreateState(),
            assemblyPatching = _patching,
            preload = _preloadStatus,
            preloadedAssemblies = _preloadedAssemblyCount,
            preloadFailures = _preloadFailureCount
        }, StateJsonOptions);
    }

    /// <summary>
    /// Reads _owner under the same lock used by ClaimOwnership, so claimed and owner describe one
    /// consistent moment.
    /// </summary>
    private object CreateOwnershipState()
    {
        lock (OwnershipSync)
        {
            return new
            {
                claimed = _owner is not null,
                owner = ReferenceEquals(_owner, this),
                sharedInstanceRequested = _sharedInstanceRequested
            };
        }
    }

    /// <summary>
    /// Only the "GameAssembly" import is redirected to the configured path. Returning IntPtr.Zero
    /// lets default probing handle every other library.
    /// </summary>
    private IntPtr ResolveNativeLibrary(
        string name,
        Assembly assembly,
        DllImportSearchPath? searchPath) =>
        name == "GameAssembly"
            ? NativeLibrary.Load(GameAssemblyPath, assembly, searchPath)
            : IntPtr.Zero;

    /// <summary>
    /// Both resolvers share the AssemblySearch lookup. This one loads with Assembly.LoadFrom, while
    /// the load-context handler loads into the context that raised the event.
    /// </summary>
    private Assembly? ResolveInteropAssembly(object? sender, ResolveEventArgs args) =>
        AssemblySearch.FindAndLoad(
            new AssemblyName(args.Name),
            InteropAssemblyPath,
            Assembly.LoadFrom);

    private Assembly? ResolveManagedInteropAssembly(
        System.Runtime.Loader.AssemblyLoadContext loadContext,
        AssemblyName name) =>
        AssemblySearch.FindAndLoad(
            name,
            InteropAssemblyPath,
            loadContext.LoadFromAssemblyPath);

    /// <summary>
    /// Any status other than "ready" throws, including "starting" during an initialization still in
    /// progress.
    /// </summary>
    private void RequireReadyRuntime()
    {
        if (Volatile.Read(ref _initializationStatus) != "ready")
            throw new InvalidOperationException(
                "IL2CPP interop has not started successfully.");
    }
}
/// <summary>
/// Recognises one EventDebugger type by assembly name, full name, the fixed module MVID and
/// metadata tokens. It also supplies the accessor imports and cast IL used for its fields.
/// </summary>
internal static class InteropEventDebuggerFields
{
    /// <summary>
    /// A null type fails through the null-conditional access, so callers may pass unresolved
    /// declaring types.
    /// </summary>
    internal static bool IsOwner(TypeDefinition? type) =>
        type?.DeclaringModule.Assembly.Name == "UnityEngine.UIElementsModule"
        && type.FullName == "UnityEngine.UIElements.EventDebugger";
    /// <summary>
    /// Returns false on any mismatch. The source must be the exact token in the expected module and
    /// a plain non-generic class with a System.Object base. The owner's original type must have the
    /// same shape and only static fields, and the new type must derive from Il2CppSystem.Object in
    /// the imports module. The resolver must map the source to that new type, and the new type must
    /// share no field names with the source.
    /// </summary>
    internal static bool HasOwner(
        TypeDefinition source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver)
    {
        if (!IsOwner(source)
            || source.DeclaringModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
            || source.MetadataToken.ToInt32() != 0x020001AB
            || source.IsValueType || source.IsInterface || source.IsAbstract
            || source.GenericParameters.Count != 0 || source.Interfaces.Count != 0
            || source.BaseType?.FullName != "System.Object")
            return false;
        var original = owner.OriginalType;
        return original is not null
            && !original.IsValueType && !original.IsInterface && !original.IsAbstract
            && original.FullName == source.FullName
            && original.BaseType?.FullName == "System.Object"
            && original.Interfaces.Count == 0 && original.GenericParameters.Count == 0
            && original.Fields.All(field => field.IsStatic)
            && owner.ClassPointerFieldRef is not null
            && owner.NewType.BaseType?.FullName == "Il2CppSystem.Object"
            && owner.NewType.DeclaringModule == imports.Module
            && owner.NewType.GenericParameters.Count == 0
            && resolver.ResolveRaw(source.ToTypeSignature(), true)?.Resolve() == owner.NewType
            && !owner.NewType.Fields.Any(field => source.Fields.Any(original =>
                original.Name == field.Name));
    }
    /// <summary>
    /// Maps a field's token to its expected name, type and accessor pair, then checks that all
    /// three match. An unknown token yields the default tuple, whose null name makes the method
    /// return false.
    /// </summary>
    internal static bool TryDescribe(
        FieldDefinition? field,
        out (string Read, string Write, int Offset) access)
    {
        access = default;
        if (field is null || !IsOwner(field.DeclaringType)
            || field.DeclaringModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb"))
            return false;

        var metadata = field.MetadataToken.ToInt32();
        var expected = metadata switch
        {
            0x4000610 => ("<panel>k__BackingField", "UnityEngine.UIElements.IPanel",
                "GetPanel", "SetPanel"),
            0x4000611 => ("<isReplaying>k__BackingField", "System.Boolean",
                "GetIsReplaying", "SetIsReplaying"),
            0x4000612 => ("<playbackSpeed>k__BackingField", "System.Single",
                "GetPlaybackSpeed", "SetPlaybackSpeed"),
            0x4000613 => ("<isPlaybackPaused>k__BackingField", "System.Boolean",
                "GetIsPlaybackPaused", "SetIsPlaybackPaused"),
            0x4000614 => ("m_EventCalledObjects", Dictionary(
                "System.Collections.Generic.List`1<UnityEngine.UIElements.EventDebuggerCallTrace>"),
                "GetCollection", "SetCollection"),
            0x4000615 => ("m_EventDefaultActionObjects", Dictionary(
                "System.Collections.Generic.List`1<UnityEngine.UIElements.EventDebuggerDefaultActionTrace>"),
                "GetCollection", "SetCollection"),
            0x4000616 => ("m_EventPathObjects", Dictionary(
                "System.Collections.Generic.List`1<UnityEngine.UIElements.EventDebuggerPathTrace>"),
                "GetCollection", "SetCollection"),
            0x4000617 => ("m_EventProcessedEvents", Dictionary(
                "System.Collections.Generic.List`1<UnityEngine.UIElements.EventDebuggerTrace>"),
                "GetCollection", "SetCollection"),
            0x4000618 => ("m_StackOfProcessedEvent", Dictionary(
                "System.Collections.Generic.Stack`1<UnityEngine.UIElements.EventDebuggerTrace>"),
                "GetCollection", "SetCollection"),
            0x4000619 => ("m_EventTypeProcessedCount", Dictionary(
                "System.Collections.Generic.Dictionary`2<System.Int64,System.Int32>"),
                "GetCollection", "SetCollection"),
            0x400061A => ("m_ModificationCount", Dictionary("System.Int64"), "GetCollection", "SetCollection"),
            0x400061B => ("m_Log", "System.Boolean", "GetLog", "SetLog"),
            0x400061C => ("<suspended>k__BackingField", "System.Boolean", "GetSuspended", "SetSuspended"),
            _ => default
        };
        // Attributes must match exactly: private, plus InitOnly only for the two tokens listed.
        // Any extra flag rejects the field.
        var attributes = FieldAttributes.Private
            | ((metadata is 0x400061A or 0x400061B) ? FieldAttributes.InitOnly : default);
        if (expected.Item1 is null || field.Name != expected.Item1
            || field.Attributes != attributes
            || field.Signature!.FieldType.FullName != expected.Item2)
            return false;
        // The seven collection fields get offsets 0 to 6 and every other field gets -1. For
        // example, 0x4000616 (m_EventPathObjects) gives 0x4000616 - 0x4000614 = 2.
        access = (expected.Item3, expected.Item4,
            metadata is >= 0x4000614 and <= 0x400061A ? metadata - 0x4000614 : -1);
        return true;
    }
    /// <summary>
    /// Builds the full name of a Dictionary keyed by IPanel with the given value type. For
    /// "System.Int64" the result ends in ",System.Int64&gt;".
    /// </summary>
    private static string Dictionary(string value) =>
        "System.Collections.Generic.Dictionary`2<UnityEngine.UIElements.IPanel," + value + ">";
    /// <summary>
    /// Single throws unless exactly one public static method of NativeEventDebuggerState has the
    /// given name.
    /// </summary>
    internal static IMethodDescriptor ImportAccessor(
        InteropRuntimeReferences imports, string name)
    {
        var type = imports.Module.DefaultImporter
            .ImportType(typeof(Il2CppInterop.Runtime.Injection.NativeEventDebuggerState)).Resolve()!;
        return imports.Module.DefaultImporter.ImportMethod(
            type.Methods.Single(method => method.Name == name
                && method.IsPublic && method.IsStatic));
    }
    /// <summary>
    /// Expects the source object on the stack and leaves either the owned cast result or null in
    /// its place. The source is saved to a local so GC.KeepAlive can keep it alive until CopyOwned
    /// has finished with the cast result.
    /// </summary>
    internal static void EmitOwnedCast(
        CilMethodBody methodBody,
        InteropRuntimeReferences imports,
        TypeSignature sourceType,
        TypeSignature resultType)
    {
        var body = methodBody.Instructions;
        var source = new CilLocalVariable(sourceType);
        methodBody.LocalVariables.Add(source);
        body.Add(CilOpCodes.Dup);
        body.Add(CilOpCodes.Stloc, source);
        var cast = new CilInstruction(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
            imports.Il2CppObjectBase_Cast.Value.MakeGenericInstanceMethod(resultType)));
        var returnNull = new CilInstruction(CilOpCodes.Nop);
        // A null source skips the cast: it pops the duplicate, pushes null and jumps to the
        // trailing nop.
        body.Add(CilOpCodes.Dup);
        body.Add(CilOpCodes.Brtrue, cast.CreateLabel());
        body.Add(CilOpCodes.Pop);
        body.Add(CilOpCodes.Ldnull);
        body.Add(CilOpCodes.Br, returnNull.CreateLabel());
        body.Add(cast);
        var copyOwned = (IMethodDefOrRef)imports.Module.DefaultImporter
            .ImportMethod(typeof(InteropNativeReferenceIdentity).GetMethod("CopyOwned")!);
        body.Add(CilOpCodes.Call, copyOwned.MakeGenericInstanceMethod(resultType));
        body.Add(CilOpCodes.Ldloc, source);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
            typeof(GC).GetMethod("KeepAlive", [typeof(object)])!));
        body.Add(returnNull);
    }
}
