/*
 * Turns one mod assembly and its manifest.json into a registered SonsMod. Activate reads the
 * manifest and fills in a default id, name and version. It rejects mods built for the other
 * platform, mods that need a newer loader, and mods marked as a library, then loads the assembly,
 * creates its mod type and copies manifest data, colours and asset bundle links onto it before
 * calling Register. Each rejection reports a short reason under the mod id and throws, and every
 * failure is also logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RedLoader;
using RedLoader.Utils;
using SonsSdk;
using SonsSdk.Attributes;

namespace Dortelio.Loader;

internal static class RedLoaderModActivation
{
    internal static SonsMod Activate(string assemblyPath, string? manifestPath)
    {
        string assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
        ManifestData? manifest = null;
        try
        {
            // The default location is a folder named after the assembly, placed next to it:
            // Mods/Foo.dll gives Mods/Foo/manifest.json. ModsDirectory is used when the path has
            // no directory part.
            manifestPath ??= Path.Combine(
                Path.GetDirectoryName(assemblyPath) ?? LoaderEnvironment.ModsDirectory,
                assemblyName,
                "manifest.json");
            manifest = ReadManifest(manifestPath, assemblyName);
            ValidateManifest(manifest, assemblyName);

            // Versions such as "1.2.3-beta" are accepted by dropping everything from the first
            // hyphen onward.
            if (!TryParseVersion(manifest.Version, out Version version))
            {
                throw Reject(
                    manifest.Id,
                    "Invalid mod version",
                    $"Invalid version '{manifest.Version}' in manifest for {manifest.Id}.");
            }

            manifest.VersionObject = version;
            Color logColor = ParseLogColor(manifest.LogColor);
            Assembly modAssembly = Assembly.LoadFrom(assemblyPath);
            Type[] types = modAssembly.GetTypes();
            // Takes the first concrete, non-open-generic SonsMod subclass in GetTypes order, so
            // any other subclasses in the assembly are ignored. GetTypes throws
            // ReflectionTypeLoadException when some types cannot load, and the catch below handles
            // that.
            Type? modType = types.FirstOrDefault(type => type.IsSubclassOf(typeof(SonsMod))
                && !type.IsAbstract
                && !type.ContainsGenericParameters);
            if (modType is null)
            {
                throw new InvalidOperationException($"No SonsMod implementation was found in {modAssembly.FullName}.");
            }

            List<AssetBundleAttribute> bundleAttributes = DiscoverAssetBundles(types);
            // The binding flags also allow a non-public parameterless constructor.
            SonsMod mod = (SonsMod)Activator.CreateInstance(
                modType,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                null,
                null)!;
            if (mod is null)
            {
                throw new InvalidOperationException($"Could not create an instance of {modType.FullName}.");
            }

            // The display name falls back to the id. For a two-part version such as 1.2,
            // System.Version reports Build as -1, and that value is passed on unchanged.
            mod.Info = new MelonInfoAttribute(
                mod.GetType(),
                string.IsNullOrEmpty(manifest.Name) ? manifest.Id : manifest.Name,
                version.Major,
                version.Minor,
                version.Build,
                manifest.Author,
                manifest.Url);
            mod.Manifest = manifest;
            mod.ModAssembly = modAssembly;
            mod.Priority = manifest.Priority;
            mod.ConsoleColor = logColor;
            mod.AuthorConsoleColor = RLog.DefaultTextColor;
            mod.SupportedGameVersion = manifest.GameVersion;
            mod.OptionalDependencies = manifest.Dependencies;
            mod.ID = manifest.Id;
            mod.CatalogLoader = RedLoaderCatalogs.LoadCatalogs;
            mod.AssetBundleAttrs = bundleAttributes;
            // Each bundle attribute gets a back-reference to the mod and the loader delegate
            // before Register is called.
            foreach (AssetBundleAttribute bundle in mod.AssetBundleAttrs)
            {
                bundle.Mod = mod;
                bundle.BundleLoader = RedLoaderAssets.LoadBundle;
            }

            // A false result from Register is reported under the mod id and thrown like any other
            // rejection.
            if (!mod.Register())
            {
                throw Reject(manifest.Id, "Mod registration failed", $"Mod '{manifest.Id}' failed to register.");
            }

            ReportLoaded(mod, assemblyName, manifest);
            return mod;
        }
        catch (Exception ex)
        {
            // Assembly load failures get their own report, keyed by the manifest id once the
            // manifest is read and by the assembly name before that. Every exception is then
            // logged and rethrown, including Reject exceptions that were already reported.
            if (ex is ReflectionTypeLoadException)
            {
                TryReport(() => SonsMod.ReportMod(manifest?.Id ?? assemblyName, "Could not load mod assembly"));
            }
            TryReport(() => RLog.Error(ex));
            throw;
        }
    }

    /// <summary>
    /// A reader exception is reported as an invalid manifest and rethrown, and a null result means
    /// the file is missing. A blank id, name and version default, in that order, to the assembly
    /// name, the id and "0.0.0", so a manifest with none of them takes the assembly name for both
    /// id and name.
    /// </summary>
    private static ManifestData ReadManifest(string path, string assemblyName)
    {
        ManifestData? manifest;
        try
        {
            manifest = SonsLoaderPlugin.ManifestReader.TryReadManifest(path);
        }
        catch
        {
            TryReport(() => SonsMod.ReportMod(assemblyName, "Invalid manifest.json"));
            throw;
        }

        if (manifest is null)
        {
            throw Reject(
                assemblyName,
                "Missing manifest.json",
                $"{assemblyName} does not have a manifest.json file. Expected: {path}");
        }

        if (string.IsNullOrWhiteSpace(manifest.Id))
        {
            manifest.Id = assemblyName;
        }

        if (string.IsNullOrWhiteSpace(manifest.Name))
        {
            manifest.Name = manifest.Id;
        }

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            manifest.Version = "0.0.0";
        }

        return manifest;
    }

    /// <summary>
    /// The platform is matched without regard to case and defaults to Client, and any value other
    /// than Client or Server passes both checks. A loaderVersion that cannot be parsed only logs a
    /// warning.
    /// </summary>
    private static void ValidateManifest(ManifestData manifest, string assemblyName)
    {
        string platform = string.IsNullOrWhiteSpace(manifest.Platform) ? "Client" : manifest.Platform;
        if (string.Equals(platform, "Client", StringComparison.OrdinalIgnoreCase)
            && LoaderEnvironment.IsDedicatedServer)
        {
            throw Reject(
                manifest.Id,
                "Client mod cannot be loaded on a dedicated server.",
                $"Mod {assemblyName} is a client mod and cannot be loaded on a dedicated server.");
        }

        if (string.Equals(platform, "Server", StringComparison.OrdinalIgnoreCase)
            && !LoaderEnvironment.IsDedicatedServer)
        {
            throw Reject(
                manifest.Id,
                "Server mod cannot be loaded on a client.",
                $"Mod {assemblyName} is a server mod and cannot be loaded on a client.");
        }

        if (!string.IsNullOrEmpty(manifest.LoaderVersion)
            && SemanticVersioning.Version.TryParse(manifest.LoaderVersion, out SemanticVersioning.Version loaderRequirement))
        {
            // With the running loader at 0.9.0, a required 1.0.0 fails and the mod is rejected,
            // while a required 0.8.5 passes.
            if (!IsLoaderCompatible(loaderRequirement))
            {
                throw Reject(
                    manifest.Id,
                    $"Requires RedLoader >={manifest.LoaderVersion}",
                    $"Mod {assemblyName} requires RedLoader {manifest.LoaderVersion}; " +
                    $"this Dortelio build supports up to {LoaderEnvironment.RedloaderVersion}.");
            }
        }
        else if (!string.IsNullOrEmpty(manifest.LoaderVersion))
        {
            TryReport(() => RLog.Warning(
                $"Mod {assemblyName} has an invalid loaderVersion '{manifest.LoaderVersion}'; ignoring it."));
        }

        if (manifest.Type == ManifestData.EAssemblyType.Library)
        {
            throw Reject(
                manifest.Id,
                "Is a library but was put into the mods folder.",
                $"{assemblyName} is a library but was put into the mods folder.");
        }
    }

    /// <summary>
    /// System.Version accepts only numeric parts, so the text is cut at the first hyphen and parsed
    /// again. A hyphen at position 0, no hyphen at all, or null text returns false.
    /// </summary>
    private static bool TryParseVersion(string text, out Version version)
    {
        if (Version.TryParse(text, out version))
        {
            return true;
        }

        int metadataSeparator = text?.IndexOf('-') ?? -1;
        return metadataSeparator > 0
            && Version.TryParse(text![..metadataSeparator], out version);
    }

    /// <summary>
    /// True when the required version is not above the running loader version, so loaderVersion
    /// acts as a minimum.
    /// </summary>
    private static bool IsLoaderCompatible(SemanticVersioning.Version required)
    {
        return new SemanticVersioning.Range($"<={LoaderEnvironment.RedloaderVersion}").IsSatisfied(required);
    }

    /// <summary>
    /// Collects the AssetBundleAttribute of each type that has one and links it in both directions
    /// with every public property carrying AssetReferenceAttribute. Types without the bundle
    /// attribute are skipped even if their properties carry references.
    /// </summary>
    private static List<AssetBundleAttribute> DiscoverAssetBundles(Type[] types)
    {
        var bundleAttributes = new List<AssetBundleAttribute>();
        foreach (Type type in types)
        {
            AssetBundleAttribute? bundleAttribute = type.GetCustomAttribute<AssetBundleAttribute>();
            if (bundleAttribute is null)
            {
                continue;
            }

            foreach (PropertyInfo property in type.GetProperties())
            {
                AssetReferenceAttribute? reference = property.GetCustomAttribute<AssetReferenceAttribute>();
                if (reference is null)
                {
                    continue;
                }

                reference.AssetBundle = bundleAttribute;
                reference.Property = property;
                bundleAttribute.AssetReferences.Add(reference);
            }

            bundleAttributes.Add(bundleAttribute);
        }

        return bundleAttributes;
    }

    /// <summary>
    /// Accepts an optional leading '#' followed by exactly six hex digits; anything else, including
    /// null or empty, gives the default colour. For example "#FF8000" parses to 0xFF8000, and
    /// because shifts bind tighter than &amp;, the result is R 255, G 128, B 0.
    /// </summary>
    private static Color ParseLogColor(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return RLog.DefaultMelonColor;
        }

        if (text.StartsWith("#"))
        {
            text = text[1..];
        }

        return text.Length == 6
            && int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value)
                ? Color.FromArgb(value >> 16 & 0xFF, value >> 8 & 0xFF, value & 0xFF)
                : RLog.DefaultMelonColor;
    }

    /// <summary>
    /// Reports the reason first, then returns the exception instead of throwing it, so callers can
    /// write throw Reject(...).
    /// </summary>
    private static InvalidOperationException Reject(string id, string reason, string message)
    {
        TryReport(() => SonsMod.ReportMod(id, reason));
        return new InvalidOperationException(message);
    }

    private static void ReportLoaded(SonsMod mod, string assemblyName, ManifestData manifest)
    {
        TryReport(() =>
        {
            // The warning fires only for a non-empty version with no dot that differs from the
            // running game's version string, such as "123" against a running "124". A dotted value
            // such as "1.0" never warns, and the mod stays loaded either way.
            if (!string.IsNullOrEmpty(manifest.GameVersion)
                && !manifest.GameVersion.Contains('.')
                && manifest.GameVersion != global::Sons.GameApplication.Version.GetVersionString())
            {
                TryReport(() => SonsMod.ReportMod(
                    manifest.Id,
                    "Mod was loaded, but was made for a different game version"));
                TryReport(() => RLog.Warning($"{assemblyName} is made for a different version of the game."));
                TryReport(() => RLog.Warning("The mod will still load, but may not work correctly."));
            }
        });

        TryReport(() => RLog.Msg(
            ConsoleColor.Magenta,
            $"Loaded mod {mod.Manifest.Name} for game {manifest.GameVersion}"));
    }

    /// <summary>
    /// Runs one report or log call and discards any exception it throws.
    /// </summary>
    private static void TryReport(Action report)
    {
        try
        {
            report();
        }
        catch
        {
            // Reporting must not change mod activation semantics if it is unavailable.
        }
    }
}
