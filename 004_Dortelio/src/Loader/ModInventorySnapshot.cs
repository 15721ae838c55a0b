using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dortelio.Loader;

/// <summary>
/// Public read-only view of one ModInventoryEntry.
/// </summary>
public sealed class ModInfo
{
    /// <summary>
    /// Every value is read once here, so this view does not follow later changes made to the entry.
    /// </summary>
    internal ModInfo(ModInventoryEntry entry)
    {
        Id = entry.Id;
        Name = entry.Name;
        DisplayName = entry.DisplayName;
        Version = entry.Version;
        Author = entry.Author;
        SourceFamily = entry.SourceFamily;
        LoaderType = entry.LoaderType;
        ManifestType = entry.ManifestType;
        ManifestPath = entry.ManifestPath;
        PackagePath = entry.PackagePath;
        AssemblyPath = entry.AssemblyPath;
        AssemblySize = entry.AssemblySize;
        AssemblyVersion = entry.AssemblyVersion;
        ExpectedLocation = entry.ExpectedLocation;
        InstallSource = entry.InstallSource;
        Store = entry.Store;
        Enabled = entry.Enabled;
        // The public name is Hosted, but the value comes from HostedByOpenAcai.
        Hosted = entry.HostedByOpenAcai;
        Hostable = entry.Hostable;
        HasAssembly = entry.HasAssembly;
        HasConfig = entry.HasConfig;
        ConfigPath = entry.ConfigPath;
        DataOnly = entry.DataOnly;
        Issue = entry.Issue;
        IssueCode = entry.IssueCode;
        Status = entry.Status;
        // IsLibrary is computed once here, while the family flags below are computed on each read.
        // Both use the same get-only LoaderType, so they always agree.
        IsLibrary = ModLoaderTypes.IsLibrary(entry.LoaderType);
    }

    public string? Id { get; }
    public string? Name { get; }
    public string DisplayName { get; }
    public string? Version { get; }
    public string? Author { get; }
    public string SourceFamily { get; }
    public string LoaderType { get; }
    public string? ManifestType { get; }
    public string? ManifestPath { get; }
    public string? PackagePath { get; }
    public string? AssemblyPath { get; }
    public long? AssemblySize { get; }
    public string? AssemblyVersion { get; }
    public string ExpectedLocation { get; }
    public string InstallSource { get; }
    public string? Store { get; }
    public bool Enabled { get; }
    public bool Hosted { get; }
    public bool Hostable { get; }
    public bool HasAssembly { get; }
    public bool HasConfig { get; }
    public string? ConfigPath { get; }
    public bool DataOnly { get; }
    public string? Issue { get; }
    public string? IssueCode { get; }
    public string Status { get; }
    public bool IsLibrary { get; }
    public bool IsOpenAcai => ModLoaderTypes.IsOpenAcai(LoaderType);
    public bool IsLegacyRedLoader => ModLoaderTypes.IsLegacyRedLoader(LoaderType);
    public bool IsLegacyBepInEx => ModLoaderTypes.IsLegacyBepInEx(LoaderType);
    /// <summary>
    /// Either an issue text or an issue code counts. Null, empty or whitespace-only values count as
    /// no issue.
    /// </summary>
    public bool HasIssue => !string.IsNullOrWhiteSpace(Issue) || !string.IsNullOrWhiteSpace(IssueCode);
}

/// <summary>
/// Public read-only view of the scanner's ModInventoryState, split by family.
/// </summary>
public sealed class ModInventorySnapshot
{
    private ModInventorySnapshot(IReadOnlyList<ModInfo> entries, bool vortexDeploymentDetected, string? vortexStagingPath)
    {
        Entries = entries;
        VortexDeploymentDetected = vortexDeploymentDetected;
        VortexStagingPath = vortexStagingPath;
        // Mods and Libraries split Entries into two parts: each entry lands in exactly one. With
        // 10 entries and 3 libraries, Mods holds 7.
        Mods = entries.Where(entry => !entry.IsLibrary).ToArray();
        Libraries = entries.Where(entry => entry.IsLibrary).ToArray();
        HostedEntries = entries.Where(entry => entry.Hosted).ToArray();
        // No library filter is applied here; "bepinex-plugin" never ends in "-library", so nothing
        // is lost.
        LegacyBepInExPlugins = entries.Where(entry => ModLoaderTypes.IsLegacyBepInEx(entry.LoaderType)).ToArray();
        // RedLoader libraries are left out, so they appear only in Libraries. OpenAcaiMods below
        // keeps its libraries.
        LegacyRedLoaderMods = entries.Where(entry => ModLoaderTypes.IsLegacyRedLoader(entry.LoaderType) && !entry.IsLibrary).ToArray();
        OpenAcaiMods = entries.Where(entry => ModLoaderTypes.IsOpenAcai(entry.LoaderType)).ToArray();
    }

    public IReadOnlyList<ModInfo> Entries { get; }
    public IReadOnlyList<ModInfo> Mods { get; }
    public IReadOnlyList<ModInfo> Libraries { get; }
    public IReadOnlyList<ModInfo> HostedEntries { get; }
    public IReadOnlyList<ModInfo> LegacyBepInExPlugins { get; }
    public IReadOnlyList<ModInfo> LegacyRedLoaderMods { get; }
    /// <summary>Dortelio-native packages, libraries included.</summary>
    public IReadOnlyList<ModInfo> OpenAcaiMods { get; }
    /// <summary>
    /// Returns the same list instance as OpenAcaiMods.
    /// </summary>
    public IReadOnlyList<ModInfo> SolmeRelMods => OpenAcaiMods;
    public bool VortexDeploymentDetected { get; }
    public string? VortexStagingPath { get; }

    public static ModInventorySnapshot Empty() => new ModInventorySnapshot(Array.Empty<ModInfo>(), false, null);

    internal static ModInventorySnapshot FromInternal(ModInventoryState? state)
    {
        // A null state or a null entry list gives the empty snapshot. Null entries inside the list
        // are dropped below.
        if (state?.Entries == null)
        {
            return Empty();
        }

        return new ModInventorySnapshot(
            state.Entries.Where(entry => entry != null).Select(entry => new ModInfo(entry)).ToArray(),
            state.VortexDeploymentDetected,
            state.VortexStagingPath);
    }
}

/// <summary>
/// One group of the inventory catalog, such as "mods" or "libraries".
/// </summary>
public sealed class ModInventoryCatalogSection
{
    internal ModInventoryCatalogSection(string id, string displayName, string description, int count)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        Count = count;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public int Count { get; }
}

/// <summary>
/// The inventory grouped from ModInventoryState.Summary.
/// </summary>
public sealed class ModInventoryCatalogSnapshot
{
    private ModInventoryCatalogSnapshot(ModInventorySummary? summary)
    {
        // Counts come from the scanner's summary, not from the entries, so they can differ from
        // ModInventorySnapshot if the two disagree. A Total of 12 with 3 Libraries gives 9 mods.
        ModCount = summary == null ? 0 : summary.Total - summary.Libraries;
        LibraryCount = summary?.Libraries ?? 0;
        LegacyRedLoaderModCount = summary?.LegacyRedLoader ?? 0;
        LegacyBepInExPluginCount = summary?.LegacyBepInEx ?? 0;
        // With 4 RedLoader mods and 2 BepInEx plugins, this gives 6.
        CompatibilityEntryCount = LegacyRedLoaderModCount + LegacyBepInExPluginCount;
        HostedCount = summary?.Hosted ?? 0;
        // Without a summary there are no sections, and TryGetSection always returns false. With a
        // summary the section order is fixed.
        Sections = summary == null
            ? Array.Empty<ModInventoryCatalogSection>()
            : new[]
            {
                new ModInventoryCatalogSection("mods", "Mods", "Mods of every loader, libraries excluded.", ModCount),
                new ModInventoryCatalogSection("openacai", "Dortelio", "Dortelio-native mods.", summary.OpenAcai),
                new ModInventoryCatalogSection("redloader", "RedLoader", "Legacy RedLoader mods.", LegacyRedLoaderModCount),
                new ModInventoryCatalogSection("bepinex", "BepInEx", "Legacy BepInEx plugins.", LegacyBepInExPluginCount),
                new ModInventoryCatalogSection("libraries", "Libraries", "Shared libraries; they are not mods.", LibraryCount),
                new ModInventoryCatalogSection("hosted", "Hosted", "Entries running through Dortelio.", HostedCount)
            };
    }

    public int ModCount { get; }
    public int LibraryCount { get; }
    public int CompatibilityEntryCount { get; }
    public int LegacyRedLoaderModCount { get; }
    public int LegacyBepInExPluginCount { get; }
    public int HostedCount { get; }
    public IReadOnlyList<ModInventoryCatalogSection> Sections { get; }

    public static ModInventoryCatalogSnapshot Empty() => new ModInventoryCatalogSnapshot(null);

    internal static ModInventoryCatalogSnapshot FromInternal(ModInventoryState? state) => new ModInventoryCatalogSnapshot(state?.Summary);

    /// <summary>
    /// Matching ignores case, so "Mods" finds "mods". A null or unknown id gives null and false.
    /// </summary>
    public bool TryGetSection(string id, out ModInventoryCatalogSection? section)
    {
        section = Sections.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase));
        return section != null;
    }
}
