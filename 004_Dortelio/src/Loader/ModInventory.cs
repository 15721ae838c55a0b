/*
 * Plain data shapes for a mod inventory snapshot. ModInventoryState holds the schema number, the
 * discovery outcome, the Vortex deployment details and two count blocks, ModInventorySummary and
 * ModInventoryIssues. Alongside these it holds one ModInventoryEntry per discovered mod. The types
 * carry no logic beyond two computed properties on the entry, and every value is set by whoever
 * fills them in.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Dortelio.Loader;

internal sealed class ModInventoryState
{
    public int Schema { get; set; }
    public string? GeneratedUtc { get; set; }
    public bool DiscoveryComplete { get; set; }
    public string[] DiscoveryErrors { get; set; }
    public bool VortexDeploymentDetected { get; set; }
    public string? VortexStagingPath { get; set; }
    public ModInventorySummary Summary { get; set; }
    public ModInventoryIssues Issues { get; set; }
    public ModInventoryEntry[] Entries { get; set; }
}

internal sealed class ModInventorySummary
{
    public int Total { get; set; }
    public int OpenAcai { get; set; }
    public int RedLoader { get; set; }
    public int BepInEx { get; set; }
    public int Libraries { get; set; }
    public int LegacyRedLoader { get; set; }
    public int LegacyBepInEx { get; set; }
    public int Vortex { get; set; }
    public int NativeOrManual { get; set; }
    public int Hostable { get; set; }
    public int Hosted { get; set; }
    public int Configurable { get; set; }
    public int LiveSettings { get; set; }
}

internal sealed class ModInventoryIssues
{
    public int Total { get; set; }
    public int MissingAssemblies { get; set; }
    public int DuplicateIds { get; set; }
    public int Disabled { get; set; }
}

/// <summary>
/// Flags such as Hostable, HostedByOpenAcai and DuplicateId are independent booleans, and nothing
/// here keeps them consistent with each other or with Status.
/// </summary>
internal sealed class ModInventoryEntry
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? Author { get; set; }
    public string SourceFamily { get; set; }
    public string LoaderType { get; set; }
    public string? ManifestType { get; set; }
    public string ExpectedLocation { get; set; }
    public string InstallSource { get; set; }
    public string? Store { get; set; }
    public string? VortexPackage { get; set; }
    public bool Enabled { get; set; }
    public bool HostedByOpenAcai { get; set; }
    public bool Hostable { get; set; }
    public bool HasAssembly { get; set; }
    public bool HasConfig { get; set; }
    public bool LiveSettingsAvailable { get; set; }
    public bool ModActionsAvailable { get; set; }
    public bool DuplicateId { get; set; }
    public string Status { get; set; }
    public string? IssueCode { get; set; }
    public string? Issue { get; set; }
    public string? ConfigPath { get; set; }
    public string? ConfigFormat { get; set; }
    public string? ConfigSource { get; set; }
    public long? AssemblySize { get; set; }
    public string? AssemblyVersion { get; set; }
    public string? ManifestPath { get; set; }
    public string? PackagePath { get; set; }
    public string? AssemblyPath { get; set; }
    internal bool DataOnly { get; set; }

    /// <summary>
    /// Falls back from Name to Id to the assembly file name without its extension.
    /// Path.GetFileNameWithoutExtension returns null only for a null AssemblyPath, so that is the
    /// only case where "Unknown mod" appears. An empty AssemblyPath yields an empty string, not the
    /// fallback text.
    /// </summary>
    internal string DisplayName => Name ?? Id ?? Path.GetFileNameWithoutExtension(AssemblyPath) ?? "Unknown mod";
    /// <summary>
    /// True when the entry offers anything to adjust: a config file, live settings or mod actions.
    /// </summary>
    internal bool HasControls => HasConfig || LiveSettingsAvailable || ModActionsAvailable;
}
