/*
 * Fills the static UnityInfo metadata of the BepInEx Unity layer through reflection instead of
 * calling its own initialization. Initialize reads paths from BepInEx.Paths, falls back to
 * searching the game root, and checks that the executable and data folder exist. It then finds a
 * version value and writes PlayerPath, GameDataPath, Version and the initialized field.
 * DetermineVersion tries sources in order: the ManagerVersionLookup files, the executable's
 * version resource, a fixed version when UnityEngine.CoreModule.dll exists, and finally a default
 * instance. Each step records what it used in the returned state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Dortelio.Bootstrap;

internal static class UnityInfoInitializer
{
    /// <summary>
    /// Data-folder files probed in this order. Each file is read at its listed byte offsets for a
    /// null-terminated string, and the first string that parses as a version wins.
    /// </summary>
    private static readonly ManagerLookup[] ManagerVersionLookup =
    {
        new("globalgamemanagers", 20, 48),
        new("data.unity3d", 18),
        new("mainData", 20)
    };

    internal static UnityInfoInitializationState Initialize(
        string gameRoot,
        Func<string, string, Type> loadRequiredType,
        Action<string>? trace)
    {
        if (loadRequiredType is null) throw new ArgumentNullException(nameof(loadRequiredType));

        var state = new UnityInfoInitializationState
        {
            OpenAcaiOwned = true,
            BepInExUnityInfoInitializeUsed = false
        };

        // loadRequiredType receives an assembly simple name and a full type name. Paths that are
        // missing, unreadable or blank come back as empty strings and are replaced below.
        var pathsType = loadRequiredType("BepInEx.Core", "BepInEx.Paths");
        state.ExecutablePath = GetStaticString(pathsType, "ExecutablePath");
        state.GameDataPath = GetStaticString(pathsType, "GameDataPath");
        state.ManagedPath = GetStaticString(pathsType, "ManagedPath");
        state.GameRootPath = GetStaticString(pathsType, "GameRootPath");

        // Only the executable and data paths get fallbacks. ManagedPath and GameRootPath keep
        // whatever was read.
        if (string.IsNullOrWhiteSpace(state.ExecutablePath))
            state.ExecutablePath = FindExecutablePath(gameRoot);
        if (string.IsNullOrWhiteSpace(state.GameDataPath))
            state.GameDataPath = FindGameDataPath(gameRoot, state.ExecutablePath);

        // The paths are normalized and checked before any UnityInfo member is written. An
        // unresolved path therefore throws here and leaves UnityInfo untouched.
        state.ExecutablePath = Path.GetFullPath(state.ExecutablePath);
        state.GameDataPath = Path.GetFullPath(state.GameDataPath);
        state.ExecutableExists = File.Exists(state.ExecutablePath);
        state.GameDataPathExists = Directory.Exists(state.GameDataPath);

        if (!state.ExecutableExists)
            throw new FileNotFoundException("Dortelio could not resolve the Unity player executable.", state.ExecutablePath);
        if (!state.GameDataPathExists)
            throw new DirectoryNotFoundException("Dortelio could not resolve the Unity game data path: " + state.GameDataPath);

        var unityInfoType = loadRequiredType("BepInEx.Unity.Common", "BepInEx.Unity.Common.UnityInfo");
        state.UnityInfoType = unityInfoType.FullName ?? "";
        // The field is read before anything is written, so the state shows whether it was already
        // set. A missing or unreadable field counts as false.
        state.UnityInfoAlreadyInitialized = GetStaticBoolField(unityInfoType, "initialized");

        // The declared type of Version decides which Parse method and constructor are looked up,
        // so the built value fits the setter.
        var versionProperty = unityInfoType.GetProperty("Version", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        if (versionProperty is null)
            throw new MissingMemberException(unityInfoType.FullName, "Version");

        var version = DetermineVersion(state.GameDataPath, state.ExecutablePath, versionProperty.PropertyType, state);

        // The setters throw on a missing member or accessor. The initialized field is written
        // last, so it is set only after all three setters succeeded.
        SetStaticProperty(unityInfoType, "PlayerPath", state.ExecutablePath);
        SetStaticProperty(unityInfoType, "GameDataPath", state.GameDataPath);
        SetStaticProperty(unityInfoType, "Version", version);
        SetStaticBoolField(unityInfoType, "initialized", true);

        state.UnityInfoPropertiesSet = true;
        // The field is re-read to record whether the write took effect, rather than assuming it
        // did.
        state.UnityInfoInitializedFieldSet = GetStaticBoolField(unityInfoType, "initialized");
        state.UnityVersion = Convert.ToString(version) ?? "";
        state.Detail = "Dortelio initialized UnityInfo compatibility metadata from " + state.UnityVersionSource + ".";
        trace?.Invoke("Dortelio Unity info initialized: " + state.Detail);
        return state;
    }

    private static object? DetermineVersion(
        string gameDataPath,
        string executablePath,
        Type unityVersionType,
        UnityInfoInitializationState state)
    {
        foreach (var lookup in ManagerVersionLookup)
        {
            var parsed = lookup.TryLookup(gameDataPath, unityVersionType, out var raw);
            if (parsed is not null)
            {
                state.UnityVersionSource = lookup.FileName;
                state.UnityVersionRaw = raw;
                return parsed;
            }
        }

        // Any failure reading the executable's version resource falls through to the next source.
        // ProductVersion is tried before FileVersion.
        try
        {
            var info = FileVersionInfo.GetVersionInfo(executablePath);
            foreach (var candidate in new[] { info.ProductVersion, info.FileVersion })
            {
                var parsed = TryParseUnityVersion(unityVersionType, candidate);
                if (parsed is not null)
                {
                    state.UnityVersionSource = "executable-version-info";
                    state.UnityVersionRaw = candidate ?? "";
                    return parsed;
                }
            }
        }
        catch
        {
            // Executable version metadata is a fallback only.
        }

        // When BepInEx gave no managed path, the Managed folder under the data path is used.
        var managedPath = string.IsNullOrWhiteSpace(state.ManagedPath)
            ? Path.Combine(gameDataPath, "Managed")
            : state.ManagedPath;
        var coreModule = Path.Combine(managedPath, "UnityEngine.CoreModule.dll");
        if (File.Exists(coreModule))
        {
            // The presence of the module fixes the version at 2017.0.0. This step is skipped if
            // the type has no public constructor taking three ushort values.
            var parsed = TryCreateUnityVersion(unityVersionType, 2017, 0, 0);
            if (parsed is not null)
            {
                state.UnityVersionSource = "managed-coremodule-fallback";
                state.UnityVersionRaw = "2017.0.0";
                return parsed;
            }
        }

        state.UnityVersionSource = "default";
        state.UnityVersionRaw = "";
        // This last resort needs a parameterless constructor or a value type. Otherwise Activator
        // throws, and the exception leaves Initialize before anything is set.
        return Activator.CreateInstance(unityVersionType);
    }

    /// <summary>
    /// Calls a public static Parse(string) with the trimmed text. It returns null for blank input,
    /// a missing Parse method, or any exception, so callers can move on to the next candidate.
    /// </summary>
    private static object? TryParseUnityVersion(Type unityVersionType, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        try
        {
            var parseMethod = unityVersionType.GetMethod(
                "Parse",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string) }, null);
            if (parseMethod is not null)
                return parseMethod.Invoke(null, new object?[] { value.Trim() });
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static object? TryCreateUnityVersion(Type unityVersionType, int major, int minor, int build)
    {
        try
        {
            var constructor = unityVersionType.GetConstructor(new[] { typeof(ushort), typeof(ushort), typeof(ushort) });
            if (constructor is not null)
                return constructor.Invoke(new object[] { (ushort)major, (ushort)minor, (ushort)build });
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Prefers the hard-coded executable name in the game root. Failing that, it takes the first
    /// top-level .exe whose name does not start with UnityCrashHandler, in file-system listing
    /// order. If nothing is found, it still returns the hard-coded path, so the existence check in
    /// Initialize reports that path.
    /// </summary>
    private static string FindExecutablePath(string gameRoot)
    {
        var sotf = Path.Combine(gameRoot ?? "", "SonsOfTheForest.exe");
        if (File.Exists(sotf)) return sotf;

        if (Directory.Exists(gameRoot))
        {
            foreach (var candidate in Directory.GetFiles(gameRoot, "*.exe", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(candidate);
                if (!name.StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }

        return sotf;
    }

    private static string FindGameDataPath(string gameRoot, string executablePath)
    {
        // For example, with a blank gameRoot and executable root\Game.exe, root becomes root and
        // root\Game_Data is tried first. If that folder is missing, root\Data is returned without
        // being checked.
        var root = string.IsNullOrWhiteSpace(gameRoot) ? Path.GetDirectoryName(executablePath) ?? "" : gameRoot;
        var exeName = Path.GetFileNameWithoutExtension(executablePath);
        var namedData = Path.Combine(root ?? "", exeName + "_Data");
        if (Directory.Exists(namedData)) return namedData;

        return Path.Combine(root ?? "", "Data");
    }

    /// <summary>
    /// Returns an empty string when the property is missing, its getter throws, or its value is
    /// null. Callers treat all three as "not set".
    /// </summary>
    private static string GetStaticString(Type type, string propertyName)
    {
        try
        {
            var value = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            return Convert.ToString(value) ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static void SetStaticProperty(Type type, string propertyName, object? value)
    {
        var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        if (property is null)
            throw new MissingMemberException(type.FullName, propertyName);

        var setter = property.GetSetMethod(nonPublic: true);
        if (setter is null)
            throw new MissingMethodException(type.FullName, "set_" + propertyName);

        setter.Invoke(null, new[] { value });
    }

    /// <summary>
    /// Returns false when the field is missing, its value cannot be converted, or reading fails.
    /// </summary>
    private static bool GetStaticBoolField(Type type, string fieldName)
    {
        try
        {
            var field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            return field is not null && Convert.ToBoolean(field.GetValue(null));
        }
        catch
        {
            return false;
        }
    }

    private static void SetStaticBoolField(Type type, string fieldName, bool value)
    {
        var field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        if (field is null)
            throw new MissingFieldException(type.FullName, fieldName);

        field.SetValue(null, value);
    }

    /// <summary>
    /// Pairs a data-folder file name with the byte offsets where a version string may start.
    /// </summary>
    private sealed class ManagerLookup
    {
        private readonly int[] _offsets;

        internal ManagerLookup(string fileName, params int[] offsets)
        {
            FileName = fileName;
            _offsets = offsets ?? Array.Empty<int>();
        }

        internal string FileName { get; }

        /// <summary>
        /// Offsets are tried in order. A missing file, an I/O error, or no parsable string at any
        /// offset all return null and leave versionText empty.
        /// </summary>
        internal object? TryLookup(string gameDataPath, Type unityVersionType, out string versionText)
        {
            versionText = "";
            try
            {
                var path = Path.Combine(gameDataPath ?? "", FileName);
                if (!File.Exists(path)) return null;

                using var stream = File.OpenRead(path);
                foreach (var offset in _offsets)
                {
                    var candidate = ReadNullTerminatedAscii(stream, offset);
                    var parsed = UnityInfoInitializer.TryParseUnityVersion(unityVersionType, candidate);
                    if (parsed is not null)
                    {
                        versionText = candidate;
                        return parsed;
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Reads printable ASCII bytes (32 to 126) from the offset up to a zero byte, so the bytes
        /// a, b, 0 give "ab". An out-of-range offset, a non-printable byte, a 65th character, or
        /// end of file before the terminator all yield an empty string.
        /// </summary>
        private static string ReadNullTerminatedAscii(Stream stream, int offset)
        {
            if (stream is null || offset < 0 || offset >= stream.Length)
                return "";

            stream.Position = offset;
            Span<char> chars = stackalloc char[64];
            var count = 0;
            while (stream.Position < stream.Length)
            {
                var value = stream.ReadByte();
                if (value == 0) return new string(chars[..count]);
                // Because the zero check comes before the length check, exactly 64 characters
                // followed by a terminator still succeed.
                if (value < 32 || value > 126 || count == chars.Length) return "";
                chars[count++] = (char)value;
            }

            return "";
        }
    }
}
