/*
 * Installs a Harmony prefix on the game's BlobTransport.ProcessBlock that drops blocks whose
 * source endpoint differs from the transport's connected endpoint, before the original method
 * runs. InstallHarmonyPatches does its work at most once per process. It checks the supplied
 * Harmony support snapshot, then reports each stage through PublishState. PublishState both stores
 * an immutable BlobTransportState for the State property and registers that state as a service
 * under ServiceKey. The prefix BeforeBlock uses only the patched instance and its endpoint
 * argument, and shares with the installer nothing but the one-shot failure-logging flag.
 */
using System;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using Sons.BlobNetworking;

namespace Dortelio.Sons
{
    public static class BlobTransport
    {
        public const string ServiceKey = "solmerel.sons.blobTransport";

        /// <summary>
        /// Set to 1 by the first install call through Interlocked.Exchange. Later calls see the
        /// previous value 1 and return at once, even if the first attempt ended as Disabled or
        /// Failed.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// One-shot flag: only the first exception thrown while checking an endpoint is logged.
        /// Later failures still reject their block, but silently.
        /// </summary>
        private static int _reportedEndpointFailure;

        private static BlobTransportState _state = new BlobTransportState(
            BlobHookStatus.NotAttempted,
            "The blob endpoint guard has not been installed.");

        /// <summary>
        /// Volatile read pairs with the Volatile.Write in PublishState. Each published state is a
        /// new object that is never changed afterwards, so readers on any thread get a consistent
        /// status and detail pair.
        /// </summary>
        public static BlobTransportState State => Volatile.Read(ref _state);

        internal static void InstallHarmonyPatches(
            HarmonySupportSnapshot support,
            Action<string> addStartupWarning)
        {
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            {
                return;
            }

            // A null snapshot or a false SafeForHarmonyPatches flag publishes Disabled and adds a
            // startup warning; no patch is attempted.
            if (support == null || !support.SafeForHarmonyPatches)
            {
                string detail = support?.Detail
                    ?? "Harmony support information is unavailable.";
                PublishState(BlobHookStatus.Disabled, detail);
                addStartupWarning?.Invoke(
                    "Blob endpoint guard was not installed: " + detail);
                return;
            }

            PublishState(
                BlobHookStatus.Installing,
                "Registering the blob endpoint guard.");

            try
            {
                // Looks up the overload by its exact parameter types, the Il2Cpp byte array and
                // the endpoint. A null result is turned into MissingMethodException so it takes
                // the same Failed path as a Harmony error.
                var processBlock = AccessTools.Method(
                    typeof(global::Sons.BlobNetworking.BlobTransport),
                    "ProcessBlock",
                    new[]
                    {
                        typeof(Il2CppStructArray<byte>),
                        typeof(BlobTransportEndpoint)
                    });
                if (processBlock == null)
                {
                    throw new MissingMethodException(
                        typeof(global::Sons.BlobNetworking.BlobTransport).FullName,
                        "ProcessBlock(Byte[], BlobTransportEndpoint)");
                }

                // Priority.First and the before list ask Harmony to order this prefix ahead of
                // other prefixes, including any registered under the sonssdk_harmony id.
                var prefix = new HarmonyMethod(
                    typeof(BlobTransport).GetMethod(
                        nameof(BeforeBlock),
                        global::System.Reflection.BindingFlags.Static
                            | global::System.Reflection.BindingFlags.NonPublic)!)
                {
                    priority = Priority.First,
                    before = new[] { "sonssdk_harmony" }
                };

                var harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-blob-endpoint");

                harmony.Patch(prefix: prefix, original: processBlock);
            }
            catch (Exception ex)
            {
                // Any exception ends here, including the MissingMethodException above. The warning
                // carries the full exception text, and Installed is never published on this path.
                PublishState(
                    BlobHookStatus.Failed,
                    "Blob endpoint guard registration failed; native patch state is uncertain.");
                addStartupWarning?.Invoke(
                    "Blob endpoint guard failed: " + ex);
                return;
            }

            PublishState(
                BlobHookStatus.Installed,
                "Blob endpoint guard registration succeeded. Live transfer enforcement remains unverified.");
        }

        /// <summary>
        /// Harmony prefix: returning true lets ProcessBlock run and returning false skips it. __1
        /// is Harmony's by-index binding of the second argument, the endpoint the block came from.
        /// With no connected endpoint yet, every block passes. Otherwise only a non-null endpoint
        /// equal to the connected one passes. Example: connected to A, a block from B returns
        /// false, and a block with a null endpoint also returns false.
        /// </summary>
        private static bool BeforeBlock(
            global::Sons.BlobNetworking.BlobTransport __instance,
            BlobTransportEndpoint __1)
        {
            try
            {
                if (__instance == null)
                {
                    return false;
                }

                var connectedEndpoint = __instance._connectEp;
                if (connectedEndpoint == null)
                {
                    return true;
                }

                return __1 != null && connectedEndpoint.Equals(__1);
            }
            catch (global::System.Exception exception)
            {
                // Exchange returns the previous value, so only the first caller ever sees 0 and
                // writes the log line.
                if (Interlocked.Exchange(ref _reportedEndpointFailure, 1) == 0)
                {
                    // Logging errors are swallowed so nothing can propagate out of the prefix into
                    // the game's block processing.
                    try
                    {
                        RuntimeEntryPoint.LogSource?.LogWarning(
                            "Blob block rejected because its source endpoint could not be checked ("
                                + exception.GetType().FullName
                                + "). Further endpoint failures will not be logged.");
                    }
                    catch
                    {
                    }
                }

                return false;
            }
        }

        private static void PublishState(
            BlobHookStatus status,
            string detail)
        {
            var state = new BlobTransportState(status, detail);
            Volatile.Write(ref _state, state);
            Modding.SetService(ServiceKey, state);
        }
    }

    /// <summary>
    /// Immutable status and detail pair. A new instance is created for every transition and never
    /// modified.
    /// </summary>
    public sealed class BlobTransportState
    {
        internal BlobTransportState(
            BlobHookStatus status,
            string detail)
        {
            Status = status;
            Detail = detail;
        }

        public BlobHookStatus Status { get; }

        public string Detail { get; }
    }
}
