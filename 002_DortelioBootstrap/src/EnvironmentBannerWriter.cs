/*
 * Gathers loader identity, component versions, runtime, executable and OS facts into an
 * EnvironmentBannerState, sets the console title, and sends the facts as banner lines to a
 * preloader logger object through reflection. Identity comes from a JSON manifest in the runtime
 * directory and from the product version of Dortelio.Loader.dll, where the text after '+' is taken
 * as the commit. A second JSON file supplies the commit when the DLL has none. Each probe catches
 * its own exceptions and returns null or an empty string, so missing files or a missing logger
 * leave fields blank instead of failing startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Dortelio.Bootstrap
{
    internal static class EnvironmentBannerWriter
    {
        private const string ManifestFileName = "openacai-loader.manifest.json";
        private const string FileManifestFileName = "openacai-loader-files.json";
        private const string DefaultLoaderName = "Dortelio Loader";
        private const string DefaultLoaderVersion = "development";
        private const string BepInExCompatibilityRuntimeVersion = "6.0.0";

        /// <summary>
        /// Matches the Windows RTL_OSVERSIONINFOEXW layout that RtlGetVersion fills in. The field
        /// order, the Unicode char set and the 128-character inline string must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RtlOsVersionInfoEx
        {
            public uint Size;
            public uint MajorVersion;
            public uint MinorVersion;
            public uint BuildNumber;
            public uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        /// <summary>
        /// Returns an NTSTATUS, where 0 means success.
        /// </summary>
        [DllImport("ntdll.dll", ExactSpelling = true)]
        private static extern int RtlGetVersion(ref RtlOsVersionInfoEx versionInfo);

        internal static EnvironmentBannerState Write(
            string gameRoot,
            string runtimeDirectory,
            object preloaderLog,
            Action<string> trace)
        {
            var state = new EnvironmentBannerState
            {
                SolmeRelOwned = true,
                BepInExChainloaderLogHelperUsed = false
            };

            // A null runtime directory makes both paths bare file names, which File.Exists
            // resolves against the current directory.
            string manifestPath = Path.Combine(runtimeDirectory ?? "", ManifestFileName);
            string fileManifestPath = Path.Combine(runtimeDirectory ?? "", FileManifestFileName);
            state.ManifestPath = manifestPath;
            state.FileManifestPath = fileManifestPath;

            (string Name, string Version, string DotnetRuntime) manifest = ReadManifestIdentity(manifestPath);
            (string Version, string Commit) core = ReadComponentVersion(runtimeDirectory, "Dortelio.Loader.dll");

            // ReadRootString turns a blank name into null, so a blank name and a missing name both
            // get the default.
            state.LoaderName = manifest.Name ?? DefaultLoaderName;
            state.LoaderVersion = ChooseLoaderVersion(manifest.Version, core.Version);
            state.BepInExCompatibilityRuntimeVersion = BepInExCompatibilityRuntimeVersion;
            // The DLL's commit wins. The file manifest is read only when the DLL gives none, and
            // the final "" keeps the field non-null for the whitespace check below.
            state.BuiltFromCommit = core.Commit ?? ReadSourceTrailCommit(fileManifestPath) ?? "";
            state.Components = DescribeComponents(runtimeDirectory, core.Version);
            state.ExpectedDotnetRuntime = manifest.DotnetRuntime ?? "";
            state.DotnetRuntime = RunningDotnetRuntime();
            state.ExecutablePath = FindExecutablePath(gameRoot);
            state.ExecutableLastWriteTime = GetLastWriteTime(state.ExecutablePath, gameRoot);
            // Depends on LoaderName, LoaderVersion and ExecutablePath, so those must be filled in
            // first.
            state.ConsoleTitle = BuildConsoleTitle(state.LoaderName, state.LoaderVersion, state.ExecutablePath);
            state.Platform = GetPlatformString();
            state.ProcessBitness = GetProcessBitnessString();
            state.ConsoleTitleSet = TrySetConsoleTitle(state.ConsoleTitle);

            // The &= operator on bool evaluates both sides, so every later line is still tried
            // after one fails. BannerWritten ends true only if each attempted line succeeded, and
            // a null preloaderLog makes every call false.
            bool logWritten = Log(preloaderLog, "LogMessage", state.ConsoleTitle);
            logWritten &= Log(preloaderLog, "LogMessage", "BepInEx compatibility runtime " + state.BepInExCompatibilityRuntimeVersion + "; RedLoader/SonsSDK compatibility is handled by " + state.LoaderName);
            if (!string.IsNullOrWhiteSpace(state.BuiltFromCommit))
            {
                logWritten &= Log(preloaderLog, "LogMessage", "Built from commit " + state.BuiltFromCommit);
            }
            if (!string.IsNullOrWhiteSpace(state.Components))
            {
                logWritten &= Log(preloaderLog, "LogInfo", "Loader components: " + state.Components);
            }
            // The warning needs both versions. The comparison is whole-string ignoring case, so
            // manifest "8.0.1" matches a running ".NET 8.0.1" once the prefix is stripped.
            if (state.ExpectedDotnetRuntime.Length > 0 &&
                state.DotnetRuntime.Length > 0 &&
                !string.Equals(state.ExpectedDotnetRuntime, state.DotnetRuntime, StringComparison.OrdinalIgnoreCase))
            {
                logWritten &= Log(preloaderLog, "LogWarning", "This loader package expects .NET " + state.ExpectedDotnetRuntime + " but the game started .NET " + state.DotnetRuntime + ". Reinstall the loader's dotnet folder, doorstop_config.ini and Dortelio/Runtime/Dortelio.Loader.runtimeconfig.json together.");
            }
            if (!string.IsNullOrWhiteSpace(state.ExecutableLastWriteTime))
            {
                logWritten &= Log(preloaderLog, "LogInfo", "Game executable: " + Path.GetFileName(state.ExecutablePath) + ", dated " + state.ExecutableLastWriteTime);
            }
            logWritten &= Log(preloaderLog, "LogInfo", "System platform: " + state.Platform);
            logWritten &= Log(preloaderLog, "LogInfo", "Process bitness: " + state.ProcessBitness);

            state.BannerWritten = logWritten;
            state.Detail = logWritten
                ? "Dortelio submitted the loader banner and platform facts to the preloader logger without BepInEx ChainloaderLogHelper."
                : "Dortelio could not submit every loader banner line to the preloader logger.";
            trace?.Invoke("Dortelio environment banner initialized: " + state.Detail);
            return state;
        }

        private static string BuildConsoleTitle(string loaderName, string loaderVersion, string executablePath)
        {
            string gameName = string.IsNullOrWhiteSpace(executablePath)
                ? "SonsOfTheForest"
                : Path.GetFileNameWithoutExtension(executablePath);
            // Covers a path such as ".exe" whose name part is empty.
            if (string.IsNullOrWhiteSpace(gameName))
            {
                gameName = "SonsOfTheForest";
            }

            // For example, "Dortelio Loader v1.2.0 by SolmeRel - SonsOfTheForest".
            return loaderName + " v" + loaderVersion + " by SolmeRel - " + gameName;
        }

        /// <summary>
        /// Chooses which version to show from the manifest version and the DLL's product version.
        /// </summary>
        private static string ChooseLoaderVersion(string manifestVersion, string coreVersion)
        {
            if (manifestVersion == null)
            {
                // With no manifest version, the DLL version is used, or "development" if that is
                // also missing.
                return coreVersion ?? DefaultLoaderVersion;
            }

            // The more detailed DLL version is used only when it extends the manifest version. For
            // example, manifest "1.2.0" with DLL "1.2.0-beta" gives "1.2.0-beta", while DLL
            // "2.0.0" gives "1.2.0".
            if (coreVersion == null || !coreVersion.StartsWith(manifestVersion, StringComparison.OrdinalIgnoreCase))
            {
                return manifestVersion;
            }

            return coreVersion;
        }

        /// <summary>
        /// If only the core is found at 1.2.0, this gives "Bootstrap missing, Preloader missing,
        /// Core 1.2.0". All three missing gives "", and the banner then skips the line.
        /// </summary>
        private static string DescribeComponents(string runtimeDirectory, string coreVersion)
        {
            string bootstrapVersion = ReadComponentVersion(runtimeDirectory, "Dortelio.Bootstrap.dll").Version;
            string preloaderVersion = ReadComponentVersion(runtimeDirectory, "Dortelio.Preloader.dll").Version;
            if (bootstrapVersion == null && preloaderVersion == null && coreVersion == null)
            {
                return "";
            }

            return "Bootstrap " + (bootstrapVersion ?? "missing") +
                ", Preloader " + (preloaderVersion ?? "missing") +
                ", Core " + (coreVersion ?? "missing");
        }

        /// <summary>
        /// A missing file, a blank product version or any exception gives (null, null).
        /// </summary>
        private static (string Version, string Commit) ReadComponentVersion(string runtimeDirectory, string fileName)
        {
            try
            {
                string path = Path.Combine(runtimeDirectory ?? "", fileName);
                if (!File.Exists(path))
                {
                    return (null, null);
                }

                string productVersion = FileVersionInfo.GetVersionInfo(path).ProductVersion;
                if (string.IsNullOrWhiteSpace(productVersion))
                {
                    return (null, null);
                }

                // For example, "1.2.0+abc" becomes ("1.2.0", "abc"). A version without '+' has no
                // commit.
                int plus = productVersion.IndexOf('+');
                return plus < 0
                    ? (productVersion, null)
                    : (productVersion.Substring(0, plus), productVersion.Substring(plus + 1));
            }
            catch
            {
                return (null, null);
            }
        }

        private static string RunningDotnetRuntime()
        {
            // For example, ".NET 8.0.1" becomes "8.0.1". A description that does not start with
            // ".NET " is returned whole.
            string description = RuntimeInformation.FrameworkDescription ?? "";
            if (!description.StartsWith(".NET ", StringComparison.Ordinal))
            {
                return description;
            }

            return description.Substring(".NET ".Length);
        }

        /// <summary>
        /// Tries the running process's main module, then SonsOfTheForest.exe in the game root, then
        /// any other top-level .exe, and returns "" if none is found.
        /// </summary>
        private static string FindExecutablePath(string gameRoot)
        {
            try
            {
                // The Process object is disposed by the using block. A MainModule failure is
                // swallowed, and the file-system search runs next.
                using (Process process = Process.GetCurrentProcess())
                {
                    string fileName = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
                    {
                        return fileName;
                    }
                }
            }
            catch
            {
            }

            try
            {
                string defaultPath = Path.Combine(gameRoot ?? "", "SonsOfTheForest.exe");
                if (File.Exists(defaultPath))
                {
                    return defaultPath;
                }

                if (Directory.Exists(gameRoot))
                {
                    // The first executable the file system lists wins. Files starting with
                    // UnityCrashHandler are passed over.
                    foreach (string candidate in Directory.GetFiles(gameRoot, "*.exe", SearchOption.TopDirectoryOnly))
                    {
                        if (!Path.GetFileName(candidate).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
                        {
                            return candidate;
                        }
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// When there is no executable, falls back to the game folder's own timestamp. The result
        /// uses DateTime.ToString, so its format follows the current culture, and "" makes the
        /// banner skip the line.
        /// </summary>
        private static string GetLastWriteTime(string executablePath, string gameRoot)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
                {
                    return File.GetLastWriteTime(executablePath).ToString();
                }

                if (!string.IsNullOrWhiteSpace(gameRoot) && Directory.Exists(gameRoot))
                {
                    return Directory.GetLastWriteTime(gameRoot).ToString();
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Returns false for a blank title or for any exception thrown by the Console.Title setter.
        /// </summary>
        private static bool TrySetConsoleTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            try
            {
                Console.Title = title;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives a name and bitness such as "Windows 10 64-bit" or "Linux 64-bit". Other systems
        /// use RuntimeInformation.OSDescription.
        /// </summary>
        private static string GetPlatformString()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Version version = GetWindowsVersion();
                string name = "Windows";
                // Windows 11 still reports major version 10, so only a build of 22000 or higher
                // tells it apart. For example, 10.0.22631 gives "Windows 11". Versions not matched
                // here stay plain "Windows".
                if (version.Major >= 10 && version.Build >= 22000)
                {
                    name = "Windows 11";
                }
                else if (version.Major >= 10)
                {
                    name = "Windows 10";
                }
                else if (version.Major == 6 && version.Minor == 3)
                {
                    name = "Windows 8.1";
                }
                else if (version.Major == 6 && version.Minor == 2)
                {
                    name = "Windows 8";
                }
                else if (version.Major == 6 && version.Minor == 1)
                {
                    name = "Windows 7";
                }

                return name + " " + GetOperatingSystemBitnessSuffix();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "macOS " + GetOperatingSystemBitnessSuffix();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "Linux " + GetOperatingSystemBitnessSuffix();
            }

            return RuntimeInformation.OSDescription + " " + GetOperatingSystemBitnessSuffix();
        }

        private static Version GetWindowsVersion()
        {
            try
            {
                // RtlGetVersion reads Size to know which structure it was given, so Size must be
                // set before the call.
                var versionInfo = new RtlOsVersionInfoEx
                {
                    Size = (uint)Marshal.SizeOf<RtlOsVersionInfoEx>()
                };
                if (RtlGetVersion(ref versionInfo) == 0)
                {
                    return new Version((int)versionInfo.MajorVersion, (int)versionInfo.MinorVersion, (int)versionInfo.BuildNumber);
                }
            }
            catch
            {
            }

            // Used when the call returns a non-zero status or throws, for example when ntdll
            // cannot be loaded.
            return Environment.OSVersion.Version;
        }

        /// <summary>
        /// For example, a 64-bit Arm64 system gives "64-bit ARM64".
        /// </summary>
        private static string GetOperatingSystemBitnessSuffix()
        {
            string bitness = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
            {
                return bitness + " ARM64";
            }

            if (RuntimeInformation.OSArchitecture == Architecture.Arm)
            {
                return bitness + " ARM";
            }

            return bitness;
        }

        private static string GetProcessBitnessString()
        {
            // For example, "64-bit (x64)".
            return (Environment.Is64BitProcess ? "64-bit" : "32-bit") + " (" + GetArchitectureName(RuntimeInformation.ProcessArchitecture) + ")";
        }

        private static string GetArchitectureName(Architecture architecture)
        {
            if (architecture == Architecture.X64)
            {
                return "x64";
            }

            if (architecture == Architecture.X86)
            {
                return "x86";
            }

            if (architecture == Architecture.Arm64)
            {
                return "arm64";
            }

            if (architecture == Architecture.Arm)
            {
                return "arm";
            }

            // Other architectures use their enum name in lower case.
            return architecture.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Reads name and version from the root object and dotnetRuntime from the nested runtime
        /// object. A missing file, bad JSON or any other failure gives (null, null, null).
        /// </summary>
        private static (string Name, string Version, string DotnetRuntime) ReadManifestIdentity(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return (null, null, null);
                }

                using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path)))
                {
                    JsonElement root = document.RootElement;
                    // A runtime property that is not an object makes ReadRootString return null,
                    // so only that field is lost.
                    string dotnetRuntime = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("runtime", out JsonElement runtime)
                        ? ReadRootString(runtime, "dotnetRuntime")
                        : null;
                    return (ReadRootString(root, "name"), ReadRootString(root, "version"), dotnetRuntime);
                }
            }
            catch
            {
            }

            return (null, null, null);
        }

        /// <summary>
        /// Returns null when the element is not an object, the property is missing or not a string,
        /// or the value is blank.
        /// </summary>
        private static string ReadRootString(JsonElement root, string propertyName)
        {
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty(propertyName, out JsonElement property) ||
                property.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            string value = property.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Follows sourceTrail.solmeRelLoader.commit. Any missing level, wrong JSON kind or parse
        /// failure gives null. An empty commit string is returned as is, and the banner then skips
        /// it.
        /// </summary>
        private static string ReadSourceTrailCommit(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path)))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object ||
                        !root.TryGetProperty("sourceTrail", out JsonElement sourceTrail) ||
                        sourceTrail.ValueKind != JsonValueKind.Object ||
                        !sourceTrail.TryGetProperty("solmeRelLoader", out JsonElement loader) ||
                        loader.ValueKind != JsonValueKind.Object ||
                        !loader.TryGetProperty("commit", out JsonElement commit) ||
                        commit.ValueKind != JsonValueKind.String)
                    {
                        return null;
                    }

                    return commit.GetString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Calls a public instance method taking one object parameter on the logger by name. It
        /// returns false for a null source, a missing method, or any exception, including one
        /// thrown inside the logger.
        /// </summary>
        private static bool Log(object logSource, string methodName, object data)
        {
            if (logSource == null)
            {
                return false;
            }

            try
            {
                // The method is looked up again on every call, so each level name can resolve on
                // its own.
                MethodInfo method = logSource.GetType().GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(object) },
                    null);
                if (method == null)
                {
                    return false;
                }

                method.Invoke(logSource, new object[] { data });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
