/*
 * Holds a fixed record of a runtime attestation: loader identity, readiness flags, manifest
 * hashes, file, mod and library counts, and per-shim and per-dependency entries, plus a digest, a
 * token and a generation time. The main class is built only through its internal constructor. That
 * constructor replaces null strings with fallbacks and copies the shim and dependency sequences
 * into arrays with null entries dropped. Each entry class is built only through its internal
 * factory, which copies the fields of a CompatibilityShimSnapshot or a
 * CompatibilityDependencyEntry one by one. The counts are stored as passed in and are never
 * recomputed from the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Dortelio.Loader;

/// <summary>
/// Every value is set once in the constructor and has no setter, so showing a changed runtime state
/// means building a new snapshot.
/// </summary>
public sealed class RuntimeAttestationSnapshot
{
    /// <summary>
    /// Backing arrays for CompatibilityShims and Dependencies; the constructor makes sure neither
    /// is null and neither holds a null entry.
    /// </summary>
    private readonly IReadOnlyList<RuntimeAttestationShimSnapshot> _compatibilityShims;
    private readonly IReadOnlyList<RuntimeAttestationDependencySnapshot> _dependencies;

    /// <summary>
    /// Counts and lists are passed separately and never cross-checked, so a CompatibilityShimCount
    /// of 3 alongside two non-null shims is stored as 3 with a two-element list.
    /// </summary>
    internal RuntimeAttestationSnapshot(
        string evidenceVersion,
        string loaderName,
        string loaderVersion,
        string compatibilityMode,
        string dotnetRuntimeVersion,
        bool ready,
        string status,
        string detail,
        bool publicServicesReady,
        bool librarySeparationReady,
        bool loaderReady,
        bool startupFailed,
        bool fileIntegrityReady,
        bool compatibilityDependenciesReady,
        string manifestVersion,
        string manifestSha256,
        string compatibilityManifestSha256,
        bool manifestsMatch,
        int totalFileCount,
        int verifiedFileCount,
        int issueFileCount,
        int criticalIssueCount,
        int modCount,
        int libraryCount,
        int compatibilityEntryCount,
        int legacyRedLoaderModCount,
        int legacyBepInExPluginCount,
        int hostedCount,
        int compatibilityShimCount,
        int readyShimCount,
        int failedShimCount,
        IEnumerable<RuntimeAttestationShimSnapshot> compatibilityShims,
        int dependencyCount,
        int readyDependencyCount,
        int packagedDependencyCount,
        int dependencyWarningCount,
        int dependencyBindingConflictCount,
        IEnumerable<RuntimeAttestationDependencySnapshot> dependencies,
        string evidenceDigestSha256,
        string attestationToken,
        string generatedUtc)
    {
        // Only EvidenceVersion and LoaderName get non-empty fallbacks; the other strings below
        // fall back to "" so readers can skip null checks.
        EvidenceVersion = evidenceVersion ?? "openacai-runtime-attestation-v1";
        LoaderName = loaderName ?? "Dortelio Loader";
        LoaderVersion = loaderVersion ?? "";
        CompatibilityMode = compatibilityMode ?? "";
        DotnetRuntimeVersion = dotnetRuntimeVersion ?? "";
        Ready = ready;
        Status = status ?? "";
        Detail = detail ?? "";
        PublicServicesReady = publicServicesReady;
        LibrarySeparationReady = librarySeparationReady;
        LoaderReady = loaderReady;
        StartupFailed = startupFailed;
        FileIntegrityReady = fileIntegrityReady;
        CompatibilityDependenciesReady = compatibilityDependenciesReady;
        // ManifestVersion, both manifest hashes and GeneratedUtc have no null fallback, so they
        // can be null where the other strings cannot.
        ManifestVersion = manifestVersion;
        ManifestSha256 = manifestSha256;
        CompatibilityManifestSha256 = compatibilityManifestSha256;
        ManifestsMatch = manifestsMatch;
        TotalFileCount = totalFileCount;
        VerifiedFileCount = verifiedFileCount;
        IssueFileCount = issueFileCount;
        CriticalIssueCount = criticalIssueCount;
        ModCount = modCount;
        LibraryCount = libraryCount;
        CompatibilityEntryCount = compatibilityEntryCount;
        LegacyRedLoaderModCount = legacyRedLoaderModCount;
        LegacyBepInExPluginCount = legacyBepInExPluginCount;
        HostedCount = hostedCount;
        CompatibilityShimCount = compatibilityShimCount;
        ReadyShimCount = readyShimCount;
        FailedShimCount = failedShimCount;
        // Null inputs become an empty array and null entries are filtered out, so a sequence of
        // {a, null, b} becomes a two-element array, and ToArray detaches it from later changes to
        // the caller's collection.
        _compatibilityShims = (compatibilityShims ?? Array.Empty<RuntimeAttestationShimSnapshot>()).Where(static s => s != null).ToArray();
        DependencyCount = dependencyCount;
        ReadyDependencyCount = readyDependencyCount;
        PackagedDependencyCount = packagedDependencyCount;
        DependencyWarningCount = dependencyWarningCount;
        DependencyBindingConflictCount = dependencyBindingConflictCount;
        _dependencies = (dependencies ?? Array.Empty<RuntimeAttestationDependencySnapshot>()).Where(static d => d != null).ToArray();
        EvidenceDigestSha256 = evidenceDigestSha256 ?? "";
        AttestationToken = attestationToken ?? "";
        GeneratedUtc = generatedUtc;
    }

    /// <summary>
    /// Schema and ServiceKey are fixed values returned on every read rather than constructor
    /// inputs.
    /// </summary>
    public int Schema => 1;
    public string ServiceKey => "openacai.loader.runtimeAttestation";
    public string EvidenceVersion { get; }
    public string LoaderName { get; }
    public string LoaderVersion { get; }
    public string CompatibilityMode { get; }
    public string DotnetRuntimeVersion { get; }
    public bool Ready { get; }
    public string Status { get; }
    public string Detail { get; }
    public bool PublicServicesReady { get; }
    public bool LibrarySeparationReady { get; }
    public bool LoaderReady { get; }
    public bool StartupFailed { get; }
    public bool FileIntegrityReady { get; }
    public bool CompatibilityDependenciesReady { get; }
    public string ManifestVersion { get; }
    public string ManifestSha256 { get; }
    public string CompatibilityManifestSha256 { get; }
    public bool ManifestsMatch { get; }
    public int TotalFileCount { get; }
    public int VerifiedFileCount { get; }
    public int IssueFileCount { get; }
    public int CriticalIssueCount { get; }
    public int ModCount { get; }
    public int LibraryCount { get; }
    public int CompatibilityEntryCount { get; }
    public int LegacyRedLoaderModCount { get; }
    public int LegacyBepInExPluginCount { get; }
    public int HostedCount { get; }
    public int CompatibilityShimCount { get; }
    public int ReadyShimCount { get; }
    public int FailedShimCount { get; }
    public int DependencyCount { get; }
    public int ReadyDependencyCount { get; }
    public int PackagedDependencyCount { get; }
    public int DependencyWarningCount { get; }
    public int DependencyBindingConflictCount { get; }
    public string EvidenceDigestSha256 { get; }
    public string AttestationToken { get; }
    public string GeneratedUtc { get; }
    public IReadOnlyList<RuntimeAttestationShimSnapshot> CompatibilityShims => _compatibilityShims;
    public IReadOnlyList<RuntimeAttestationDependencySnapshot> Dependencies => _dependencies;
}

/// <summary>
/// Flat copy of one compatibility shim's state; the constructor is private, so FromShim is the only
/// way to create one.
/// </summary>
public sealed class RuntimeAttestationShimSnapshot
{
    private RuntimeAttestationShimSnapshot(
        string id,
        string displayName,
        string compatibilityTarget,
        string status,
        string mode,
        bool enabled,
        bool ready,
        bool failed)
    {
        // Null strings become "" so consumers of the attestation never see null here.
        Id = id ?? "";
        DisplayName = displayName ?? "";
        CompatibilityTarget = compatibilityTarget ?? "";
        Status = status ?? "";
        Mode = mode ?? "";
        Enabled = enabled;
        Ready = ready;
        Failed = failed;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string CompatibilityTarget { get; }
    public string Status { get; }
    public string Mode { get; }
    public bool Enabled { get; }
    public bool Ready { get; }
    public bool Failed { get; }

    /// <summary>
    /// Reads each member of the shim directly, so the shim must be non-null; a null argument throws
    /// NullReferenceException before any snapshot is built.
    /// </summary>
    internal static RuntimeAttestationShimSnapshot FromShim(CompatibilityShimSnapshot shim) => new(
        shim.Id,
        shim.DisplayName,
        shim.CompatibilityTarget,
        shim.Status,
        shim.Mode,
        shim.Enabled,
        shim.Ready,
        shim.Failed);
}

/// <summary>
/// Flat copy of one compatibility dependency's resolution state; FromDependency is the only way to
/// create one because the constructor is private.
/// </summary>
public sealed class RuntimeAttestationDependencySnapshot
{
    private RuntimeAttestationDependencySnapshot(
        string assemblyName,
        string requiredVersion,
        string bestVersion,
        bool packaged,
        bool ready,
        bool bindingConflict)
    {
        // Null strings become "", matching the shim snapshot's handling.
        AssemblyName = assemblyName ?? "";
        RequiredVersion = requiredVersion ?? "";
        BestVersion = bestVersion ?? "";
        Packaged = packaged;
        Ready = ready;
        BindingConflict = bindingConflict;
    }

    public string AssemblyName { get; }
    public string RequiredVersion { get; }
    public string BestVersion { get; }
    public bool Packaged { get; }
    public bool Ready { get; }
    public bool BindingConflict { get; }

    /// <summary>
    /// Copies the entry field by field, so the dependency must be non-null or a
    /// NullReferenceException is thrown.
    /// </summary>
    internal static RuntimeAttestationDependencySnapshot FromDependency(CompatibilityDependencyEntry dependency) => new(
        dependency.AssemblyName,
        dependency.RequiredVersion,
        dependency.BestVersion,
        dependency.Packaged,
        dependency.Ready,
        dependency.BindingConflict);
}
