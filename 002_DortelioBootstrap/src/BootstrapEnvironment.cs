/*
 * Reports the runtime's OS and architecture identity, and adds the .dll files of one directory to
 * the runtime's trusted platform assembly list. CapturePlatform only reads RuntimeInformation and
 * Environment. RegisterCecilDirectory reads and rewrites the AppDomain data slot named by
 * TrustedPlatformAssemblies, so it changes process-wide state. Both methods return plain state
 * objects instead of throwing. RegisterCecilDirectory turns any exception into a Status of failed
 * plus an Error message, and the list stays untouched when the failure comes before SetData.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dortelio.Bootstrap
{
    // Platform identity belongs to Dortelio. RuntimeInformation is the
    // Microsoft-supported API for the current OS and process architecture.
    // No BepInEx PlatformHelper setup runs, so bootstrap has no irreversible
    // MonoMod.Utils.PlatformHelper state change.
    internal static class BootstrapEnvironment
    {
        /// <summary>
        /// Data key that is read and rewritten below; its value is a list of assembly file paths
        /// joined by Path.PathSeparator.
        /// </summary>
        const string TrustedPlatformAssemblies = "TRUSTED_PLATFORM_ASSEMBLIES";

        /// <summary>
        /// Takes a one-time snapshot; the two architectures are stored as enum names through
        /// ToString.
        /// </summary>
        internal static BootstrapPlatformState CapturePlatform()
        {
            return new BootstrapPlatformState
            {
                OsDescription        = RuntimeInformation.OSDescription,
                OsArchitecture       = RuntimeInformation.OSArchitecture.ToString(),
                ProcessArchitecture  = RuntimeInformation.ProcessArchitecture.ToString(),
                Is64BitProcess       = Environment.Is64BitProcess,
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            };
        }

        // Appends the directory's Cecil assemblies to the trusted platform
        // assembly list: existing entries remain first and files that are
        // already listed are not appended again.
        internal static CecilPlatformAssemblyState RegisterCecilDirectory(string directory)
        {
            // Directory starts as the raw argument, or empty for null, so a report exists even
            // when validation stops early; it is replaced by the full path once that is computed.
            var state = new CecilPlatformAssemblyState { Directory = directory ?? "" };
            try
            {
                if (string.IsNullOrWhiteSpace(directory)) {
                    state.Status = "no-directory";
                    return state;
                }
                directory = Path.GetFullPath(directory);
                state.Directory = directory;
                if (!Directory.Exists(directory)) {
                    state.Status = "missing-directory";
                    return state;
                }

                // On Windows, C:\G\A.dll and c:\g\a.dll count as the same entry; on other
                // platforms the comparison is exact.
                var comparer = OperatingSystem.IsWindows()
                    ? StringComparer.OrdinalIgnoreCase
                    : StringComparer.Ordinal;
                string[] additions = Directory.GetFiles(directory, "*.dll",
                    SearchOption.TopDirectoryOnly);
                // Sorting gives a stable append order whatever order the file system enumerates
                // files in.
                Array.Sort(additions, comparer);

                object existingValue = AppDomain.CurrentDomain.GetData(TrustedPlatformAssemblies);
                // A non-string value is refused by throwing, which the catch turns into status
                // failed without touching the slot.
                if (existingValue is not null && existingValue is not string) {
                    throw new InvalidOperationException(
                        "The Cecil platform assembly list is not a string; leaving it unchanged.");
                }
                string existing = existingValue as string ?? "";
                var seen = new HashSet<string>(existing.Split(Path.PathSeparator,
                    StringSplitOptions.RemoveEmptyEntries), comparer);
                // seen.Add returns false for paths already listed or already taken from this
                // directory, so Where keeps only new ones. Example: existing entries a.dll and
                // b.dll (full paths) and a directory holding b.dll and c.dll yield only c.dll,
                // AddedCount 1 and status registered.
                string[] newEntries = additions.Where(seen.Add).ToArray();
                if (newEntries.Length != 0) {
                    string tail = string.Join(Path.PathSeparator, newEntries);
                    string platformAssemblies = existing.Length == 0
                        ? tail
                        : existing + Path.PathSeparator + tail;
                    AppDomain.CurrentDomain.SetData(TrustedPlatformAssemblies,
                        platformAssemblies);
                }
                state.AddedCount = newEntries.Length;
                state.Status = newEntries.Length == 0 ? "unchanged" : "registered";
            }
            catch (Exception exception) {
                state.Status = "failed";
                state.Error = exception.GetType().Name + ": " + exception.Message;
            }
            return state;
        }
    }

    internal sealed class BootstrapPlatformState
    {
        public string Source => "System.Runtime.InteropServices.RuntimeInformation";
        public bool BepInExPlatformSetupUsed => false;
        public bool MonoModPlatformStateChanged => false;
        public string OsDescription { get; init; }
        public string OsArchitecture { get; init; }
        public string ProcessArchitecture { get; init; }
        public bool Is64BitProcess { get; init; }
        public bool Is64BitOperatingSystem { get; init; }
    }

    internal sealed class CecilPlatformAssemblyState
    {
        public string Directory { get; set; } = "";
        public string Status { get; set; } = "not-started";
        public int AddedCount { get; set; }
        public string Error { get; set; } = "";
    }
}
