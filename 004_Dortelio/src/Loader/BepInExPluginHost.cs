/*
 * Loads BepInEx IL2CPP plugins into the registry reachable through IL2CPPChainloader.Instance. It
 * takes plugins from the startup inventory (LoadPlugins), from directories scanned at runtime
 * (LoadDynamicPlugins), or as single direct activations (LoadPlugin). Candidates pass through
 * SelectCandidates, which reads metadata with Mono.Cecil, rechecks the identity, picks one version
 * per GUID, applies process filters and prunes incompatibilities. OrderCandidates then sorts them
 * dependency-first, and LoadCandidates loads each assembly, resolves the type and activates it,
 * rechecking registry state between steps. Static state records attempted and in-flight GUIDs,
 * completed activations keyed weakly by PluginInfo, and a bounded list of activation observations
 * that CaptureActivations turns into snapshots. Each candidate's failure is caught, withdrawn from
 * the registry and reported, and TryReport swallows any exception the reporting itself throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SemanticVersioning;

namespace Dortelio.Loader
{
    internal static class BepInExPluginHost
    {
        /// <summary>
        /// Cap on ActivationObservations. Once it is reached, RecordActivation drops new entries
        /// and sets ActivationObservationsTruncated, so CaptureActivations returns at most 1024
        /// snapshots.
        /// </summary>
        private const int MaximumActivationObservations = 1024;

        /// <summary>
        /// Weak references to the PluginInfo of each plugin that LoadCandidates finished loading.
        /// CaptureRetainedPlugins compacts this list in place, dropping collected entries and
        /// entries whose registry slot or completion record no longer matches.
        /// </summary>
        private static readonly List<WeakReference<PluginInfo>> LoadedPlugins = new List<WeakReference<PluginInfo>>();
        /// <summary>
        /// GUIDs that LoadCandidates has started to load. Nothing here removes them, so a failed
        /// activation blocks that GUID in every later LoadCandidates call for the rest of the
        /// process. The comparison is ordinal, so GUIDs that differ only in case are distinct
        /// entries.
        /// </summary>
        private static readonly HashSet<string> AttemptedGuids = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// GUIDs whose activation is running right now. LoadPlugin uses the set as a re-entrancy
        /// guard, because Add returns false for a duplicate, and IsRegisteredOrAttempted uses it as
        /// a skip condition. Both activation paths remove the entry in a finally block.
        /// </summary>
        private static readonly HashSet<string> ActivatingGuids = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a PluginInfo to the identity and plugin captured when its activation succeeded.
        /// Keys are weak, so an entry disappears with its PluginInfo. Being present is not enough
        /// on its own: TryGetCompletedPlugin also demands that the registry still holds the same
        /// objects.
        /// </summary>
        private static readonly ConditionalWeakTable<PluginInfo, CompletedPlugin> CompletedPlugins
            = new ConditionalWeakTable<PluginInfo, CompletedPlugin>();
        /// <summary>
        /// Caches the attribute identity of each plugin Type, computed once by
        /// GetPluginTypeIdentity. An entry lives as long as its Type object does.
        /// </summary>
        private static readonly ConditionalWeakTable<Type, PluginIdentity> PluginTypeIdentities
            = new ConditionalWeakTable<Type, PluginIdentity>();
        /// <summary>
        /// Observations in the order RecordActivation added them. Each holds its identity strongly
        /// but the PluginInfo and plugin only weakly.
        /// </summary>
        private static readonly List<ActivationObservation> ActivationObservations
            = new List<ActivationObservation>();
        /// <summary>
        /// Set whenever an observation is dropped: the cap was reached, an identifier was
        /// oversized, or capturing or recording threw. Nothing in this class clears the flag again.
        /// </summary>
        internal static bool ActivationObservationsTruncated { get; private set; }

        /// <summary>
        /// The GUID and Version taken from BepInPlugin metadata. Null metadata leaves both null,
        /// and Matches then always fails because Guid is null.
        /// </summary>
        private sealed class PluginIdentity
        {
            internal PluginIdentity(BepInPlugin metadata)
            {
                Guid = metadata?.GUID;
                Version = metadata?.Version;
            }

            internal string Guid { get; }
            internal SemanticVersioning.Version Version { get; }

            /// <summary>
            /// Requires an ordinal GUID match and object.Equals on the versions. A null Guid never
            /// matches, but two null versions count as equal once the GUIDs agree.
            /// </summary>
            internal bool Matches(BepInPlugin metadata)
            {
                return metadata != null
                    && Guid != null
                    && string.Equals(Guid, metadata.GUID, StringComparison.Ordinal)
                    && Equals(Version, metadata.Version);
            }
        }

        /// <summary>
        /// Record of a successful activation: the identity object used during that attempt, plus
        /// the plugin it produced, held weakly.
        /// </summary>
        private sealed class CompletedPlugin
        {
            internal CompletedPlugin(PluginIdentity identity, BasePlugin plugin)
            {
                Identity = identity;
                Plugin = new WeakReference<BasePlugin>(plugin);
            }

            internal PluginIdentity Identity { get; }
            internal WeakReference<BasePlugin> Plugin { get; }
        }

        /// <summary>
        /// Identity that CaptureActivations reports: the caller's id and version labels, the
        /// metadata GUID, and a Version rebuilt from the metadata's fields at capture time.
        /// MatchesVersion compares against those captured values even if metadata.Version is later
        /// reassigned.
        /// </summary>
        private sealed class ActivationIdentity
        {
            private readonly SemanticVersioning.Version _metadataVersion;

            internal ActivationIdentity(
                string id,
                string version,
                BepInPlugin metadata,
                bool direct)
            {
                // Null labels become empty strings, so snapshots never carry a null id or version.
                Id = id ?? "";
                Version = version ?? "";
                // A null metadata throws here. TryCaptureActivationIdentity catches that and
                // records it as truncation.
                Guid = metadata.GUID;
                if (metadata.Version != null)
                {
                    SemanticVersioning.Version value = metadata.Version;
                    _metadataVersion = new SemanticVersioning.Version(
                        value.Major,
                        value.Minor,
                        value.Patch,
                        value.PreRelease,
                        value.Build);
                }
                Direct = direct;
            }

            internal string Id { get; }
            internal string Version { get; }
            internal string Guid { get; }
            internal bool Direct { get; }

            /// <summary>
            /// Compares field by field, with ordinal PreRelease and Build, and fails when either
            /// side is null. For example, 1.2.3-beta against 1.2.3-Beta gives false because the
            /// pre-release strings differ in case.
            /// </summary>
            internal bool MatchesVersion(SemanticVersioning.Version version)
            {
                return _metadataVersion != null
                    && version != null
                    && _metadataVersion.Major == version.Major
                    && _metadataVersion.Minor == version.Minor
                    && _metadataVersion.Patch == version.Patch
                    && string.Equals(
                        _metadataVersion.PreRelease,
                        version.PreRelease,
                        StringComparison.Ordinal)
                    && string.Equals(
                        _metadataVersion.Build,
                        version.Build,
                        StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Pairs an identity with weak references to the PluginInfo and plugin. CaptureActivations
        /// treats the activation as proven only while both targets are still alive.
        /// </summary>
        private sealed class ActivationObservation
        {
            internal ActivationObservation(
                ActivationIdentity identity,
                PluginInfo info,
                BasePlugin plugin)
            {
                Identity = identity;
                Info = new WeakReference<PluginInfo>(info);
                Plugin = new WeakReference<BasePlugin>(plugin);
            }

            internal ActivationIdentity Identity { get; }
            internal WeakReference<PluginInfo> Info { get; }
            internal WeakReference<BasePlugin> Plugin { get; }
        }

        /// <summary>
        /// Pairs the discovery snapshot with the PluginInfo that ReadPluginInfo re-read from the
        /// assembly file.
        /// </summary>
        private sealed class PluginCandidate
        {
            internal PluginCandidate(BepInExPluginCompatibilityCandidateSnapshot candidate, PluginInfo info)
            {
                Candidate = candidate;
                Info = info;
            }

            internal BepInExPluginCompatibilityCandidateSnapshot Candidate { get; }
            internal PluginInfo Info { get; }
        }

        /// <summary>
        /// Builds one snapshot per observation, in the order they were recorded. An observation
        /// counts as proven only if the registry still maps its GUID to the very PluginInfo
        /// observed, that PluginInfo's Instance is still the observed plugin, and its metadata GUID
        /// and version still equal the captured values. A collected target or a replaced
        /// registration gives an unproven row; the row is not dropped.
        /// </summary>
        internal static IReadOnlyList<BepInExActivationSnapshot> CaptureActivations()
        {
            // If Instance is null or is not a BepInExRegistry, registry is null and every snapshot
            // is unproven.
            BepInExRegistry registry = IL2CPPChainloader.Instance as BepInExRegistry;
            BepInExActivationSnapshot[] snapshots = new BepInExActivationSnapshot[ActivationObservations.Count];
            for (int i = 0; i < snapshots.Length; i++)
            {
                ActivationObservation observation = ActivationObservations[i];
                ActivationIdentity identity = observation.Identity;
                bool activationProven = registry != null
                    && identity.Guid != null
                    && registry.Plugins.TryGetValue(identity.Guid, out PluginInfo storedInfo)
                    && observation.Info.TryGetTarget(out PluginInfo observedInfo)
                    && ReferenceEquals(storedInfo, observedInfo)
                    && observation.Plugin.TryGetTarget(out BasePlugin plugin)
                    && ReferenceEquals(observedInfo.Instance, plugin)
                    && observedInfo.Metadata != null
                    && string.Equals(observedInfo.Metadata.GUID, identity.Guid, StringComparison.Ordinal)
                    && identity.MatchesVersion(observedInfo.Metadata.Version);
                snapshots[i] = new BepInExActivationSnapshot(
                    identity.Id,
                    identity.Version,
                    activationProven,
                    identity.Direct,
                    identity.Direct);
            }

            // A read-only wrapper over a fresh array, so callers cannot reach the observation list
            // itself.
            return Array.AsReadOnly(snapshots);
        }

        /// <summary>
        /// Startup path. Refresh is called once to get the candidates and again after
        /// LoadCandidates. This path does not return the list of loaded PluginInfo that
        /// LoadCandidates produces.
        /// </summary>
        internal static BepInExPluginHostResult LoadPlugins(
            ModInventoryState inventory,
            System.Action<string> addStartupWarning)
        {
            IList<PluginInfo> ignoredLoaded;
            BepInExPluginHostResult result = LoadCandidates(
                BepInExPluginCompatibility.Refresh(inventory).Candidates,
                addStartupWarning,
                "startup",
                out ignoredLoaded);
            BepInExPluginCompatibility.Refresh(inventory);
            return result;
        }

        /// <summary>
        /// Runtime path. Scans the given directories, loads what it finds with invocation kind
        /// "dynamic", publishes the host state, asks for a loader state refresh, and returns the
        /// PluginInfo objects that loaded.
        /// </summary>
        internal static IList<PluginInfo> LoadDynamicPlugins(
            string[] directories,
            System.Action<string> addStartupWarning)
        {
            if (directories == null)
            {
                throw new ArgumentNullException(nameof(directories));
            }

            // Each directory becomes a full path and is deduplicated case-insensitively, then
            // EnumerateDynamicAssemblies walks it recursively. The resulting DLL paths are
            // deduplicated and sorted case-insensitively, so the discovery order is stable. For
            // example, C:\P\a.dll and c:\p\A.DLL collapse into one entry.
            string[] selectedDirectories = directories
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(EnumerateDynamicAssemblies)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Every folder that holds a selected DLL is added to AssemblyResolver before discovery
            // and loading. ReadPluginInfo later adds AssemblyResolver.SearchDirectoriesSnapshot()
            // to its Cecil search path.
            AssemblyResolver.AddPluginDirectories(
                selectedDirectories
                .Select(Path.GetDirectoryName)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            IReadOnlyList<BepInExPluginCompatibilityCandidateSnapshot> candidates =
                BepInExPluginCompatibility.DiscoverRuntimeCandidates(selectedDirectories);
            IList<PluginInfo> loaded;
            BepInExPluginHostResult result = LoadCandidates(candidates, addStartupWarning, "dynamic", out loaded);
            // Both reports go through TryReport, so a failure while publishing state or requesting
            // a refresh cannot prevent the loaded list from being returned.
            TryReport(() => LoaderState.SetBepInExPluginHostState(result.CreateState()));
            TryReport(() => RuntimeEntryPoint.RequestLoaderStateRefresh(
                "bepinex-dynamic-load",
                false));
            return loaded;
        }

        /// <summary>
        /// Direct activation for a caller that already holds the PluginInfo and Assembly. It skips
        /// selection, AttemptedGuids, the registry consistency checks and the dependency recheck.
        /// It only enforces one activation per GUID at a time and records the completion.
        /// </summary>
        internal static BasePlugin LoadPlugin(
            PluginInfo info,
            Assembly assembly,
            BepInExRegistry registry)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            PluginIdentity identity = new PluginIdentity(info.Metadata);
            // The GUID is required because it keys ActivatingGuids and every registry lookup.
            if (string.IsNullOrEmpty(identity.Guid))
            {
                throw new InvalidOperationException("The plugin metadata has no GUID.");
            }
            // Add fails when this GUID is already activating, including while LoadCandidates is
            // partway through it. A nested activation therefore throws instead of building a
            // second instance.
            if (!ActivatingGuids.Add(identity.Guid))
            {
                throw new InvalidOperationException(
                    "Activation is already in progress for plugin " + identity.Guid + ".");
            }

            try
            {
                // Throws if the type is missing, does not derive from BasePlugin, or carries an
                // attribute identity that differs from info.Metadata.
                Type type = ResolvePluginType(info, assembly);
                // Captured before activation. It is null when a field is oversized or capture
                // throws, and RecordActivation then records nothing.
                ActivationIdentity activationIdentity = TryCaptureActivationIdentity(
                    null,
                    null,
                    info.Metadata,
                    direct: true);
                BasePlugin plugin;
                // ownsRegistration is false, so no registration checks and no dependency recheck
                // run. A null registry just skips BeforeLoad.
                ActivatePlugin(info, assembly, type, registry, identity, false, out plugin);
                // Reached only if Load returned. An exception from Load skips both the observation
                // and the completion record.
                RecordActivation(activationIdentity, info, plugin);
                // AddOrUpdate replaces any earlier completion for the same PluginInfo.
                CompletedPlugins.AddOrUpdate(
                    info,
                    new CompletedPlugin(identity, plugin));
                return plugin;
            }
            finally
            {
                // Runs in finally, so a throwing activation still frees the GUID. This path never
                // adds the GUID to AttemptedGuids, so it can be retried.
                ActivatingGuids.Remove(identity.Guid);
            }
        }

        /// <summary>
        /// Main load loop. Candidates arrive in dependency order, and each is checked again against
        /// the live registry before loading, because earlier iterations may have registered plugins
        /// since selection. Every outcome adds a report. The result counts the discovered, eligible
        /// and loaded candidates and includes the retained plugins from all invocations so far.
        /// </summary>
        private static BepInExPluginHostResult LoadCandidates(
            IReadOnlyList<BepInExPluginCompatibilityCandidateSnapshot> discovered,
            Action<string> addStartupWarning,
            string invocationKind,
            out IList<PluginInfo> loaded)
        {
            // Assigned first, so the caller gets an empty list when no candidate loads.
            loaded = new List<PluginInfo>();
            List<object> reports = new List<object>();
            BepInExRegistry registry = IL2CPPChainloader.Instance as BepInExRegistry;
            // SelectCandidates has already appended its skip and reject reports; this loop appends
            // the rest to the same list.
            IReadOnlyList<PluginCandidate> selectedCandidates = SelectCandidates(discovered, reports, addStartupWarning);
            foreach (PluginCandidate selected in selectedCandidates)
            {
                BepInExPluginCompatibilityCandidateSnapshot candidate = selected.Candidate;
                BepInPlugin info = selected.Info.Metadata;
                // Checked again because an earlier candidate in this loop, or something its Load
                // registered, may have taken this GUID after selection.
                if (IsRegisteredOrAttempted(info.GUID))
                {
                    reports.Add(CreateReport(candidate, "skipped", "This plugin GUID is already registered or activation was attempted. Restart to retry a failed activation.", ""));
                    continue;
                }

                // Incompatibilities are recomputed against the live registry. Selection could only
                // see the registrations that existed when it ran.
                string[] conflicts = selected.Info.Incompatibilities
                    .Where(conflict => IsRegistered(conflict.IncompatibilityGUID))
                    .Select(conflict => conflict.IncompatibilityGUID)
                    .ToArray();
                if (conflicts.Length > 0)
                {
                    Reject(candidate, "Incompatible plugins became registered before activation: " + string.Join(", ", conflicts), reports, addStartupWarning);
                    continue;
                }

                // A hard dependency counts as missing when TryGetDependencyVersion finds no
                // verified completion, or when a non-null range rejects the version found. Soft
                // dependencies are ignored. For example, dependency x with range >=1.2.0 and a
                // completed x at 1.1.0 yields an entry of x followed by the range text.
                string[] missingDependencies = selected.Info.Dependencies
                    .Where(dependency => (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(dependency => !TryGetDependencyVersion(dependency.DependencyGUID, out SemanticVersioning.Version version)
                        || (dependency.VersionRange != null && !dependency.VersionRange.IsSatisfied(version)))
                    .Select(dependency => dependency.DependencyGUID + (dependency.VersionRange == null ? "" : " " + dependency.VersionRange))
                    .ToArray();
                if (missingDependencies.Length > 0)
                {
                    string reason = "Hard dependencies did not load or have incompatible versions: " + string.Join(", ", missingDependencies);
                    Reject(candidate, reason, reports, addStartupWarning);
                    // The failure is recorded with zero duration because nothing was loaded.
                    RecordHostLoad(selected, "failed", 0d, reason);
                    continue;
                }

                PluginIdentity identity = new PluginIdentity(info);
                BasePlugin createdPlugin = null;
                bool loadCompleted = false;
                Stopwatch loadStopwatch = new Stopwatch();
                // Marked before the try so the finally always clears it. While marked, LoadPlugin
                // and IsRegisteredOrAttempted refuse a second activation of this GUID.
                ActivatingGuids.Add(identity.Guid);
                try
                {
                    // The registry must still be the active chainloader. If not, this throws into
                    // the catch below, which withdraws and reports the candidate.
                    RequireActiveRegistry(registry);
                    // Recorded before any loading, so even a failure further down blocks this GUID
                    // in later LoadCandidates calls.
                    AttemptedGuids.Add(identity.Guid);
                    TryReport(() => RuntimeEntryPoint.TraceCompat("Dortelio BepInEx host loading " + candidate.AssemblyPath + " :: " + candidate.PluginTypeName));
                    // The timer starts after the registry checks, so the recorded time covers
                    // assembly load, type resolution, module initialization and activation.
                    loadStopwatch.Start();
                    Assembly assembly = Assembly.LoadFrom(candidate.AssemblyPath);
                    // Fails if the file now holds a different type or identity than the metadata
                    // read by Cecil, for example when the file changed between the read and
                    // LoadFrom.
                    Type type = ResolvePluginType(selected.Info, assembly);
                    ActivationIdentity activationIdentity = TryCaptureActivationIdentity(
                        candidate.PluginGuid,
                        candidate.PluginVersion,
                        info,
                        direct: false);
                    // The first RequireRegistration inside ActivatePlugin passes only if
                    // registry.Plugins maps the GUID to this same PluginInfo after this call. The
                    // IsRegisteredOrAttempted check above showed the GUID was not registered
                    // before it.
                    registry?.BeginPlugin(selected.Info);
                    // The module constructor runs before CreateInstance. If it fails, the only
                    // effect is a warning; activation continues.
                    TryInitializeModule(type, addStartupWarning);
                    // With ownsRegistration true, registration is verified before construction,
                    // after construction and after BeforeLoad, and hard dependencies and
                    // incompatibilities are checked once more just before Load.
                    ActivatePlugin(selected.Info, assembly, type, registry, identity, true, out createdPlugin);
                    // Recorded before the final registration check. A plugin whose Load changed
                    // its registration still leaves an observation, which CaptureActivations then
                    // reports as unproven.
                    RecordActivation(activationIdentity, selected.Info, createdPlugin);
                    // After Load, the registry must still map the GUID to this PluginInfo, and
                    // Instance must be null or this plugin.
                    RequireRegistration(selected.Info, registry, identity, createdPlugin);
                    // Instance is set only once Load and all checks have succeeded.
                    selected.Info.Instance = createdPlugin;
                    CompletedPlugins.AddOrUpdate(
                        selected.Info,
                        new CompletedPlugin(identity, createdPlugin));
                    LoadedPlugins.Add(new WeakReference<PluginInfo>(selected.Info));
                    BepInExPluginCompatibility.MarkLoadedByOpenAcai(candidate);
                    loaded.Add(selected.Info);
                    reports.Add(CreateReport(candidate, "loaded", "BepInEx BasePlugin.Load completed through the Dortelio compatibility host.", type.FullName));
                    RecordHostLoad(selected, "loaded", loadStopwatch.Elapsed.TotalMilliseconds, null);
                    loadCompleted = true;
                }
                catch (Exception error)
                {
                    // Undoes partial state: the registry entry if it is still this PluginInfo,
                    // Instance if it is this plugin, and the completion if it belongs to this
                    // attempt. createdPlugin is still null when the failure came before
                    // construction.
                    WithdrawFailedPlugin(selected.Info, registry, identity, createdPlugin);
                    // A ReflectionTypeLoadException is reduced to its non-null loader exceptions
                    // joined into one message. Any other error uses its own message.
                    string reason = error is ReflectionTypeLoadException loadError
                        ? "Type load failure: " + string.Join("; ", loadError.LoaderExceptions.Where(item => item != null).Select(GetFailureMessage))
                        : GetFailureMessage(error);
                    reports.Add(CreateReport(candidate, "failed", reason, candidate.PluginTypeName));
                    RecordHostLoad(selected, "failed", loadStopwatch.Elapsed.TotalMilliseconds, reason);
                    TryReport(() => addStartupWarning?.Invoke("BepInEx plugin skipped: " + candidate.DisplayName + " - " + reason));
                    TryReport(() => RuntimeEntryPoint.TraceCompat(error is ReflectionTypeLoadException
                        ? "Dortelio BepInEx host type-load failure for " + candidate.AssemblyPath + ": " + reason
                        : "Dortelio BepInEx host failure for " + candidate.AssemblyPath + ": " + error));
                }
                finally
                {
                    // Released on success and on failure alike. The AttemptedGuids entry stays.
                    ActivatingGuids.Remove(identity.Guid);
                }

                // Notifications run outside the try, so an exception from NotifyPluginLoaded or
                // from logging is swallowed by TryReport and never withdraws a plugin that loaded.
                if (loadCompleted)
                {
                    TryReport(() => registry?.NotifyPluginLoaded(selected.Info));
                    TryReport(() => RuntimeEntryPoint.LogSource?.LogInfo("Loaded BepInEx plugin through Dortelio host: " + candidate.DisplayName));
                }
            }

            // The retained list comes from the static LoadedPlugins, so it covers loads from every
            // invocation, not only this one.
            return new BepInExPluginHostResult(
                discovered.Count,
                discovered.Count(candidate => candidate.LoadEligible),
                loaded.Count,
                CaptureRetainedPlugins(),
                invocationKind,
                reports);
        }

        /// <summary>
        /// Picks the best available identity for HostMods. The id is the metadata GUID, then the
        /// candidate GUID, then the candidate id, then the mod id. Name and version fall back the
        /// same way, from metadata to candidate fields.
        /// </summary>
        private static void RecordHostLoad(
            PluginCandidate selected,
            string status,
            double loadMs,
            string error)
        {
            BepInExPluginCompatibilityCandidateSnapshot candidate = selected.Candidate;
            BepInPlugin metadata = selected.Info?.Metadata;
            string modId = metadata?.GUID ?? candidate.PluginGuid;
            // A whitespace-only GUID also falls through to the candidate id.
            if (string.IsNullOrWhiteSpace(modId))
            {
                modId = candidate.CandidateId ?? candidate.ModId;
            }

            HostMods.RecordLoad(
                modId,
                metadata?.Name ?? candidate.PluginName ?? candidate.DisplayName,
                metadata?.Version?.ToString() ?? candidate.PluginVersion,
                "bepinex",
                candidate.AssemblyPath,
                status,
                loadMs,
                error);
        }

        /// <summary>
        /// The lookup is exact and case-sensitive, and throwOnError makes a missing type throw.
        /// Nested types use the reflection form with '+'.
        /// </summary>
        private static Type ResolvePluginType(PluginInfo info, Assembly assembly)
        {
            Type type = assembly.GetType(info.TypeName, throwOnError: true, ignoreCase: false);
            if (!typeof(BasePlugin).IsAssignableFrom(type))
            {
                throw new InvalidOperationException("Resolved type is not assignable to BepInEx.Unity.IL2CPP.BasePlugin.");
            }

            // Compares the attribute on the runtime type with the metadata that Cecil read
            // earlier.
            if (!GetPluginTypeIdentity(type).Matches(info.Metadata))
            {
                throw new InvalidOperationException("The loaded plugin identity does not match the selected GUID and version.");
            }

            return type;
        }

        /// <summary>
        /// GetValue runs the factory only when the Type has no cached entry, so
        /// MetadataHelper.GetMetadata is normally called once per Type.
        /// </summary>
        private static PluginIdentity GetPluginTypeIdentity(Type type)
        {
            return PluginTypeIdentities.GetValue(
                type,
                pluginType => new PluginIdentity(MetadataHelper.GetMetadata(pluginType)));
        }

        /// <summary>
        /// plugin is an out parameter, so the caller's variable is updated as soon as it is
        /// assigned. If a later step throws, the caller still holds the constructed instance and
        /// passes it to WithdrawFailedPlugin; a throw before construction leaves it null.
        /// </summary>
        private static void ActivatePlugin(
            PluginInfo info,
            Assembly assembly,
            Type type,
            BepInExRegistry registry,
            PluginIdentity identity,
            bool ownsRegistration,
            out BasePlugin plugin)
        {
            plugin = null;
            if (ownsRegistration)
            {
                // Before construction plugin is null, so the check passes only while info.Instance
                // is also null.
                RequireRegistration(info, registry, identity, null);
            }
            plugin = (BasePlugin)Activator.CreateInstance(type);
            if (ownsRegistration)
            {
                RequireRegistration(info, registry, identity, plugin);
            }
            // The recheck that follows covers any change the constructor or BeforeLoad made to the
            // registration.
            registry?.BeforeLoad(info, assembly, plugin);
            if (ownsRegistration)
            {
                RequireRegistration(info, registry, identity, plugin);
                // Dependencies and incompatibilities are checked against the live registry right
                // before Load, since state may have changed after selection.
                RequireActivationDependencies(info);
            }
            // No check follows Load here. LoadCandidates verifies the registration afterwards.
            plugin.Load();
        }

        /// <summary>
        /// Throws unless the registry is active, info.Metadata still matches the captured identity,
        /// Instance is null or the given plugin, and the registry maps the GUID to this exact
        /// PluginInfo object.
        /// </summary>
        private static void RequireRegistration(
            PluginInfo info,
            BepInExRegistry registry,
            PluginIdentity identity,
            BasePlugin plugin)
        {
            RequireActiveRegistry(registry);
            if (!identity.Matches(info.Metadata)
                || (info.Instance != null && !ReferenceEquals(info.Instance, plugin))
                || !registry.Plugins.TryGetValue(identity.Guid, out PluginInfo registered)
                || !ReferenceEquals(registered, info))
            {
                throw new InvalidOperationException(
                    "The plugin registration changed during activation: " + identity.Guid + ".");
            }
        }

        /// <summary>
        /// The registry passed in must be the same object as the current chainloader instance. A
        /// null registry always fails.
        /// </summary>
        private static void RequireActiveRegistry(BepInExRegistry registry)
        {
            if (registry == null || !ReferenceEquals(IL2CPPChainloader.Instance, registry))
            {
                throw new InvalidOperationException("The Dortelio plugin registry is no longer active.");
            }
        }

        private static void WithdrawFailedPlugin(
            PluginInfo info,
            BepInExRegistry registry,
            PluginIdentity identity,
            BasePlugin plugin)
        {
            // Load is allowed to publish a registration before throwing. Because a thrown plugin
            // entry point is treated as failed, the host owns, and therefore withdraws, only that
            // exact visible registration; later entries (including one with the same GUID) remain intact.
            if (registry != null
                && registry.Plugins.TryGetValue(identity.Guid, out PluginInfo registered)
                && ReferenceEquals(registered, info))
            {
                registry.Plugins.Remove(identity.Guid);
            }

            // Instance is cleared only while it still refers to the failed plugin. With a null
            // plugin, Instance is left as it is.
            if (plugin != null && ReferenceEquals(info.Instance, plugin))
            {
                info.Instance = null;
            }
            // The completion is removed only if it was written by this attempt, meaning the same
            // identity object and a still-live, identical plugin. A completion from any other
            // attempt stays.
            if (!CompletedPlugins.TryGetValue(info, out CompletedPlugin completed)
                || !ReferenceEquals(completed.Identity, identity)
                || !completed.Plugin.TryGetTarget(out BasePlugin finishedPlugin)
                || !ReferenceEquals(finishedPlugin, plugin))
            {
                return;
            }
            CompletedPlugins.Remove(info);
        }

        /// <summary>
        /// Throws on the first registered incompatibility, then on the first hard dependency that
        /// is missing or out of range.
        /// </summary>
        private static void RequireActivationDependencies(PluginInfo info)
        {
            foreach (BepInIncompatibility incompatibility in info.Incompatibilities)
            {
                if (IsRegistered(incompatibility.IncompatibilityGUID))
                {
                    throw new InvalidOperationException(
                        "An incompatible plugin became registered before Load: "
                        + incompatibility.IncompatibilityGUID + ".");
                }
            }
            foreach (BepInDependency dependency in info.Dependencies)
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0)
                {
                    continue;
                }
                if (!TryGetDependencyVersion(dependency.DependencyGUID, out SemanticVersioning.Version version)
                    || (dependency.VersionRange != null && !dependency.VersionRange.IsSatisfied(version)))
                {
                    throw new InvalidOperationException(
                        "A hard dependency became unavailable before Load: "
                        + dependency.DependencyGUID + ".");
                }
            }
        }

        /// <summary>
        /// The hard-coded GUID, the same one SelectCandidates uses as the self GUID, always counts
        /// as registered. Any other GUID needs an entry in the chainloader, and a null Instance
        /// gives false.
        /// </summary>
        private static bool IsRegistered(string guid)
        {
            return string.Equals(guid, "com.solmerel.sotf.endnightloader", StringComparison.Ordinal)
                || (IL2CPPChainloader.Instance?.Plugins.ContainsKey(guid) ?? false);
        }

        /// <summary>
        /// True when the GUID is registered, was attempted earlier, or is activating right now.
        /// </summary>
        private static bool IsRegisteredOrAttempted(string guid)
        {
            return IsRegistered(guid) || AttemptedGuids.Contains(guid) || ActivatingGuids.Contains(guid);
        }

        /// <summary>
        /// The self GUID takes its version from the Plugin type's attribute. Any other GUID needs a
        /// verified completion from this class, so plugins registered some other way never satisfy
        /// a dependency here.
        /// </summary>
        private static bool TryGetDependencyVersion(
            string guid,
            out SemanticVersioning.Version version)
        {
            if (string.Equals(guid, "com.solmerel.sotf.endnightloader", StringComparison.Ordinal))
            {
                version = GetPluginTypeIdentity(typeof(Plugin)).Version;
                return version != null;
            }
            if (TryGetCompletedPlugin(guid, out _, out CompletedPlugin completed))
            {
                version = completed.Identity.Version;
                return true;
            }
            version = null;
            return false;
        }

        /// <summary>
        /// Succeeds only if the registry is a BepInExRegistry, holds a PluginInfo for the GUID, and
        /// that PluginInfo has a completion whose GUID and identity still match. The completed
        /// plugin must also be alive and still be Instance. The out values may be set even when the
        /// final version check returns false.
        /// </summary>
        private static bool TryGetCompletedPlugin(
            string guid,
            out PluginInfo info,
            out CompletedPlugin completed)
        {
            info = null;
            completed = null;
            BepInExRegistry registry = IL2CPPChainloader.Instance as BepInExRegistry;
            if (registry == null
                || !registry.Plugins.TryGetValue(guid, out info)
                || info == null
                || !CompletedPlugins.TryGetValue(info, out completed)
                || !string.Equals(completed.Identity.Guid, guid, StringComparison.Ordinal)
                || !completed.Identity.Matches(info.Metadata)
                || !completed.Plugin.TryGetTarget(out BasePlugin plugin)
                || !ReferenceEquals(info.Instance, plugin))
            {
                return false;
            }

            return completed.Identity.Version != null;
        }

        /// <summary>
        /// Compacts LoadedPlugins in place: surviving entries move to the front and the tail is cut
        /// off. For example, [A alive, B collected, C alive] gives kept = 2 and the list becomes
        /// [A, C].
        /// </summary>
        private static IReadOnlyList<PluginInfo> CaptureRetainedPlugins()
        {
            List<PluginInfo> retained = new List<PluginInfo>(LoadedPlugins.Count);
            int kept = 0;
            for (int i = 0; i < LoadedPlugins.Count; i++)
            {
                WeakReference<PluginInfo> reference = LoadedPlugins[i];
                if (!reference.TryGetTarget(out PluginInfo info)
                    || !CompletedPlugins.TryGetValue(info, out CompletedPlugin completed)
                    || !TryGetCompletedPlugin(
                        completed.Identity.Guid,
                        out PluginInfo current,
                        out CompletedPlugin storedCompleted)
                    || !ReferenceEquals(current, info))
                {
                    continue;
                }

                retained.Add(info);
                // kept never exceeds i, so this only overwrites slots that have already been read.
                LoadedPlugins[kept++] = reference;
            }
            if (kept != LoadedPlugins.Count)
            {
                LoadedPlugins.RemoveRange(kept, LoadedPlugins.Count - kept);
            }
            return retained;
        }

        /// <summary>
        /// Depth-first walk using a stack. It is a lazy iterator, so directory errors surface while
        /// the caller enumerates it. An excluded directory is skipped together with its whole
        /// subtree, because its children are never pushed. The output is unsorted; the caller sorts
        /// it.
        /// </summary>
        private static IEnumerable<string> EnumerateDynamicAssemblies(string directory)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(directory);
            while (pending.TryPop(out string current))
            {
                if (IsExcludedDynamicAssembly(current))
                {
                    continue;
                }

                foreach (string assembly in Directory.EnumerateFiles(current, "*.dll", SearchOption.TopDirectoryOnly))
                {
                    if (!IsExcludedDynamicAssembly(assembly))
                    {
                        yield return assembly;
                    }
                }

                foreach (string child in Directory.EnumerateDirectories(current))
                {
                    pending.Push(child);
                }
            }
        }

        /// <summary>
        /// A path is excluded if any segment equals _Disabled or ends with .disabled or .pending,
        /// case-insensitively, or if it lies inside the loader's own directories or the game's Mods
        /// or Libs folders. For example, ...\Foo.pending\x.dll is excluded.
        /// </summary>
        private static bool IsExcludedDynamicAssembly(string path)
        {
            string normalized = path;
            char[] separators =
            {
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            };
            if (normalized.Split(separators).Any(segment =>
                string.Equals(segment, "_Disabled", StringComparison.OrdinalIgnoreCase)
                || segment.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                || segment.EndsWith(
                    ".pending",
                    StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // path is not normalized here. It comes from full directory paths and the files
            // enumerated under them.
            return IsInside(path, LoaderPaths.RootDirectory)
                || IsInside(path, LoaderPaths.LegacyRootDirectory)
                || IsInside(path, LoaderPaths.BootstrapMirrorDirectory)
                || IsInside(path, Path.Combine(Paths.GameRootPath, "Mods"))
                || IsInside(path, Path.Combine(Paths.GameRootPath, "Libs"));
        }

        /// <summary>
        /// A separator is appended to the directory before the prefix test, so C:\Mods2 is not
        /// treated as inside C:\Mods. An exact match also counts as inside, and the comparison
        /// ignores case.
        /// </summary>
        private static bool IsInside(string path, string directory)
        {
            string full = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string candidate = path.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            return string.Equals(candidate, full, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static void TryInitializeModule(Type pluginType, Action<string> addStartupWarning)
        {
            try
            {
                // Some plugin assemblies use a module initializer or explicit module constructor
                // to populate static plugin configuration before the plugin type's own static constructor runs.
                // Activator.CreateInstance alone can execute the type initializer first, so initialize the
                // module explicitly while preserving its per-module single-run guarantee.
                System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(pluginType.Module.ModuleHandle);
            }
            catch (Exception error)
            {
                // A failed module initialization only produces a warning. The caller goes on to
                // create the instance.
                TryReport(() => addStartupWarning?.Invoke(
                    "BepInEx module initialization failed for " + pluginType.Assembly.FullName + " :: " + pluginType.FullName + ": " + error));
            }
        }

        /// <summary>
        /// Filters the discovered candidates, re-reads and checks their metadata, picks one
        /// candidate per GUID, drops incompatible ones, and returns the rest in dependency order.
        /// Every candidate it skips or rejects adds a report.
        /// </summary>
        private static IReadOnlyList<PluginCandidate> SelectCandidates(
            IReadOnlyList<BepInExPluginCompatibilityCandidateSnapshot> candidates,
            List<object> reports,
            System.Action<string> addStartupWarning)
        {
            List<PluginCandidate> parsed = new List<PluginCandidate>();
            string selfAssemblyPath = NormalizePath(Assembly.GetExecutingAssembly().Location);
            string selfPluginGuid = "com.solmerel.sotf.endnightloader";
            string selfPluginTypeName = typeof(Plugin).FullName;
            // Null entries and validation probes are dropped without any report.
            foreach (BepInExPluginCompatibilityCandidateSnapshot candidate in candidates.Where(candidate => candidate != null && !candidate.ValidationProbe))
            {
                if (!candidate.LoadEligible)
                {
                    reports.Add(CreateReport(candidate, "skipped", candidate.Detail, ""));
                    continue;
                }
                if (IsSelfCandidate(candidate, selfAssemblyPath, selfPluginGuid, selfPluginTypeName))
                {
                    reports.Add(CreateReport(candidate, "skipped", "Candidate is Dortelio runtime core plugin; already loaded by bootstrap.", selfPluginTypeName));
                    continue;
                }
                // When a different chainloader is active, candidates are skipped with a plain
                // report and no warning or DependencyErrors entry. A null chainloader goes through
                // Reject instead.
                if (IL2CPPChainloader.Instance != null && IL2CPPChainloader.Instance is not BepInExRegistry)
                {
                    reports.Add(CreateReport(candidate, "skipped", "The upstream fallback chainloader owns plugin loading for this startup.", ""));
                    continue;
                }
                if (IL2CPPChainloader.Instance == null)
                {
                    Reject(candidate, "The Dortelio plugin registry is not active.", reports, addStartupWarning);
                    continue;
                }
                if (string.IsNullOrWhiteSpace(candidate.AssemblyPath) || !File.Exists(candidate.AssemblyPath))
                {
                    reports.Add(CreateReport(candidate, "skipped", "Assembly file does not exist.", ""));
                    continue;
                }
                if (string.IsNullOrWhiteSpace(candidate.PluginTypeName))
                {
                    reports.Add(CreateReport(candidate, "skipped", "BepInEx plugin type name was not available.", ""));
                    continue;
                }

                try
                {
                    // Metadata is read with Cecil, so the assembly is not loaded into the runtime
                    // at this point.
                    PluginInfo info = ReadPluginInfo(candidate);
                    if (info == null)
                    {
                        Reject(candidate, "Plugin metadata or BasePlugin type is invalid.", reports, addStartupWarning);
                        continue;
                    }

                    // Re-read the assembly here and require the exact identity that the disclosed
                    // candidate described; an unannounced replacement must not enter activation.
                    if (!BepInExPluginMetadata.TryCreateIdentity(
                            candidate.PluginGuid,
                            candidate.PluginName,
                            candidate.PluginVersion,
                            out BepInPlugin advertisedIdentity)
                        || !string.Equals(info.Metadata.GUID, advertisedIdentity.GUID, StringComparison.Ordinal)
                        || !string.Equals(
                            info.Metadata.Version.ToString(),
                            advertisedIdentity.Version.ToString(),
                            StringComparison.Ordinal))
                    {
                        Reject(candidate, "Plugin identity changed after discovery; refresh discovery before loading it.", reports, addStartupWarning);
                        continue;
                    }

                    // Rejects the whole candidate if any dependency or incompatibility GUID is
                    // blank, or any process name is null. Later steps use these values as
                    // dictionary keys and call Replace on the process name.
                    bool invalidPluginMetadata = info.Dependencies.Any(dependency => string.IsNullOrWhiteSpace(dependency.DependencyGUID))
                        || info.Incompatibilities.Any(incompatibility => string.IsNullOrWhiteSpace(incompatibility.IncompatibilityGUID))
                        || info.Processes.Any(process => process.ProcessName == null);
                    if (invalidPluginMetadata)
                    {
                        Reject(candidate, "Plugin dependency, incompatibility or process metadata contains an invalid identifier.", reports, addStartupWarning);
                        continue;
                    }

                    parsed.Add(new PluginCandidate(candidate, info));
                }
                catch (Exception error)
                {
                    Reject(candidate, "Plugin metadata could not be read: " + GetFailureMessage(error), reports, addStartupWarning);
                }
            }

            // Holds one candidate per GUID.
            Dictionary<string, PluginCandidate> selected = new Dictionary<string, PluginCandidate>(StringComparer.Ordinal);
            foreach (var group in parsed.GroupBy(candidate => candidate.Info.Metadata.GUID, StringComparer.Ordinal))
            {
                // Within a GUID, versions are tried from highest to lowest, and the first one that
                // passes wins; the rest are reported as already selected. For example, with 1.0.0
                // and 1.2.0, a 1.2.0 that fails the process filter is not added, so 1.0.0 still
                // gets its turn.
                foreach (PluginCandidate candidate in group.OrderByDescending(candidate => candidate.Info.Metadata.Version))
                {
                    string guid = candidate.Info.Metadata.GUID;
                    if (IsRegisteredOrAttempted(guid) || selected.ContainsKey(guid))
                    {
                        reports.Add(CreateReport(candidate.Candidate, "skipped", "This plugin GUID is already registered, selected or activation was attempted.", ""));
                        continue;
                    }
                    // With no BepInProcess entries a plugin runs in any process. Otherwise, a
                    // process name with every ".exe" removed must equal Paths.ProcessName,
                    // ignoring case.
                    if (candidate.Info.Processes.Any() && !candidate.Info.Processes.Any(process =>
                        string.Equals(process.ProcessName.Replace(".exe", ""), BepInEx.Paths.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        reports.Add(CreateReport(candidate.Candidate, "skipped", "The plugin's BepInProcess filters do not match this process.", ""));
                        continue;
                    }
                    selected.Add(guid, candidate);
                }
            }

            // Iterating over a ToArray copy lets entries be removed during the loop. Which side of
            // a mutual incompatibility survives depends on dictionary order: if A and B exclude
            // each other, whichever comes first is removed, and the second is kept unless the
            // other is registered.
            foreach (PluginCandidate candidate in selected.Values.ToArray())
            {
                string[] conflicts = candidate.Info.Incompatibilities
                    .Select(incompatibility => incompatibility.IncompatibilityGUID)
                    .Where(guid => selected.ContainsKey(guid) || IsRegistered(guid))
                    .ToArray();
                if (conflicts.Length == 0)
                {
                    continue;
                }
                selected.Remove(candidate.Info.Metadata.GUID);
                Reject(candidate.Candidate, "Incompatible plugins are present: " + string.Join(", ", conflicts), reports, addStartupWarning);
            }

            // Any ordering failure, such as a cycle, rejects every remaining candidate, and
            // nothing loads in this round.
            try
            {
                return OrderCandidates(selected);
            }
            catch (Exception error)
            {
                foreach (PluginCandidate candidate in selected.Values)
                {
                    Reject(candidate.Candidate, "Plugin dependency ordering failed: " + GetFailureMessage(error), reports, addStartupWarning);
                }
                return Array.Empty<PluginCandidate>();
            }
        }

        /// <summary>
        /// Iterative topological sort. A false state means in progress and true means done. Roots
        /// are taken in ordinal GUID order, and every declared dependency, soft or hard, affects
        /// the order. For example, if A depends on B and B on C, the result is C, B, A.
        /// </summary>
        private static IReadOnlyList<PluginCandidate> OrderCandidates(Dictionary<string, PluginCandidate> selected)
        {
            List<PluginCandidate> ordered = new List<PluginCandidate>();
            Dictionary<string, bool> states = new Dictionary<string, bool>(StringComparer.Ordinal);
            Stack<(string Guid, bool Emit)> pending = new Stack<(string Guid, bool Emit)>();
            foreach (string guid in selected.Keys.OrderBy(value => value, StringComparer.Ordinal))
            {
                pending.Push((guid, false));
                while (pending.TryPop(out (string Guid, bool Emit) work))
                {
                    if (work.Emit)
                    {
                        states[work.Guid] = true;
                        if (selected.TryGetValue(work.Guid, out PluginCandidate emitted))
                        {
                            ordered.Add(emitted);
                        }
                        continue;
                    }

                    // Reaching an in-progress GUID again means it depends on itself through its
                    // own dependency chain, so this throws.
                    if (states.TryGetValue(work.Guid, out bool state))
                    {
                        if (state)
                        {
                            continue;
                        }
                        throw new InvalidOperationException("Plugin dependency cycle includes " + work.Guid + ".");
                    }

                    // A GUID that is not among the selected candidates is marked done without
                    // being emitted. Whether it is registered or missing is checked during
                    // loading.
                    states.Add(work.Guid, false);
                    pending.Push((work.Guid, true));
                    if (selected.TryGetValue(work.Guid, out PluginCandidate candidate))
                    {
                        string[] dependencies = candidate.Info.Dependencies
                            .Select(dependency => dependency.DependencyGUID)
                            .ToArray();
                        // Pushed in reverse so they pop in declared order.
                        for (int i = dependencies.Length - 1; i >= 0; i--)
                        {
                            pending.Push((dependencies[i], false));
                        }
                    }
                }
            }
            return ordered;
        }

        /// <summary>
        /// Cecil's default search directories are cleared and replaced with the candidate's folder,
        /// then the AssemblyResolver snapshot, then the folder of the assembly that defines object.
        /// </summary>
        private static PluginInfo ReadPluginInfo(BepInExPluginCompatibilityCandidateSnapshot candidate)
        {
            using (var resolver = new Mono.Cecil.DefaultAssemblyResolver())
            {
                foreach (string directory in resolver.GetSearchDirectories().ToArray())
                {
                    resolver.RemoveSearchDirectory(directory);
                }
                resolver.AddSearchDirectory(Path.GetDirectoryName(candidate.AssemblyPath));
                foreach (string directory in AssemblyResolver.SearchDirectoriesSnapshot())
                {
                    resolver.AddSearchDirectory(directory);
                }
                resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));

                using (var assembly = Mono.Cecil.AssemblyDefinition.ReadAssembly(
                    candidate.AssemblyPath,
                    new Mono.Cecil.ReaderParameters { AssemblyResolver = resolver }))
                {
                    PluginInfo pluginInfo = BepInExPluginMetadata.Read(
                        assembly.MainModule.GetType(candidate.PluginTypeName.Replace('+', '/')),
                        candidate.AssemblyPath);
                    if (pluginInfo != null)
                    {
                        // TypeName keeps the reflection form, so ResolvePluginType can pass it
                        // straight to Assembly.GetType.
                        pluginInfo.TypeName = candidate.PluginTypeName;
                    }
                    return pluginInfo;
                }
            }
        }

        /// <summary>
        /// Adds a "skipped" report, not a "failed" one. It also appends to DependencyErrors when a
        /// BepInExRegistry is active, and issues a warning and a trace.
        /// </summary>
        private static void Reject(
            BepInExPluginCompatibilityCandidateSnapshot candidate,
            string reason,
            List<object> reports,
            System.Action<string> addStartupWarning)
        {
            reports.Add(CreateReport(candidate, "skipped", reason, ""));
            BepInExRegistry registry = IL2CPPChainloader.Instance as BepInExRegistry;
            if (registry != null)
            {
                registry.DependencyErrors.Add(candidate.DisplayName + ": " + reason);
            }
            TryReport(() => addStartupWarning?.Invoke("BepInEx plugin skipped: " + candidate.DisplayName + " - " + reason));
            TryReport(() => RuntimeEntryPoint.TraceCompat("Dortelio BepInEx host skipped " + candidate.AssemblyPath + ": " + reason));
        }

        /// <summary>
        /// Returns null and sets the truncation flag when an identifier is too long or anything
        /// throws. The limits are 512 characters for id and GUID and 256 for version, pre-release
        /// and build. For example, a 600-character GUID produces no observation.
        /// </summary>
        private static ActivationIdentity TryCaptureActivationIdentity(
            string id,
            string version,
            BepInPlugin metadata,
            bool direct)
        {
            try
            {
                if (direct)
                {
                    // Direct activations have one GUID/Version pair. This overrides any caller
                    // label so an observation cannot create an orphan plugin-id row.
                    id = metadata.GUID;
                    // A null metadata version becomes the empty string.
                    version = metadata.Version?.ToString() ?? "";
                }
                // GUID and versions are upstream identifiers. Retain a bounded proof instead
                // of duplicating unusually large strings.
                if (id?.Length > 512
                    || version?.Length > 256
                    || metadata.GUID?.Length > 512
                    || metadata.Version?.PreRelease?.Length > 256
                    || metadata.Version?.Build?.Length > 256)
                {
                    ActivationObservationsTruncated = true;
                    return null;
                }
                return new ActivationIdentity(id, version, metadata, direct);
            }
            catch
            {
                ActivationObservationsTruncated = true;
                return null;
            }
        }

        /// <summary>
        /// A null identity is skipped quietly, because the capture step already set the flag when
        /// it returned null.
        /// </summary>
        private static void RecordActivation(
            ActivationIdentity identity,
            PluginInfo info,
            BasePlugin plugin)
        {
            if (identity == null)
            {
                return;
            }
            try
            {
                if (ActivationObservations.Count >= MaximumActivationObservations)
                {
                    ActivationObservationsTruncated = true;
                    return;
                }
                ActivationObservations.Add(new ActivationObservation(identity, info, plugin));
            }
            catch
            {
                ActivationObservationsTruncated = true;
            }
        }

        /// <summary>
        /// The GUID test ignores case, unlike the ordinal GUID comparisons elsewhere. A path-based
        /// match needs both the exact type name and the same normalized path.
        /// </summary>
        private static bool IsSelfCandidate(
            BepInExPluginCompatibilityCandidateSnapshot candidate,
            string selfAssemblyPath,
            string selfPluginGuid,
            string selfPluginTypeName)
        {
            if (candidate == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(selfPluginGuid)
                && string.Equals(candidate.PluginGuid, selfPluginGuid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string candidatePath = NormalizePath(candidate.AssemblyPath);
            return !string.IsNullOrWhiteSpace(candidatePath)
                && !string.IsNullOrWhiteSpace(selfAssemblyPath)
                && string.Equals(candidate.PluginTypeName, selfPluginTypeName, StringComparison.Ordinal)
                && string.Equals(candidatePath, selfAssemblyPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reading Message can itself throw. In that case, or when Message is null, the exception's
        /// type name is used.
        /// </summary>
        private static string GetFailureMessage(Exception error)
        {
            try
            {
                return error.Message ?? error.GetType().FullName;
            }
            catch
            {
                return error.GetType().FullName;
            }
        }

        /// <summary>
        /// Runs a reporting callback and swallows any exception it throws, so reporting never
        /// interrupts loading.
        /// </summary>
        private static void TryReport(System.Action report)
        {
            try
            {
                report();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the full path, lowercased, without a trailing separator, or the empty string for
        /// blank input.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            return Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Builds an anonymous report object. A null candidate gives empty strings and loadEligible
        /// false. loaded is true only when the status is "loaded", ignoring case.
        /// </summary>
        private static object CreateReport(
            BepInExPluginCompatibilityCandidateSnapshot candidate,
            string status,
            string reason,
            string loadedTypeName)
        {
            return new
            {
                modId = candidate == null ? "" : candidate.ModId,
                candidateId = candidate == null ? "" : candidate.CandidateId,
                pluginGuid = candidate == null ? "" : candidate.PluginGuid,
                displayName = candidate == null ? "" : candidate.DisplayName,
                assemblyName = candidate == null ? "" : candidate.AssemblyName,
                pluginTypeName = candidate == null ? "" : candidate.PluginTypeName,
                loadedTypeName = loadedTypeName ?? "",
                assemblyPath = candidate == null ? "" : candidate.AssemblyPath,
                status = status ?? "",
                reason = reason ?? "",
                loadEligible = candidate != null && candidate.LoadEligible,
                loaded = string.Equals(status, "loaded", StringComparison.OrdinalIgnoreCase)
            };
        }
    }
}
