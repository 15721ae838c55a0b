/*
 * Looks up and runs seven native type publication hooks in the loaded Il2CppInterop runtime, and
 * gathers each outcome into a Report. For each hook, Publish finds a public static
 * PublishDuringBootstrap(nint) by reflection and reports "unavailable" if it is missing. It then
 * requires Windows x64. It also requires exactly one loaded module in the game assembly's
 * directory that exports the bootstrap-window query, and that query must answer 1. Only then does
 * it install the class-init resolver and invoke the hook with the export's address. Exceptions
 * inside the try become a "failed" Publication: NotSupportedException is logged at Info and
 * anything else at Warning.
 */
namespace Dortelio.Preloader;

using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

internal static class InteropNativeTypeRegistration
{
    /// <summary>
    /// Publishes in a fixed order: audio type, MovieTexture, WWW, NavMesh, video, EventDebugger,
    /// style enum. Each call catches its own exceptions, so one failure does not stop the rest.
    /// Report's parameters are in a different order, so arguments go by the record's positions, not
    /// the call order.
    /// </summary>
    internal static Report TryPublish(string gameAssemblyPath)
    {
        var audioType = Publish(
            gameAssemblyPath,
            "NativeAudioTypeRegistration",
            "audio type");
        var movieTexture = Publish(
            gameAssemblyPath,
            "NativeMovieTextureRegistration",
            "MovieTexture");
        var www = Publish(
            gameAssemblyPath,
            "NativeWwwRegistration",
            "WWW");
        var navMesh = Publish(
            gameAssemblyPath,
            "NativeNavMeshRegistration",
            "NavMesh");
        var video = Publish(
            gameAssemblyPath,
            "NativeVideoRegistration",
            "video");
        var eventDebugger = Publish(
            gameAssemblyPath,
            "NativeEventDebuggerRegistration",
            "EventDebugger");
        var styleEnum = Publish(
            gameAssemblyPath,
            "NativeStyleEnumRegistration",
            "style enum");
        return new Report(
            navMesh,
            video,
            eventDebugger,
            styleEnum,
            audioType,
            movieTexture,
            www);
    }

    private static Publication Publish(
        string gameAssemblyPath,
        string registrationName,
        string label)
    {
        try
        {
            // Passing false makes GetType return null for a missing type instead of throwing.
            // Together with the ?. below, a missing type ends as "unavailable" rather than
            // "failed".
            var registration = typeof(IL2CPP)
                .Assembly
                .GetType("Il2CppInterop.Runtime.Injection." + registrationName, false);
            // Only a public static overload taking exactly one nint matches; any other overload
            // leaves method null.
            var method = registration?.GetMethod(
                "PublishDuringBootstrap",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static,
                null,
                [typeof(nint)],
                null);
            if (method is null)
            {
                return new Publication(
                    "unavailable",
                    $"The loaded runtime has no native {label} publication contract.");
            }
            // This check runs before the platform test, so a bad signature is reported even on
            // other platforms. Both cases throw NotSupportedException, which the catch logs at
            // Info.
            if (method.ReturnType != typeof(void) ||
                method.ContainsGenericParameters)
            {
                throw new NotSupportedException(
                    $"The native {label} publication contract has an unsupported signature.");
            }
            if (!OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                throw new NotSupportedException(
                    "Early native type publication requires Windows x64.");
            }

            // Both this path and each module path are made absolute before the case-insensitive
            // directory comparison, so relative input still matches.
            var gameDirectory = Path.GetDirectoryName(
                Path.GetFullPath(gameAssemblyPath));
            var bootstrapWindow = nint.Zero;
            using var currentProcess = Process.GetCurrentProcess();
            foreach (ProcessModule module in currentProcess.Modules)
            {
                using (module)
                {
                    // A module counts only if it sits in the game assembly's directory and has the
                    // named export. Modules elsewhere are skipped even if they export it.
                    if (!string.Equals(
                            Path.GetDirectoryName(Path.GetFullPath(module.FileName)),
                            gameDirectory,
                            StringComparison.OrdinalIgnoreCase) ||
                        !NativeLibrary.TryGetExport(
                            module.BaseAddress,
                            "SolmeRel_IsIl2CppBootstrapWindow",
                            out var export))
                    {
                        continue;
                    }
                    // A second matching module throws instead of picking one. This keeps the hook
                    // from receiving an ambiguous host.
                    if (bootstrapWindow != nint.Zero)
                    {
                        throw new NotSupportedException(
                            "More than one native bootstrap host is loaded.");
                    }
                    bootstrapWindow = export;
                }
            }
            // If no module matched, the pointer is zero and the short-circuit skips the native
            // call. Otherwise the export is called with 1 and must return 1; any other result
            // throws InvalidOperationException, which is logged as a warning.
            if (bootstrapWindow == nint.Zero ||
                Marshal.GetDelegateForFunctionPointer<BootstrapWindow>(
                    bootstrapWindow)(
                    1u) !=
                1)
            {
                throw new InvalidOperationException(
                    "The native host does not expose an active initial bootstrap interval.");
            }

            // The resolver is installed before each invocation, so it can run up to seven times;
            // its result is ignored.
            InteropClassInitResolver.TryInstall(gameAssemblyPath);
            // The hook receives the export's address, not the value it returned.
            method.Invoke(null, [bootstrapWindow]);
            InteropGenerationDiagnostics.Log(
                LogLevel.Info,
                $"Published the native {label} declaration graph before MonoManager initialization.");
            return new Publication(
                "published",
                $"Native {label} publication completed during the initial bootstrap interval.");
        }
        catch (Exception exception)
        {
            // method.Invoke wraps the hook's exceptions in TargetInvocationException. Unwrapping
            // lets a NotSupportedException thrown by the hook be classified like the ones thrown
            // above.
            if (exception is System.Reflection.TargetInvocationException wrapped &&
                wrapped.InnerException is not null)
            {
                exception = wrapped.InnerException;
            }
            if (exception is NotSupportedException)
            {
                InteropGenerationDiagnostics.Log(
                    LogLevel.Info,
                    $"Early {label} publication is not available for this player build ({exception.Message}); the engine cache is left as it is.");
            }
            else
            {
                InteropGenerationDiagnostics.Log(
                    LogLevel.Warning,
                    $"Early {label} publication did not complete; no late engine-cache repair was attempted.",
                    exception);
            }
            return new Publication(
                "failed",
                InteropGenerationDiagnostics.Message(exception));
        }
    }

    /// <summary>
    /// The native query takes a 32-bit unsigned value and returns a 32-bit int; Winapi selects the
    /// platform's default calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int BootstrapWindow(uint abi);

    internal sealed record Publication(
        string Status,
        string Detail);

    /// <summary>
    /// Status is one of "published", "unavailable" or "failed" from Publish, or "not-attempted"
    /// from NotAttempted.
    /// </summary>
    internal sealed record Report(
        Publication NavMesh,
        Publication Video,
        Publication EventDebugger,
        Publication StyleEnum,
        Publication AudioType,
        Publication MovieTexture,
        Publication Www)
    {
        /// <summary>
        /// Only the status words go into this summary; each Detail is left out.
        /// </summary>
        internal string Describe()
        {
            return
                $"Native type publication: NavMesh {NavMesh.Status}; video {Video.Status}; EventDebugger {EventDebugger.Status}; style enum {StyleEnum.Status}; audio type {AudioType.Status}; MovieTexture {MovieTexture.Status}; WWW {Www.Status}.";
        }

        /// <summary>
        /// Stands in when no publication run has produced a real Report; every entry has status
        /// "not-attempted" and its own text.
        /// </summary>
        internal static readonly Report NotAttempted = new(
            new Publication(
                "not-attempted",
                "Native NavMesh publication has not been attempted."),
            new Publication(
                "not-attempted",
                "Native video publication has not been attempted."),
            new Publication(
                "not-attempted",
                "Native EventDebugger publication has not been attempted."),
            new Publication(
                "not-attempted",
                "Native style enum publication has not been attempted."),
            new Publication(
                "not-attempted",
                "Native audio type publication has not been attempted."),
            new Publication(
                "not-attempted",
                "Native MovieTexture publication has not been attempted."),
            new Publication(
                "not-attempted",
                "Native WWW publication has not been attempted."));
    }
}
