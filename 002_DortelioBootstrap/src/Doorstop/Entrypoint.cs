/*
 * Runs when Doorstop invokes this assembly as its target, and boots the loader in one of two modes
 * chosen from an environment variable: its own IL2CPP preloader path, or handing control to a
 * BepInEx compatibility bridge assembly. Start resolves game-root-relative directories into shared
 * static fields first, because every later step, the assembly resolvers and the trace log read
 * them. Progress is recorded as ENTERED, PLANNED, RUNNING, DELEGATING, READY or FAILED in two
 * state outputs: a JSON file built here and one written by ChainloaderBoundary. RunCompatibility
 * is a second entry that loads BepInEx environment variables before taking the native path, and it
 * may run only once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading;
using Dortelio.Bootstrap;

namespace Doorstop
{
    static public class Entrypoint
    {
        /// <summary>
        /// The mode variable is matched case-insensitively against the two mode constants below;
        /// when it is unset or blank, the native mode is used.
        /// </summary>
        private const string BootstrapModeEnvironmentVariable = "SOLMEREL_BOOTSTRAP_MODE";
        private const string CompatibilityBridgeEnvironmentVariable = "SOLMEREL_BOOTSTRAP_COMPATIBILITY_BRIDGE";
        private const string CompatibilityBootstrapMode = "compatibility-bridge";
        private const string NativeBootstrapMode = "solmerel-native";
        private const string StateFileName = "solmerel-bootstrap-state.json";
        private const string LogFileName = "solmerel-bootstrap.log";
        /// <summary>
        /// Relative to the game root; ResolveCompatibilityBridgePath resolves it when the bridge
        /// variable is unset or blank.
        /// </summary>
        private static readonly string DefaultCompatibilityBridgePath = Path.Combine("BepInEx", "core", "BepInEx.Unity.IL2CPP.dll");
        /// <summary>
        /// Guards the trace writer and its path, so that lines from concurrent callers do not
        /// interleave or race a log reopen.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static StreamWriter? _traceWriter;
        private static string? _traceLogPath;
        private static string? _gameRoot;
        private static string? _runtimeDirectory;
        private static string? _compatibilityDirectory;
        private static string? _bepInExCoreDirectory;
        private static BootstrapPlatformState? _platformState;
        /// <summary>
        /// Starts empty and is filled by RunSolmeRelNativePreloader, so the state file shows an
        /// empty array until that path has run.
        /// </summary>
        private static CecilPlatformAssemblyState[] _cecilPlatformAssemblies = Array.Empty<CecilPlatformAssemblyState>();
        /// <summary>
        /// An int rather than a bool so that Interlocked.CompareExchange can set it atomically; 0
        /// means RunCompatibility has not been entered.
        /// </summary>
        private static int _compatibilityStartupAttempted;
        private static readonly JsonSerializerOptions StateJsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        /// <summary>
        /// Cached for the process, so the folder migration runs at most once even if both entry
        /// points run.
        /// </summary>
        private static RootLayout.MigrationResult? _rootMigration;

        /// <summary>
        /// Any failure is recorded in both state outputs and then rethrown to Doorstop.
        /// </summary>
        static public void Start()
        {
            string enteredUtc = DateTimeOffset.UtcNow.ToString("O");
            string mode = Environment.GetEnvironmentVariable(BootstrapModeEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(mode))
            {
                mode = NativeBootstrapMode;
            }

            // Stays empty if path setup fails, so a FAILED state can still be written with a blank
            // bridge path.
            string compatibilityBridgeAssembly = "";
            try
            {
                // Must come first: migration, job tracing, bridge path resolution and the state
                // file all read _gameRoot and _runtimeDirectory.
                InitializeContext();
                MigrateLegacyRoot();
                JobTempTrace.Initialize(_gameRoot!, _runtimeDirectory!, Trace);
                compatibilityBridgeAssembly = ResolveCompatibilityBridgePath();
                Trace("Dortelio bootstrap entered; mode " + (mode ?? NativeBootstrapMode) + ".");
                // Trace lines written before InitializeContext go to the current directory's log;
                // from here on they go to the game root's log.
                WriteState(enteredUtc, mode ?? NativeBootstrapMode, "ENTERED", false, false, "", "Doorstop reached the Dortelio bootstrap target.", compatibilityBridgeAssembly);
                ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode ?? NativeBootstrapMode, "ENTERED", compatibilityBridgeAssembly, false, false, "", "Doorstop reached the Dortelio chainloader boundary.");
                if (string.Equals(mode, NativeBootstrapMode, StringComparison.OrdinalIgnoreCase))
                {
                    // The native mode returns from here, so the bridge-only
                    // DelegateToCompatibilityBridge is never reached on this path.
                    RunSolmeRelNativePreloader(enteredUtc, mode);
                    WriteState(enteredUtc, mode, "READY", false, false, "", "Dortelio bootstrap ran the Dortelio preloader path successfully.", compatibilityBridgeAssembly);
                    Trace("Dortelio native preloader path returned.");
                    return;
                }

                // Any value other than the two known modes (for example "legacy") fails here and
                // still goes through the FAILED handling below.
                if (!string.Equals(mode, CompatibilityBootstrapMode, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Unsupported Dortelio bootstrap mode: " + mode + ".");
                }

                DelegateToCompatibilityBridge(enteredUtc, mode);
                WriteState(enteredUtc, mode, "READY", true, true, "", "Dortelio bootstrap delegated to the compatibility bridge successfully.", compatibilityBridgeAssembly);
                ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "READY", compatibilityBridgeAssembly, true, true, "", "Dortelio completed compatibility initialization; plugin execution waits for the Unity scene trigger.", pluginExecutionStarted: false);
                Trace("Dortelio bootstrap returned from compatibility bridge.");
            }
            catch (Exception ex)
            {
                // A failure while writing the FAILED state is swallowed, so the original exception
                // is the one that reaches the caller.
                try
                {
                    Trace("Dortelio bootstrap failed: " + ex);
                    WriteState(enteredUtc, mode, "FAILED", false, false, ex.GetType().FullName ?? ex.GetType().Name, ex.Message ?? "", compatibilityBridgeAssembly);
                    ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "FAILED", compatibilityBridgeAssembly, false, false, ex.GetType().FullName ?? ex.GetType().Name, ex.Message ?? "", pluginExecutionStarted: false);
                }
                catch
                {
                }

                // A bare rethrow keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Clears the platform and Cecil results so that a later state write does not report
        /// results left by an earlier call.
        /// </summary>
        static private void InitializeContext()
        {
            _platformState = null;
            _cecilPlatformAssemblies = Array.Empty<CecilPlatformAssemblyState>();
            _gameRoot = ResolveGameRoot();
            _runtimeDirectory = RootLayout.RuntimeDirectory(_gameRoot);
            _compatibilityDirectory = Path.Combine(_runtimeDirectory, "Compatibility");
            // A default only; both run paths replace it with the directory that holds the resolved
            // bridge assembly.
            _bepInExCoreDirectory = Path.Combine(_gameRoot, "BepInEx", "core");
        }

        static private void MigrateLegacyRoot()
        {
            if (_rootMigration is not null)
            {
                return;
            }

            // A failed migration does not stop the bootstrap; it is recorded as one failure, and
            // the state file serializes that record.
            try
            {
                _rootMigration = RootLayout.Migrate(_gameRoot!, Trace);
            }
            catch (Exception ex)
            {
                _rootMigration = new RootLayout.MigrationResult { Failed = 1 };
                Trace("Dortelio folder migration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The check and the set are one atomic step, so only the first call proceeds, even when
        /// two threads call at once; every later call throws.
        /// </summary>
        static public void RunCompatibility()
        {
            if (Interlocked.CompareExchange(ref _compatibilityStartupAttempted, 1, 0) != 0)
            {
                throw new InvalidOperationException("Compatibility startup has already been attempted.");
            }

            InitializeContext();
            MigrateLegacyRoot();
            // Installed before any BepInEx type loads, so that the dependencies those assemblies
            // pull in can be found in the search directories.
            InstallAssemblyResolvers();
            Type environmentVariables = LoadRequiredType("BepInEx.Preloader.Core", "BepInEx.Preloader.Core.EnvVars");
            // Looks only for a static LoadVars that takes no parameters, whether public or not.
            MethodInfo? loadVars = environmentVariables.GetMethod("LoadVars", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (loadVars is null)
            {
                throw new MissingMethodException(environmentVariables.FullName, "LoadVars");
            }

            // CreateDelegate<Action> fails unless the method returns void, which gives the method
            // a second shape check.
            loadVars.CreateDelegate<Action>().Invoke();
            RunSolmeRelNativePreloader(DateTimeOffset.UtcNow.ToString("O"), CompatibilityBootstrapMode);
        }

        /// <summary>
        /// Shared by both entry points; the state outputs report the mode the caller passes in.
        /// </summary>
        static private void RunSolmeRelNativePreloader(string enteredUtc, string mode)
        {
            string compatibilityBridgeAssembly = ResolveCompatibilityBridgePath();
            // This path does not check that the bridge file exists; only its folder is used. With
            // the default setting, the folder is <game root>/BepInEx/core, the same as the
            // default.
            string resolvedBepInExCoreDirectory = Path.GetDirectoryName(compatibilityBridgeAssembly) ?? _bepInExCoreDirectory!;
            _bepInExCoreDirectory = resolvedBepInExCoreDirectory;

            InstallAssemblyResolvers();
            AddSearchDirectoriesToDoorstopEnvironment(resolvedBepInExCoreDirectory);
            // The PLANNED and RUNNING states go only through ChainloaderBoundary; the platform and
            // Cecil results reach the JSON state file at the next WriteState, for example Start's
            // READY.
            ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "PLANNED", compatibilityBridgeAssembly, false, false, "", "Dortelio resolved runtime paths and is preparing its owned IL2CPP preloader path.");
            string processPath = ResolveProcessPath();
            string managedPath = ResolveManagedPath();
            string[] dllSearchDirectories = ResolveDllSearchDirectories();
            Trace("Dortelio native path setting BepInEx compatibility paths for API compatibility.");
            // Captured before the Cecil registrations so that the platform snapshot comes from
            // before this path changed anything.
            _platformState = BootstrapEnvironment.CapturePlatform();
            CompatibilityPathInitializer.Initialize(LoadRequiredType("BepInEx.Core", "BepInEx.Paths"), processPath, Path.Combine(_gameRoot!, "BepInEx"), managedPath, dllSearchDirectories);
            // Registers both the managed folder and its parent; a failure is returned as a status
            // with a "failed" value, not thrown.
            _cecilPlatformAssemblies = new[]
            {
                BootstrapEnvironment.RegisterCecilDirectory(managedPath),
                BootstrapEnvironment.RegisterCecilDirectory(Path.GetDirectoryName(managedPath))
            };
            foreach (var state in _cecilPlatformAssemblies)
            {
                if (state.Status == "failed")
                {
                    Trace("Dortelio Cecil platform assembly warning for " + state.Directory + ": " + state.Error);
                }
            }

            // Removing first keeps a single subscription even though InstallAssemblyResolvers
            // already added this handler.
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAppDomainAssembly;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAppDomainAssembly;
            ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "RUNNING", compatibilityBridgeAssembly, false, false, "", "Dortelio set compatibility paths and is invoking the IL2CPP preloader phase directly.");
            Trace("Dortelio native path invoking Dortelio IL2CPP preloader phase runner.");
            var runner = new IL2CPPPreloaderRunner(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, compatibilityBridgeAssembly, enteredUtc, mode, Trace);
            runner.Run();
        }

        /// <summary>
        /// Order: Doorstop's process path if set; otherwise the AppDomain friendly name, if a file
        /// by that name exists under the game root; otherwise a fixed executable name under the
        /// game root.
        /// </summary>
        static private string ResolveProcessPath()
        {
            string? configured = Environment.GetEnvironmentVariable("DOORSTOP_PROCESS_PATH");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return Path.GetFullPath(configured);
            }

            string? friendlyName = AppDomain.CurrentDomain.FriendlyName;
            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                string friendlyPath = Path.Combine(_gameRoot!, friendlyName);
                if (File.Exists(friendlyPath))
                {
                    return Path.GetFullPath(friendlyPath);
                }
            }

            return Path.Combine(_gameRoot!, "SonsOfTheForest.exe");
        }

        /// <summary>
        /// Without the Doorstop variable this falls back to a runtime folder under the game root
        /// named by the running runtime version, for example &lt;game
        /// root&gt;/dotnet/shared/Microsoft.NETCore.App/6.0.7 on runtime 6.0.7.
        /// </summary>
        static private string ResolveManagedPath()
        {
            string? configured = Environment.GetEnvironmentVariable("DOORSTOP_MANAGED_FOLDER_DIR");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(_gameRoot!, "dotnet", "shared", "Microsoft.NETCore.App", Environment.Version.ToString())
                : Path.GetFullPath(configured);
        }

        /// <summary>
        /// Doorstop's entries come first, and Distinct keeps the first occurrence, so a configured
        /// folder keeps its place ahead of the built-in ones. Duplicates that differ only in case
        /// are dropped, and so are folders that do not exist.
        /// </summary>
        static private string[] ResolveDllSearchDirectories()
        {
            string? configured = Environment.GetEnvironmentVariable("DOORSTOP_DLL_SEARCH_DIRS");
            return (string.IsNullOrWhiteSpace(configured)
                    ? Array.Empty<string>()
                    : configured.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                .Concat(SearchDirectories())
                .Where(directory => !string.IsNullOrWhiteSpace(directory))
                .Select(directory => Path.GetFullPath(directory))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists)
                .ToArray();
        }

        /// <summary>
        /// Used only in compatibility-bridge mode. Unlike the native path, this path fails early
        /// when the bridge file is missing.
        /// </summary>
        static private void DelegateToCompatibilityBridge(string enteredUtc, string mode)
        {
            string compatibilityBridgeAssembly = ResolveCompatibilityBridgePath();
            if (!File.Exists(compatibilityBridgeAssembly))
            {
                ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "FAILED", compatibilityBridgeAssembly, false, false, typeof(FileNotFoundException).FullName ?? nameof(FileNotFoundException), "Dortelio bootstrap compatibility bridge was not found.");
                // Start's catch then records FAILED a second time, with the same exception type.
                throw new FileNotFoundException("Dortelio bootstrap compatibility bridge was not found.", compatibilityBridgeAssembly);
            }

            string resolvedBepInExCoreDirectory = Path.GetDirectoryName(compatibilityBridgeAssembly) ?? _bepInExCoreDirectory!;
            _bepInExCoreDirectory = resolvedBepInExCoreDirectory;

            ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "PLANNED", compatibilityBridgeAssembly, false, false, "", "Dortelio resolved the chainloader bridge and prepared the compatibility plan.");

            InstallAssemblyResolvers();
            AddSearchDirectoriesToDoorstopEnvironment(resolvedBepInExCoreDirectory);
            // Saved so the finally block can restore it; if it was unset, setting it back to null
            // removes the variable again.
            string? previousChainloaderPath = Environment.GetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH");
            try
            {
                Environment.SetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH", compatibilityBridgeAssembly);
                WriteState(enteredUtc, mode, "DELEGATING", true, false, "", "Dortelio bootstrap is entering the IL2CPP compatibility facade after rewriting DOORSTOP_INVOKE_DLL_PATH.", compatibilityBridgeAssembly);
                ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "DELEGATING", compatibilityBridgeAssembly, true, false, "", "Dortelio is invoking the IL2CPP compatibility facade from the owned chainloader boundary.");
                Trace("Loading compatibility bridge " + compatibilityBridgeAssembly + ".");
                // Loaded into the default context, so the bridge shares the assemblies that the
                // resolvers below supply.
                Assembly bridgeAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(compatibilityBridgeAssembly);
                // The bridge is expected to expose its own Doorstop.Entrypoint with a public,
                // parameterless, static Start; a missing type throws a TypeLoadException here.
                Type entrypoint = bridgeAssembly.GetType("Doorstop.Entrypoint", throwOnError: true, ignoreCase: false)!;
                MethodInfo start = entrypoint.GetMethod("Start", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)
                    ?? throw new MissingMethodException("Doorstop.Entrypoint", "Start");
                start.Invoke(null, null);
                ChainloaderBoundary.WriteState(_gameRoot!, _runtimeDirectory!, _compatibilityDirectory!, _bepInExCoreDirectory!, enteredUtc, mode, "READY", compatibilityBridgeAssembly, true, true, "", "The IL2CPP compatibility facade returned to the Dortelio chainloader boundary.");
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Rethrows the bridge's own exception with its original stack, instead of the
                // reflection wrapper, so Start records the real exception type and message.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // Never reached, because the line above always throws.
                throw;
            }
            finally
            {
                Environment.SetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH", previousChainloaderPath);
            }
        }

        /// <summary>
        /// Removing a handler that is not subscribed does nothing, so this can run on every path
        /// and still leave exactly one subscription per event.
        /// </summary>
        static private void InstallAssemblyResolvers()
        {
            AssemblyLoadContext.Default.Resolving -= ResolveManagedAssembly;
            AssemblyLoadContext.Default.Resolving += ResolveManagedAssembly;
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAppDomainAssembly;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAppDomainAssembly;
        }

        static private Assembly? ResolveManagedAssembly(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            return ResolveAssembly(assemblyName);
        }

        static private Assembly? ResolveAppDomainAssembly(object? sender, ResolveEventArgs args)
        {
            // args.Name is a full display name; parsing it keeps only the simple name for the
            // lookup.
            return ResolveAssembly(new AssemblyName(args.Name));
        }

        static private Assembly? ResolveAssembly(AssemblyName assemblyName)
        {
            // Returning null lets the runtime try other handlers or report its normal load
            // failure.
            if (assemblyName is null || string.IsNullOrWhiteSpace(assemblyName.Name))
            {
                return null;
            }

            // Matches on the simple name alone, so version, culture and public key token play no
            // part here.
            return BootstrapAssemblies.FindOrLoad(assemblyName.Name, SearchDirectories());
        }

        static private Assembly LoadRequiredAssembly(string assemblyName)
        {
            Assembly? assembly = ResolveAssembly(new AssemblyName(assemblyName));
            // Resolves the name directly instead of through the events, so it works before any
            // handler is installed.
            return assembly ?? throw new FileNotFoundException("Dortelio bootstrap could not resolve compatibility assembly: " + assemblyName + ".", assemblyName + ".dll");
        }

        static private Type LoadRequiredType(string assemblyName, string typeName)
        {
            // throwOnError makes a missing type fail with TypeLoadException, so the null-forgiving
            // operator never hides a null.
            return LoadRequiredAssembly(assemblyName).GetType(typeName, throwOnError: true, ignoreCase: false)!;
        }

        /// <summary>
        /// Lazy: each enumeration reads the fields at that moment, so it picks up a core directory
        /// that was replaced. The order is the lookup priority.
        /// </summary>
        static private IEnumerable<string> SearchDirectories()
        {
            yield return _runtimeDirectory!;
            yield return _compatibilityDirectory!;
            yield return _bepInExCoreDirectory!;
            yield return Path.Combine(_gameRoot!, "BepInEx", "patchers");
            yield return Path.Combine(_gameRoot!, "BepInEx", "plugins");
            yield return Path.Combine(_gameRoot!, "BepInEx", "plugins", "OpenACAILoader");
        }

        /// <summary>
        /// Publishes the folders through Doorstop's search variable, so that code reading the
        /// variable later sees them too.
        /// </summary>
        static private void AddSearchDirectoriesToDoorstopEnvironment(string bridgeDirectory)
        {
            string[] searchDirectories = SearchDirectories()
                .Append(bridgeDirectory)
                .Where(directory => !string.IsNullOrWhiteSpace(directory))
                .Select(directory => Path.GetFullPath(directory))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists)
                .ToArray();
            string currentSearchDirectories = Environment.GetEnvironmentVariable("DOORSTOP_DLL_SEARCH_DIRS") ?? "";
            // Existing entries are kept first, unchanged, and only the new folders are appended.
            // For example, an existing "A" merged with "A" and "B" gives "A;B" on Windows.
            string[] mergedSearchDirectories = string.IsNullOrWhiteSpace(currentSearchDirectories)
                ? searchDirectories
                : currentSearchDirectories
                    .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .Concat(searchDirectories)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            Environment.SetEnvironmentVariable("DOORSTOP_DLL_SEARCH_DIRS", string.Join(Path.PathSeparator, mergedSearchDirectories));
        }

        static private string ResolveCompatibilityBridgePath()
        {
            string? configuredPath = Environment.GetEnvironmentVariable(CompatibilityBridgeEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(configuredPath))
            {
                configuredPath = DefaultCompatibilityBridgePath;
            }

            // A relative setting, such as the default BepInEx/core/BepInEx.Unity.IL2CPP.dll, is
            // resolved against the game root, not the current directory.
            return Path.IsPathRooted(configuredPath)
                ? Path.GetFullPath(configuredPath)
                : Path.GetFullPath(Path.Combine(_gameRoot!, configuredPath));
        }

        /// <summary>
        /// The directory of Doorstop's process path; if the variable is unset or has no directory
        /// part, the current directory is used instead.
        /// </summary>
        static private string ResolveGameRoot()
        {
            string? processPath = Environment.GetEnvironmentVariable("DOORSTOP_PROCESS_PATH");
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                string? directory = Path.GetDirectoryName(processPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    return Path.GetFullPath(directory);
                }
            }

            return Path.GetFullPath(Environment.CurrentDirectory);
        }

        /// <summary>
        /// Every failure is swallowed, so logging can never interrupt the bootstrap.
        /// </summary>
        static private void Trace(string message)
        {
            try
            {
                lock (SyncRoot)
                {
                    string gameRoot = string.IsNullOrWhiteSpace(_gameRoot) ? Environment.CurrentDirectory : _gameRoot!;
                    string logPath = Path.Combine(gameRoot, LogFileName);
                    // Reopens only when the target path changes, such as the first call after
                    // InitializeContext moves the log from the current directory to the game root.
                    if (!string.Equals(logPath, _traceLogPath, StringComparison.OrdinalIgnoreCase))
                    {
                        OpenTraceLog(logPath);
                    }

                    _traceWriter?.WriteLine(DateTimeOffset.UtcNow.ToString("O") + " " + message);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the current writer before the old file is renamed, so the rename is not blocked
        /// by this process's own handle.
        /// </summary>
        static private void OpenTraceLog(string logPath)
        {
            _traceWriter?.Dispose();
            _traceWriter = null;
            try
            {
                if (File.Exists(logPath))
                {
                    // Keeps one earlier log. solmerel-bootstrap.log becomes
                    // solmerel-bootstrap.previous.log, replacing any older copy. If the move
                    // fails, the new lines are appended to the existing file.
                    File.Move(logPath, Path.ChangeExtension(logPath, ".previous.log"), true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // If this throws, _traceLogPath stays unchanged and the next Trace tries again.
            // FileShare.ReadWrite lets other processes read the log while it is open, and
            // AutoFlush writes each line at once so it survives a crash.
            _traceWriter = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true
            };
            _traceLogPath = logPath;
        }

        /// <summary>
        /// Overwrites a single JSON snapshot in the runtime directory on each call, so only the
        /// latest status stays in the file. Errors are swallowed, including the one Path.Combine
        /// throws when InitializeContext never set the runtime directory.
        /// </summary>
        static private void WriteState(string enteredUtc, string mode, string status, bool delegatedToCompatibilityBridge, bool compatibilityBridgeReturned, string exceptionType, string detail, string compatibilityBridgeAssembly)
        {
            try
            {
                string statePath = Path.Combine(_runtimeDirectory!, StateFileName);
                // Text fields go through StateJson.Escape, while nested objects use the camel-case
                // serializer options; a platform state that was never captured is written as null.
                string json = "{" + Environment.NewLine +
                    "  \"schema\": 1," + Environment.NewLine +
                    "  \"serviceKey\": \"solmerel.loader.bootstrap\"," + Environment.NewLine +
                    "  \"enteredUtc\": \"" + StateJson.Escape(enteredUtc) + "\"," + Environment.NewLine +
                    "  \"updatedUtc\": \"" + DateTimeOffset.UtcNow.ToString("O") + "\"," + Environment.NewLine +
                    "  \"status\": \"" + StateJson.Escape(status) + "\"," + Environment.NewLine +
                    "  \"mode\": \"" + StateJson.Escape(mode) + "\"," + Environment.NewLine +
                    "  \"doorstopTargetOwnedBySolmeRel\": true," + Environment.NewLine +
                    "  \"platform\": " + JsonSerializer.Serialize(_platformState, StateJsonOptions) + "," + Environment.NewLine +
                    "  \"cecilPlatformAssemblies\": " + JsonSerializer.Serialize(_cecilPlatformAssemblies, StateJsonOptions) + "," + Environment.NewLine +
                    "  \"delegatedToCompatibilityBridge\": " + StateJson.JsonBool(delegatedToCompatibilityBridge) + "," + Environment.NewLine +
                    "  \"compatibilityBridgeReturned\": " + StateJson.JsonBool(compatibilityBridgeReturned) + "," + Environment.NewLine +
                    "  \"bootstrapAssembly\": \"" + StateJson.Escape(typeof(ChainloaderBoundary).Assembly.Location ?? "") + "\"," + Environment.NewLine +
                    "  \"compatibilityBridgeAssembly\": \"" + StateJson.Escape(compatibilityBridgeAssembly) + "\"," + Environment.NewLine +
                    "  \"runtimeDirectory\": \"" + StateJson.Escape(_runtimeDirectory ?? "") + "\"," + Environment.NewLine +
                    "  \"rootMigration\": " + JsonSerializer.Serialize(_rootMigration, StateJsonOptions) + "," + Environment.NewLine +
                    "  \"bepInExCoreDirectory\": \"" + StateJson.Escape(_bepInExCoreDirectory ?? "") + "\"," + Environment.NewLine +
                    "  \"exceptionType\": \"" + StateJson.Escape(exceptionType) + "\"," + Environment.NewLine +
                    "  \"detail\": \"" + StateJson.Escape(detail) + "\"" + Environment.NewLine +
                    "}" + Environment.NewLine;
                ChainloaderBoundary.WriteStateFile(statePath, json);
            }
            catch
            {
            }
        }
    }
}
