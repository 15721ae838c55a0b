/*
 * Keeps a process-wide registry of server policy providers, keyed by trimmed id and compared
 * case-insensitively. After each change the registry republishes a summary to the Modding service
 * table. Register, update and remove change the dictionary under SyncRoot, then call
 * PublishService, which rebuilds the state through CreateState and stores it under ServiceKey, and
 * then raise ProviderChanged through Modding.Dispatch. The runtime baseline id is reserved: only
 * the internal RegisterLoaderProvider can set it, and the public calls can neither set nor remove
 * it. Policies are not cached; every read calls CreatePolicy on each enabled provider, and a
 * provider that throws yields a FAILED policy instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RedLoader;

namespace Dortelio.Loader;

/// <summary>
/// Source, Description, Enabled and RequiresAuthorization have default bodies, so an implementer
/// only has to supply Id, DisplayName and CreatePolicy.
/// </summary>
public interface IServerPolicyProvider
{
    string Id { get; }
    string DisplayName { get; }
    string Source => "ServerPolicyAPI";
    string Description => "";
    bool Enabled => true;
    bool RequiresAuthorization => false;

    /// <summary>
    /// Called again on every PoliciesSnapshot, TryGetPolicy and publish; exceptions are caught by
    /// CreatePolicySafe, and a null return drops the provider from policy lists.
    /// </summary>
    ServerPolicySnapshot CreatePolicy();
}

public static class ServerPolicy
{
    public const string ServiceKey = "openacai.loader.serverPolicy";
    /// <summary>
    /// The public register, update and unregister paths reject this id, ignoring case, so only
    /// RegisterLoaderProvider can set it.
    /// </summary>
    internal const string RuntimeBaselineProviderId = "openacai.serverPolicy.runtimeBaseline";

    private static readonly object SyncRoot = new();
    /// <summary>
    /// The case-insensitive comparer makes "A.b" and "a.B" the same slot, so registering one blocks
    /// or replaces the other.
    /// </summary>
    private static readonly Dictionary<string, IServerPolicyProvider> Providers =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised after an add, update or removal; on removal the argument describes the provider that
    /// was taken out.
    /// </summary>
    public static event Action<ServerPolicyProviderSnapshot> ProviderChanged;

    /// <summary>
    /// Clears every provider, the baseline included, and publishes an empty state, so
    /// RegisterLoaderProvider has to run after this for the baseline to exist.
    /// </summary>
    internal static void InitializeDefaults()
    {
        lock (SyncRoot)
            Providers.Clear();
        PublishService();
    }

    /// <summary>
    /// Never replaces an entry: it returns false for a null provider, a blank id, the reserved id,
    /// or an id already present under any casing.
    /// </summary>
    public static bool TryRegisterProvider(IServerPolicyProvider provider)
    {
        var snapshot = ServerPolicyProviderSnapshot.FromProvider(provider);
        if (snapshot is null || IsLoaderProviderId(snapshot.Id))
            return false;
        lock (SyncRoot)
        {
            if (!Providers.TryAdd(snapshot.Id, provider))
                return false;
        }

        // Publishing and dispatch run after the lock is released, so provider CreatePolicy calls
        // and event handlers never run while SyncRoot is held.
        PublishService();
        DispatchProviderChanged(snapshot);
        return true;
    }

    /// <summary>
    /// Adds or overwrites; it returns false only when the provider has no usable id or uses the
    /// reserved id.
    /// </summary>
    public static bool RegisterOrUpdateProvider(IServerPolicyProvider provider)
    {
        var snapshot = ServerPolicyProviderSnapshot.FromProvider(provider);
        return snapshot is not null && !IsLoaderProviderId(snapshot.Id) &&
            SetProvider(snapshot, provider);
    }

    /// <summary>
    /// Skips the reserved-id check, so this is the only path that can install or replace the
    /// runtime baseline provider.
    /// </summary>
    internal static bool RegisterLoaderProvider(IServerPolicyProvider provider)
    {
        var snapshot = ServerPolicyProviderSnapshot.FromProvider(provider);
        return snapshot is not null && SetProvider(snapshot, provider);
    }

    public static bool TryUnregisterProvider(string id)
    {
        // The id is trimmed before both the reserved check and the lookup, so " x " removes an
        // entry stored as "X".
        if (string.IsNullOrWhiteSpace(id) || IsLoaderProviderId(id.Trim()))
            return false;
        IServerPolicyProvider removed;
        lock (SyncRoot)
        {
            if (!Providers.Remove(id.Trim(), out removed))
                return false;
        }

        PublishService();
        // The snapshot is rebuilt from the removed provider, so its UpdatedUtc is the removal
        // time; if that provider now reports a blank Id, FromProvider returns null and no event is
        // dispatched.
        DispatchProviderChanged(ServerPolicyProviderSnapshot.FromProvider(removed));
        return true;
    }

    /// <summary>
    /// The indexer overwrites any existing entry, so this always returns true.
    /// </summary>
    private static bool SetProvider(
        ServerPolicyProviderSnapshot snapshot,
        IServerPolicyProvider provider)
    {
        lock (SyncRoot)
            Providers[snapshot.Id] = provider;
        PublishService();
        DispatchProviderChanged(snapshot);
        return true;
    }

    private static bool IsLoaderProviderId(string id) =>
        string.Equals(
            id,
            RuntimeBaselineProviderId,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the providers under the lock, then builds snapshots outside it, sorted by display
    /// name ignoring case; each call stamps a fresh UpdatedUtc.
    /// </summary>
    public static IReadOnlyList<ServerPolicyProviderSnapshot> ProvidersSnapshot()
    {
        IServerPolicyProvider[] providers;
        lock (SyncRoot)
            providers = Providers.Values.ToArray();

        return providers
            .Select(ServerPolicyProviderSnapshot.FromProvider)
            .Where(snapshot => snapshot is not null)
            .OrderBy(snapshot => snapshot!.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
    }

    /// <summary>
    /// Disabled providers and providers whose CreatePolicy returns null are left out; the rest are
    /// sorted by Title ignoring case.
    /// </summary>
    public static IReadOnlyList<ServerPolicySnapshot> PoliciesSnapshot()
    {
        IServerPolicyProvider[] providers;
        lock (SyncRoot)
            providers = Providers.Values.ToArray();

        return providers
            .Select(CreatePolicySafe)
            .Where(policy => policy is not null)
            .OrderBy(policy => policy!.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
    }

    /// <summary>
    /// Returns false for a blank id, an unknown id, a disabled provider, or a null policy; a
    /// provider that throws still yields true with a FAILED policy.
    /// </summary>
    public static bool TryGetPolicy(string providerId, out ServerPolicySnapshot policy)
    {
        policy = null;
        if (string.IsNullOrWhiteSpace(providerId))
            return false;

        IServerPolicyProvider provider;
        lock (SyncRoot)
            Providers.TryGetValue(providerId.Trim(), out provider);
        policy = CreatePolicySafe(provider);
        return policy is not null;
    }

    /// <summary>
    /// Provider and policy lists are read in two separate locked copies, so a registration between
    /// them can make providerCount and policyCount disagree; requiredFailureCount sums the
    /// policies, e.g. policies with 1 and 2 unmet required items give 3.
    /// </summary>
    internal static object CreateState()
    {
        var providers = ProvidersSnapshot();
        var policies = PoliciesSnapshot();
        return new
        {
            schema = 1,
            serviceKey = ServiceKey,
            providerCount = providers.Count,
            policyCount = policies.Count,
            requiredFailureCount = policies.Sum(policy => policy.RequiredFailureCount),
            providers,
            policies
        };
    }

    /// <summary>
    /// Invokes every enabled provider's CreatePolicy and replaces whatever was stored under
    /// ServiceKey with the new state object.
    /// </summary>
    internal static object Refresh()
    {
        var state = CreateState();
        Modding.SetService(ServiceKey, state);
        return state;
    }

    private static void PublishService()
    {
        Refresh();
    }

    private static ServerPolicySnapshot CreatePolicySafe(IServerPolicyProvider provider)
    {
        if (provider is null || !provider.Enabled)
            return null;

        try
        {
            return provider.CreatePolicy();
        }
        catch (Exception ex)
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Dortelio server policy provider failed for '{provider.Id}': {ex.Message}");
            // The FAILED policy has no requirements, so its RequiredFailureCount is 0 and it adds
            // nothing to the published requiredFailureCount.
            return ServerPolicySnapshot.Create(
                provider.Id,
                provider.DisplayName,
                "FAILED",
                "Policy provider failed: " + ex.Message,
                Array.Empty<ServerPolicyRequirementSnapshot>());
        }
    }

    /// <summary>
    /// Reads the event's delegate under the lock; a null snapshot skips dispatch entirely.
    /// </summary>
    private static void DispatchProviderChanged(ServerPolicyProviderSnapshot snapshot)
    {
        Action<ServerPolicyProviderSnapshot> handlers;
        lock (SyncRoot)
            handlers = ProviderChanged;
        if (snapshot is not null)
            Modding.Dispatch(
                "ServerPolicy.ProviderChanged",
                handlers,
                snapshot);
    }
}

public sealed class ServerPolicyProviderSnapshot
{
    private ServerPolicyProviderSnapshot(
        string id,
        string displayName,
        string source,
        string description,
        bool requiresAuthorization,
        bool enabled,
        string updatedUtc)
    {
        Id = id;
        DisplayName = displayName;
        Source = source;
        Description = description;
        RequiresAuthorization = requiresAuthorization;
        Enabled = enabled;
        UpdatedUtc = updatedUtc;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Source { get; }
    public string Description { get; }
    public bool RequiresAuthorization { get; }
    public bool Enabled { get; }
    public string UpdatedUtc { get; }

    /// <summary>
    /// Returns null for a null provider or a blank Id; for example, Id " p1 " with an empty
    /// DisplayName gives Id "p1" and DisplayName "p1", a blank Source becomes "Unknown", and
    /// UpdatedUtc is the snapshot time in round-trip "O" format.
    /// </summary>
    internal static ServerPolicyProviderSnapshot FromProvider(IServerPolicyProvider provider)
    {
        if (provider is null || string.IsNullOrWhiteSpace(provider.Id))
            return null;

        return new ServerPolicyProviderSnapshot(
            provider.Id.Trim(),
            string.IsNullOrWhiteSpace(provider.DisplayName)
                ? provider.Id.Trim()
                : provider.DisplayName.Trim(),
            string.IsNullOrWhiteSpace(provider.Source)
                ? "Unknown" : provider.Source.Trim(),
            provider.Description ?? "",
            provider.RequiresAuthorization,
            provider.Enabled,
            DateTimeOffset.UtcNow.ToString("O"));
    }
}

public sealed class ServerPolicySnapshot
{
    private readonly IReadOnlyList<ServerPolicyRequirementSnapshot> _requirements;

    private ServerPolicySnapshot(
        string providerId,
        string title,
        string status,
        string detail,
        IEnumerable<ServerPolicyRequirementSnapshot> requirements,
        string updatedUtc)
    {
        // Fallbacks chain: a blank providerId becomes "provider", and a blank title then falls
        // back to that ProviderId.
        ProviderId = string.IsNullOrWhiteSpace(providerId)
            ? "provider" : providerId.Trim();
        Title = string.IsNullOrWhiteSpace(title) ? ProviderId : title.Trim();
        Status = string.IsNullOrWhiteSpace(status) ? "INFO" : status.Trim();
        Detail = detail ?? "";
        _requirements = (requirements ?? Array.Empty<ServerPolicyRequirementSnapshot>())
            .Where(requirement => requirement is not null)
            .ToArray();
        // Counts are fixed at construction; for example, three requirements with two required and
        // one of those satisfied give 3, 2, 1 and a RequiredFailureCount of 1. An unsatisfied
        // optional requirement is never counted as a failure.
        RequirementCount = _requirements.Count;
        RequiredCount = _requirements.Count(requirement => requirement.Required);
        SatisfiedRequiredCount = _requirements.Count(requirement =>
            requirement.Required && requirement.Satisfied);
        RequiredFailureCount = RequiredCount - SatisfiedRequiredCount;
        UpdatedUtc = updatedUtc;
    }

    public string ProviderId { get; }
    public string Title { get; }
    public string Status { get; }
    public string Detail { get; }
    public int RequirementCount { get; }
    public int RequiredCount { get; }
    public int SatisfiedRequiredCount { get; }
    public int RequiredFailureCount { get; }
    public string UpdatedUtc { get; }
    public IReadOnlyList<ServerPolicyRequirementSnapshot> Requirements => _requirements;

    /// <summary>
    /// The only way to build a policy; it stamps the current UTC time in round-trip format.
    /// </summary>
    public static ServerPolicySnapshot Create(
        string providerId,
        string title,
        string status,
        string detail,
        IEnumerable<ServerPolicyRequirementSnapshot> requirements) => new(
        providerId,
        title,
        status,
        detail,
        requirements,
        DateTimeOffset.UtcNow.ToString("O"));
}

/// <summary>
/// The constructor is public so that providers can build requirement entries directly inside
/// CreatePolicy.
/// </summary>
public sealed class ServerPolicyRequirementSnapshot
{
    public ServerPolicyRequirementSnapshot(
        string id,
        string displayName,
        bool required,
        bool satisfied,
        string status,
        string detail)
    {
        Id = string.IsNullOrWhiteSpace(id) ? "requirement" : id.Trim();
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Id : displayName.Trim();
        Required = required;
        Satisfied = satisfied;
        // A blank status is derived from satisfied, so a satisfied requirement reads READY and an
        // unsatisfied one reads CHECK.
        Status = string.IsNullOrWhiteSpace(status)
            ? (satisfied ? "READY" : "CHECK") : status.Trim();
        Detail = detail ?? "";
    }

    public string Id { get; }
    public string DisplayName { get; }
    public bool Required { get; }
    public bool Satisfied { get; }
    public string Status { get; }
    public string Detail { get; }
}
