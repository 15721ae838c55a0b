/*
 * Registers a server-policy provider that, each time CreatePolicy is called, reads the current
 * snapshots of the loader, mod inventory, compatibility, integrity and game-SDK services and
 * reduces them to an ordered list of named requirements plus one overall status. Initialize must
 * run first so that ServerPolicy knows the provider; nothing in this class calls CreatePolicy
 * itself. The provider keeps no fields, so every call re-reads the static state and the result
 * changes as other services publish theirs. Private static helpers turn snapshots that may be null
 * into detail strings, using fallback text such as "none", "unknown" or a not-published sentence.
 */
using System;
using System.Linq;

namespace Dortelio.Loader;

/// <summary>
/// Initialize is the only non-private member, and the provider type is private and nested, so
/// registration through Initialize is the only way its policy reaches code outside this class.
/// </summary>
internal static class ProtectedServerPolicy
{
    /// <summary>
    /// Creates one provider instance per call and passes it to ServerPolicy.RegisterLoaderProvider.
    /// A false return is treated as non-fatal: startup carries on with only a warning, and no
    /// exception is thrown.
    /// </summary>
    internal static void Initialize()
    {
        if (!ServerPolicy.RegisterLoaderProvider(new RuntimeBaselineProvider()))
        {
            // Because of the null-conditional call, the warning is dropped without a trace when
            // LogSource has not been set yet.
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Dortelio runtime baseline server policy provider could not be registered.");
        }
    }

    /// <summary>
    /// Implements IServerPolicyProvider with constant metadata. It never asks for authorization and
    /// always reports itself enabled, so all of its readiness logic lives in CreatePolicy.
    /// </summary>
    private sealed class RuntimeBaselineProvider : IServerPolicyProvider
    {
        /// <summary>
        /// Id and DisplayName are also passed to ServerPolicySnapshot.Create at the end of
        /// CreatePolicy, so changing either one changes the identity carried by every snapshot this
        /// provider returns.
        /// </summary>
        public string Id => "openacai.serverPolicy.runtimeBaseline";

        public string DisplayName => "Dortelio Runtime Baseline";

        public string Source => "Dortelio Loader";

        public string Description => "Disclosed public baseline signals for protected-server compatibility.";

        public bool RequiresAuthorization => false;

        public bool Enabled => true;

        /// <summary>
        /// Works in three stages. It captures every service snapshot into locals, derives boolean
        /// readiness flags from cross-checks between them, and then builds the requirement array,
        /// whose satisfied flags and status words come from those flags. Only entries marked
        /// required decide the overall status. Status words used here are READY, CHECK, PENDING,
        /// MISSING, FAILED and INFO, plus the Status strings that the integrity, attestation,
        /// asset, item-catalog and inventory snapshots supply themselves.
        /// </summary>
        public ServerPolicySnapshot CreatePolicy()
        {
            // Each snapshot is read once into a local, so every later check in this call sees the
            // same object reference; the LoaderCapabilities flags, by contrast, are read directly
            // again further down. Most of these locals are null-checked before use because their
            // service may not have published yet, and a null usually maps to the status MISSING.
            var inventory = Modding.ModInventory;
            var inventoryCatalog = Modding.ModInventoryCatalog;
            var host = ModHost.State;
            // runtime is dereferenced below without a null check (LoadAttempted, FailedCount,
            // DeferredCount, LoadedCount, HookCount), so this call relies on ModRuntime.State
            // being non-null. Native runtime is READY only after a load attempt with zero failed
            // and zero deferred mods; before any attempt it is MISSING.
            var runtime = ModRuntime.State;
            // File integrity and runtime attestation are satisfied by their own Ready flags, and
            // their own Status strings are reported unchanged; a null snapshot gives MISSING.
            var fileIntegrity = FileIntegrity.Snapshot;
            var runtimeAttestation = RuntimeAttestation.Snapshot;
            // The dependency status separates two cases: when the dependencies are all packaged
            // but not all ready it shows CHECK, and when not all are packaged it shows FAILED.
            // Satisfied needs AllReady in both cases.
            var dependencyCompatibility = CompatibilityDependencies.Snapshot;
            var openAcaiBepInExPluginCompatibility = BepInExPluginCompatibility.State;
            // The Sons locals from here down to sonsSaveRegistry must all be non-null for
            // publicSdkReady, yet each of their own requirements is optional. Once published, a
            // Sons service that is not ready only shows CHECK or PENDING. The runtime entry is
            // READY after at least one lifecycle event, and its scene text falls back to SceneKind
            // when SceneName is blank.
            var sonsRuntime = Dortelio.Sons.GameRuntime.State;
            // The satisfied flag for the environment entry needs both the loader root directory
            // and the game executable path. Its status word looks only at the root directory.
            var sonsEnvironment = Dortelio.Sons.GameRuntime.Environment;
            // sonsAssets feeds three optional entries: asset paths, AssetBundle loading and audio
            // loading. Audio loading shows PENDING when runtime audio loading is off and nothing
            // has failed, and CHECK as soon as any clip load has failed.
            var sonsAssets = Dortelio.Sons.Assets.State;
            // The building, crafting and networking gates are satisfied by their PlanningEnabled
            // flag alone; the runtime placement, execution and transport flags appear only in the
            // detail text.
            var sonsBuilding = Dortelio.Sons.Building.State;
            var sonsCrafting = Dortelio.Sons.Crafting.State;
            // Item registration is satisfied only when planning is enabled and no catalog
            // collisions are reported; a single collision turns it to CHECK.
            var sonsItemRegistration = Dortelio.Sons.ItemRegistration.State;
            // The item catalog only has to be non-null to count as satisfied; its Ready flag just
            // chooses between READY and the catalog's own Status word.
            var sonsItemCatalog = Dortelio.Sons.ItemCatalog.Catalog;
            // sonsInventory feeds two optional entries: readiness, satisfied as soon as the
            // snapshot is published, and the action gate, satisfied only when action planning is
            // enabled.
            var sonsInventory = Dortelio.Sons.Inventory.State;
            var sonsNetworking = Dortelio.Sons.Networking.State;
            // Save data needs both the loader save root and the mod save root to exist; if either
            // is missing the entry shows CHECK.
            var sonsSaveData = Dortelio.Sons.SaveData.State;
            // Save lifecycle counts as satisfied unless PatchStatus equals "failed" in any letter
            // case. Its status is READY once Harmony patches are installed, PENDING while
            // PatchStatus is "not-installed", and CHECK otherwise.
            var sonsSaveLifecycle = Dortelio.Sons.SaveLifecycle.State;
            // The save registry drives two optional entries. One tracks registry errors. The other
            // tracks serializer routing, which also turns CHECK when any saveable requires
            // embedded storage that is not supported.
            var sonsSaveRegistry = Dortelio.Sons.SaveRegistry.State;
            // Neither compatibilityShims nor menuProviders is null-checked; the shim count and the
            // Any calls below read them directly. An empty shim collection leaves the
            // compatibility-shim-state requirement unsatisfied with the status CHECK.
            var compatibilityShims = LoaderRuntime.CompatibilityShimsSnapshot();
            var menuProviders = MenuRegistry.Snapshot();
            // True only when startup has finished and has not failed. For example, IsReady true
            // with StartupFailed also true still gives false, and the loader-ready entry then
            // shows FAILED rather than PENDING.
            var loaderReady = LoaderCapabilities.IsReady && !LoaderCapabilities.StartupFailed;
            // Detects the runtime libraries menu by its exact id, compared without regard to
            // letter case. An id that differs only in case still counts, but any added prefix or
            // suffix does not. On an empty provider list Any gives false, which makes
            // runtime-library-surface MISSING.
            var runtimeMenuInstalled = menuProviders.Any(provider =>
                string.Equals(
                    provider.Id,
                    "openacai.menu.runtime.libraries",
                    StringComparison.OrdinalIgnoreCase));
            // Same lookup for the BepInEx plugin compatibility menu. Without this menu the plugin
            // compatibility gate can never be satisfied, whatever the plugin state reports.
            var openAcaiBepInExPluginCompatibilityMenuInstalled = menuProviders.Any(provider =>
                string.Equals(
                    provider.Id,
                    "openacai.menu.runtime.bepInExPluginCompatibility",
                    StringComparison.OrdinalIgnoreCase));
            // Requires three counts to agree: the catalog's libraries section, the catalog's
            // LibraryCount and the inventory's library list. Counts of 3, 3 and 3 give true; 3, 3
            // and 2 give false. The && chain short-circuits, so TryGetSection runs only when both
            // catalog and inventory are non-null, and the section count is read only after
            // TryGetSection succeeded.
            var librariesCatalogSection = inventoryCatalog != null &&
                inventory != null &&
                inventoryCatalog.TryGetSection("libraries", out var catalogLibrariesSection) &&
                catalogLibrariesSection!.Count == inventoryCatalog.LibraryCount &&
                inventoryCatalog.LibraryCount == inventory.Libraries.Count;
            // Adds a per-entry check on top of the count agreement: no mod entry may be flagged as
            // a library, and every library entry must be. All returns true on an empty list, so an
            // inventory with no mods and no libraries passes both checks.
            var librarySeparationReady = inventoryCatalog != null &&
                inventory != null &&
                librariesCatalogSection &&
                inventory.Mods.All(entry => !entry.IsLibrary) &&
                inventory.Libraries.All(entry => entry.IsLibrary);
            // Feeds runtime-library-surface, which needs both the menu and the separation. With
            // the menu present but separation failing the entry shows CHECK; with the menu absent
            // it shows MISSING.
            var runtimeLibrarySurfaceReady = runtimeMenuInstalled && librarySeparationReady;
            // Cross-checks the native host against the inventory: the host must report exactly as
            // many excluded libraries as the inventory holds. With 4 libraries and 3 excluded, the
            // native host gate stays CHECK even when the host's own fields are clean.
            var openAcaiBepInExPluginCompatibilityGateReady = inventory != null &&
                host != null &&
                host.LibraryExcludedCount == inventory.Libraries.Count;
            // The next three flags repeat this count match against the plugin compatibility state.
            // This one compares excluded libraries with inventory libraries, the next compares
            // native exclusions with OpenAcaiMods, and the third compares RedLoader exclusions
            // with legacy RedLoader mods. Each flag is false when either side is null.
            var openAcaiBepInExPluginCompatibilityStateReady = inventory != null &&
                openAcaiBepInExPluginCompatibility != null &&
                openAcaiBepInExPluginCompatibility.LibraryExcludedCount == inventory.Libraries.Count;
            var openAcaiBepInExPluginCompatibilitySelectionProofReady = inventory != null &&
                openAcaiBepInExPluginCompatibility != null &&
                openAcaiBepInExPluginCompatibility.OpenAcaiNativeExcludedCount == inventory.OpenAcaiMods.Count;
            // A mismatch in either direction fails: 2 legacy mods with 1 exclusion fails, and so
            // does 1 legacy mod with 2 exclusions.
            var redLoaderCompatibilityProofReady = inventory != null &&
                openAcaiBepInExPluginCompatibility != null &&
                openAcaiBepInExPluginCompatibility.RedLoaderCompatibilityExcludedCount ==
                    inventory.LegacyRedLoaderMods.Count;
            // The property pattern also fails on a null state, so no separate null check is
            // needed; it demands Ready plus zero on every listed issue counter. Next, the loaded
            // count must not exceed the eligible count: 2 loaded of 3 eligible passes, 4 of 3
            // fails. Finally the menu and all three exclusion proofs must hold. The pattern is
            // tested first, so the comparison only dereferences a state already known to be
            // non-null.
            var openAcaiBepInExPluginCompatibilityReady = openAcaiBepInExPluginCompatibilityMenuInstalled &&
                openAcaiBepInExPluginCompatibility is
                {
                    // Every counter in this pattern must be exactly zero. Adding a member to the
                    // pattern tightens this gate, and removing one lets that kind of issue through
                    // unnoticed.
                    Ready: true,
                    CompatibilityIssueCount: 0,
                    UnresolvedAssemblyReferenceCount: 0,
                    ExecutionPlanIssueCount: 0,
                    LifecycleMethodIssueCount: 0,
                    ParserHarnessIssueCount: 0,
                    ParserHarnessUnsafeLocationCount: 0,
                    ParserHarnessUnresolvedAssemblyReferenceCount: 0,
                    ParserHarnessExecutionPlanIssueCount: 0,
                    ParserHarnessLifecycleMethodIssueCount: 0
                } &&
                openAcaiBepInExPluginCompatibility.PluginLoadedByOpenAcaiCount <=
                    openAcaiBepInExPluginCompatibility.LoadEligibleCount &&
                openAcaiBepInExPluginCompatibilityStateReady &&
                openAcaiBepInExPluginCompatibilitySelectionProofReady &&
                redLoaderCompatibilityProofReady;
            // Only checks that each of these twenty references exists, not that it is ready. A
            // published snapshot that reports failures still passes here, and its own entry
            // decides between READY and CHECK. A single null makes public-sdk-services CHECK and,
            // since that entry is required, makes the overall status CHECK too.
            var publicSdkReady = Modding.Runtime != null &&
                inventory != null &&
                inventoryCatalog != null &&
                openAcaiBepInExPluginCompatibility != null &&
                host != null &&
                dependencyCompatibility != null &&
                fileIntegrity != null &&
                runtimeAttestation != null &&
                sonsRuntime != null &&
                sonsEnvironment != null &&
                sonsAssets != null &&
                sonsBuilding != null &&
                sonsCrafting != null &&
                sonsItemRegistration != null &&
                sonsItemCatalog != null &&
                sonsInventory != null &&
                sonsNetworking != null &&
                sonsSaveData != null &&
                sonsSaveLifecycle != null &&
                sonsSaveRegistry != null;
            // Separate from librarySeparationReady; this flag drives the required
            // library-separation entry. It checks that the catalog's ModCount equals the
            // inventory's mod count and that no mod entry is flagged as a library. It never looks
            // at library entries, so a library list that disagrees with the catalog fails
            // runtime-library-surface but not this check.
            var librarySeparationRequired =
                inventoryCatalog != null &&
                inventory != null &&
                inventoryCatalog.ModCount == inventory.Mods.Count &&
                inventory.Mods.All(entry => !entry.IsLibrary);
            // Probed again on every call. A null result is reported as PENDING with a not-probed
            // message. A non-null result that is not SafeForHarmonyPatches gives CHECK along with
            // the state's own Detail.
            var harmonyPatchSupport = HarmonySupport.CreateState();
            // The null test comes first so that the property read cannot throw; only a non-null
            // state with SafeForHarmonyPatches true counts as ready.
            var harmonyPatchSupportReady = harmonyPatchSupport != null &&
                harmonyPatchSupport.SafeForHarmonyPatches;
            // The array order is the order of requirements in the returned snapshot. The arguments
            // are id, display name, required, satisfied, status and detail. Satisfied and status
            // come from separate expressions, so they can differ; for example, the item catalog is
            // satisfied while its status shows the catalog's own word. Every detail string is
            // built eagerly, including the long plugin compatibility summary, whatever the final
            // status turns out to be.
            var requirements = new[]
            {
                Requirement(
                    "loader-ready",
                    "Loader ready",
                    required: true,
                    satisfied: loaderReady,
                    loaderReady ? "READY" : LoaderCapabilities.StartupFailed ? "FAILED" : "PENDING",
                    string.IsNullOrWhiteSpace(LoaderCapabilities.StartupError)
                        ? "Dortelio runtime startup state is published."
                        : LoaderCapabilities.StartupError),
                Requirement(
                    "public-sdk-services",
                    "Public SDK services",
                    required: true,
                    satisfied: publicSdkReady,
                    publicSdkReady ? "READY" : "CHECK",
                    "Runtime, inventory, catalog, BepInEx plugin compatibility, native host, native runtime, "
                        + "file integrity, compatibility dependencies, runtime attestation, menu, config, "
                        + "and Sons service/save/item/building/networking snapshots are public Dortelio surfaces."),
                Requirement(
                    "compatibility-shim-state",
                    "Compatibility shim state",
                    required: true,
                    satisfied: compatibilityShims.Count > 0,
                    compatibilityShims.Count > 0 ? "READY" : "CHECK",
                    "BepInEx, RedLoader, IL2CPP, SonsSdk, and patch-host compatibility states are disclosed separately."),
                Requirement(
                    "harmony-patch-support",
                    "Harmony patch support",
                    required: true,
                    satisfied: harmonyPatchSupportReady,
                    harmonyPatchSupport == null
                        ? "PENDING"
                        : harmonyPatchSupportReady
                            ? "READY"
                            : "CHECK",
                    harmonyPatchSupport == null
                        ? "Harmony patch support has not been probed yet."
                        : harmonyPatchSupport.Detail),
                Requirement(
                    "compatibility-dependencies",
                    "Compatibility dependencies",
                    required: true,
                    satisfied: dependencyCompatibility != null && dependencyCompatibility.AllReady,
                    dependencyCompatibility == null
                        ? "MISSING"
                        : dependencyCompatibility.AllReady
                            ? "READY"
                            : dependencyCompatibility.AllPackaged
                                ? "CHECK"
                                : "FAILED",
                    CompatibilityDependencyDetail(dependencyCompatibility)),
                Requirement(
                    "file-integrity",
                    "File integrity",
                    required: true,
                    satisfied: fileIntegrity != null && fileIntegrity.Ready,
                    fileIntegrity == null ? "MISSING" : fileIntegrity.Status,
                    FileIntegrityDetail(fileIntegrity)),
                Requirement(
                    "runtime-attestation",
                    "Runtime attestation",
                    required: true,
                    satisfied: runtimeAttestation != null && runtimeAttestation.Ready,
                    runtimeAttestation == null ? "MISSING" : runtimeAttestation.Status,
                    RuntimeAttestationDetail(runtimeAttestation)),
                Requirement(
                    "library-separation",
                    "Library separation",
                    required: true,
                    satisfied: librarySeparationRequired,
                    librarySeparationRequired ? "READY" : "CHECK",
                    "SDK/runtime libraries are cataloged as libraries, not user-facing mods."),
                Requirement(
                    "runtime-library-surface",
                    "Runtime library surface",
                    required: true,
                    satisfied: runtimeLibrarySurfaceReady,
                    runtimeLibrarySurfaceReady
                        ? "READY"
                        : runtimeMenuInstalled
                            ? "CHECK"
                            : "MISSING",
                    "Libraries are exposed through the Libraries tab, catalog section, and "
                        + "Runtime Libraries status provider."),
                Requirement(
                    "openacai-bepinex-plugin-compatibility-gate",
                    "Dortelio BepInEx plugin compatibility gate",
                    required: true,
                    satisfied: openAcaiBepInExPluginCompatibilityReady,
                    openAcaiBepInExPluginCompatibility == null
                        ? "MISSING"
                        : openAcaiBepInExPluginCompatibilityReady
                            ? "READY"
                            : "CHECK",
                    openAcaiBepInExPluginCompatibility == null
                        ? "Dortelio BepInEx plugin compatibility gate state has not been published."
                        : "Candidates " + openAcaiBepInExPluginCompatibility.CandidateCount +
                            ", metadata-ready " +
                            openAcaiBepInExPluginCompatibility.CompatibilityReadyCount +
                            ", compatibility issues " +
                            openAcaiBepInExPluginCompatibility.CompatibilityIssueCount +
                            ", metadata read " +
                            openAcaiBepInExPluginCompatibility.MetadataReadCount +
                            ", metadata issues " +
                            openAcaiBepInExPluginCompatibility.MetadataIssueCount +
                            ", BepInPlugin attributes " +
                            openAcaiBepInExPluginCompatibility.PluginAttributeCount +
                            ", references " +
                            openAcaiBepInExPluginCompatibility.ResolvedAssemblyReferenceCount +
                            "/" +
                            openAcaiBepInExPluginCompatibility.AssemblyReferenceCount +
                            ", unresolved references " +
                            openAcaiBepInExPluginCompatibility.UnresolvedAssemblyReferenceCount +
                            ", first unresolved reference " +
                            FirstAssemblyReferenceName(
                                openAcaiBepInExPluginCompatibility.FirstUnresolvedCandidateAssemblyReference) +
                            ", execution plans " +
                            openAcaiBepInExPluginCompatibility.ExecutionPlanReadyCount +
                            "/" +
                            openAcaiBepInExPluginCompatibility.ExecutionPlanCount +
                            ", execution plan issues " +
                            openAcaiBepInExPluginCompatibility.ExecutionPlanIssueCount +
                            ", first execution plan issue " +
                            FirstExecutionPlanIssueName(
                                openAcaiBepInExPluginCompatibility.FirstExecutionPlanIssue) +
                            ", lifecycle/entrypoint methods " +
                            openAcaiBepInExPluginCompatibility.LifecycleMethodReadyCount +
                            "/" +
                            openAcaiBepInExPluginCompatibility.LifecycleMethodCount +
                            ", lifecycle/entrypoint method issues " +
                            openAcaiBepInExPluginCompatibility.LifecycleMethodIssueCount +
                            ", first lifecycle/entrypoint method issue " +
                            FirstLifecycleMethodIssueName(
                                openAcaiBepInExPluginCompatibility.FirstLifecycleMethodIssue) +
                            ", parser harnesses " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessCount +
                            ", parser harness ready " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessReadyCount +
                            ", parser harness issues " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessIssueCount +
                            ", parser harness unsafe locations " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessUnsafeLocationCount +
                            ", parser harness references " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessResolvedAssemblyReferenceCount +
                            "/" +
                            openAcaiBepInExPluginCompatibility.ParserHarnessAssemblyReferenceCount +
                            ", parser harness unresolved references " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessUnresolvedAssemblyReferenceCount +
                            ", parser harness first unresolved reference " +
                            FirstAssemblyReferenceName(
                                openAcaiBepInExPluginCompatibility
                                    .FirstUnresolvedParserHarnessAssemblyReference) +
                            ", parser harness execution plans " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessExecutionPlanReadyCount +
                            "/" +
                            openAcaiBepInExPluginCompatibility.ParserHarnessExecutionPlanCount +
                            ", parser harness execution plan issues " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessExecutionPlanIssueCount +
                            ", parser harness first execution plan issue " +
                            FirstExecutionPlanIssueName(
                                openAcaiBepInExPluginCompatibility.FirstParserHarnessExecutionPlanIssue) +
                            ", parser harness lifecycle/entrypoint methods " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessLifecycleMethodReadyCount +
                            "/" +
                            openAcaiBepInExPluginCompatibility.ParserHarnessLifecycleMethodCount +
                            ", parser harness lifecycle/entrypoint method issues " +
                            openAcaiBepInExPluginCompatibility.ParserHarnessLifecycleMethodIssueCount +
                            ", parser harness first lifecycle/entrypoint method issue " +
                            FirstLifecycleMethodIssueName(
                                openAcaiBepInExPluginCompatibility
                                    .FirstParserHarnessLifecycleMethodIssue) +
                            ", positive parser verified " +
                            openAcaiBepInExPluginCompatibility.PositiveMetadataParserVerified +
                            ", load eligible " +
                            openAcaiBepInExPluginCompatibility.LoadEligibleCount +
                            ", load gate open " +
                            openAcaiBepInExPluginCompatibility.LoadGateOpenCount +
                            ", load gate blocked " +
                            openAcaiBepInExPluginCompatibility.LoadGateBlockedCount +
                            ", load attempts " +
                            openAcaiBepInExPluginCompatibility.LoadAttemptRequestCount +
                            ", accepted load attempts " +
                            openAcaiBepInExPluginCompatibility.AcceptedLoadAttemptCount +
                            ", blocked load attempts " +
                            openAcaiBepInExPluginCompatibility.BlockedLoadAttemptCount +
                            ", rejected load attempts " +
                            openAcaiBepInExPluginCompatibility.RejectedLoadAttemptCount +
                            ", last load attempt " +
                            (string.IsNullOrWhiteSpace(
                                openAcaiBepInExPluginCompatibility.LastLoadAttemptReason)
                                ? "none"
                                : openAcaiBepInExPluginCompatibility.LastLoadAttemptReason) +
                            ", Dortelio-loaded plugins " +
                            openAcaiBepInExPluginCompatibility.PluginLoadedByOpenAcaiCount +
                            ", libraries excluded " +
                            openAcaiBepInExPluginCompatibility.LibraryExcludedCount +
                            ", Dortelio-native excluded " +
                            openAcaiBepInExPluginCompatibility.OpenAcaiNativeExcludedCount +
                            ", RedLoader excluded " +
                            openAcaiBepInExPluginCompatibility.RedLoaderCompatibilityExcludedCount +
                            "; runtime plugin loading " +
                            (openAcaiBepInExPluginCompatibility.RuntimePluginLoadingEnabled
                                ? "enabled"
                                : "disabled") + ". Ready needs no compatibility or parser issues, "
                            + "intact boundaries and no Dortelio-loaded plugin beyond the load-eligible candidates."),
                Requirement(
                    "openacai-native-runtime",
                    "Dortelio native runtime",
                    required: true,
                    satisfied: runtime.LoadAttempted && runtime.FailedCount == 0 && runtime.DeferredCount == 0,
                    runtime.LoadAttempted
                        ? runtime.FailedCount == 0 && runtime.DeferredCount == 0 ? "READY" : "CHECK"
                        : "MISSING",
                    "Startup results: " +
                        runtime.LoadedCount +
                        " loaded, " +
                        runtime.FailedCount +
                        " failed, " +
                        runtime.DeferredCount +
                        " deferred; " +
                        runtime.HookCount +
                        " lifecycle hook(s) bound."),
                Requirement(
                    "openacai-native-host-gate",
                    "Dortelio native host gate",
                    required: true,
                    satisfied: host is
                    {
                        // The native host gate pattern demands a published, ready host with zero
                        // validation, unresolved-reference, execution-plan and hook-method issues,
                        // plus the library exclusion match computed above. The status expression
                        // repeats the same conditions in plain form, so a non-null host yields
                        // READY exactly when the entry is satisfied and CHECK otherwise, while a
                        // null host yields MISSING. Editing one side without the other would let
                        // status and satisfied disagree.
                        Ready: true,
                        ValidationIssueCount: 0,
                        UnresolvedAssemblyReferenceCount: 0,
                        ExecutionPlanIssueCount: 0,
                        LifecycleHookMethodIssueCount: 0
                    } &&
                    openAcaiBepInExPluginCompatibilityGateReady,
                    host == null
                        ? "MISSING"
                        : host.Ready &&
                            host.ValidationIssueCount == 0 &&
                            host.UnresolvedAssemblyReferenceCount == 0 &&
                            host.ExecutionPlanIssueCount == 0 &&
                            host.LifecycleHookMethodIssueCount == 0 &&
                            openAcaiBepInExPluginCompatibilityGateReady
                            ? "READY"
                            : "CHECK",
                    host == null
                        ? "Dortelio native mod host state has not been published."
                        : "Candidates " + host.CandidateCount +
                            ", hostable " + host.HostableCandidateCount +
                            ", metadata-only " + host.MetadataOnlyCandidateCount +
                            ", libraries excluded " + host.LibraryExcludedCount +
                            ", metadata read " + host.AssemblyMetadataReadCount +
                            ", metadata issues " + host.AssemblyMetadataIssueCount +
                            ", references " + host.ResolvedAssemblyReferenceCount +
                            "/" + host.AssemblyReferenceCount +
                            ", unresolved references " + host.UnresolvedAssemblyReferenceCount +
                            ", execution plans " + host.ExecutionPlanReadyCount +
                            "/" + host.CandidateCount +
                            ", execution plan issues " + host.ExecutionPlanIssueCount +
                            ", lifecycle hooks " + host.LifecycleHookDeclarationCount +
                            ", hook methods " + host.LifecycleHookMethodReadyCount +
                            "/" + host.LifecycleHookDeclarationCount +
                            ", hook method issues " + host.LifecycleHookMethodIssueCount +
                            ", entrypoint types " + host.EntrypointTypeMatchCount +
                            ", entrypoint methods " + host.EntrypointMethodMatchCount +
                            ", validation issues " + host.ValidationIssueCount +
                            "; runtime execution " + (host.RuntimeExecutionEnabled ? "enabled" : "disabled") + "."),
                Requirement(
                    "sons-runtime-state",
                    "Sons runtime state",
                    required: false,
                    satisfied: sonsRuntime != null && sonsRuntime.LifecycleEventCount > 0,
                    sonsRuntime == null
                        ? "MISSING"
                        : sonsRuntime.LifecycleEventCount > 0 ? "READY" : "PENDING",
                    sonsRuntime == null
                        ? "Dortelio SDK runtime state has not been published."
                        : "Scene " + (string.IsNullOrWhiteSpace(sonsRuntime.SceneName) ? sonsRuntime.SceneKind : sonsRuntime.SceneName) +
                            "; lifecycle events " + sonsRuntime.LifecycleEventCount +
                            ", scene events " + sonsRuntime.SceneEventCount + "."),
                Requirement(
                    "sons-environment",
                    "Sons environment",
                    required: false,
                    satisfied: sonsEnvironment != null &&
                        !string.IsNullOrWhiteSpace(sonsEnvironment.DortelioRootDirectory) &&
                        !string.IsNullOrWhiteSpace(sonsEnvironment.GameExecutablePath),
                    sonsEnvironment == null
                        ? "MISSING"
                        : string.IsNullOrWhiteSpace(sonsEnvironment.DortelioRootDirectory) ? "CHECK" : "READY",
                    sonsEnvironment == null
                        ? "Dortelio SDK environment state has not been published."
                        : "Game executable, loader root, runtime, mods, UserData, and legacy compatibility paths are published."),
                Requirement(
                    "sons-save-data",
                    "Sons save data",
                    required: false,
                    satisfied: sonsSaveData != null &&
                        sonsSaveData.DortelioSaveDataDirectoryExists &&
                        sonsSaveData.DortelioModSaveDataDirectoryExists,
                    sonsSaveData == null
                        ? "MISSING"
                        : sonsSaveData.DortelioSaveDataDirectoryExists &&
                            sonsSaveData.DortelioModSaveDataDirectoryExists
                            ? "READY"
                            : "CHECK",
                    sonsSaveData == null
                        ? "Dortelio SDK save-data state has not been published."
                        : sonsSaveData.IsolationModel +
                            "; Dortelio saves root exists " + sonsSaveData.DortelioSaveDataDirectoryExists +
                            ", mod saves root exists " + sonsSaveData.DortelioModSaveDataDirectoryExists + "."),
                Requirement(
                    "sons-asset-paths",
                    "Sons asset paths",
                    required: false,
                    satisfied: sonsAssets != null && sonsAssets.Ready,
                    sonsAssets == null ? "MISSING" : sonsAssets.Status,
                    sonsAssets == null
                        ? "Dortelio SDK asset path state has not been published."
                        : sonsAssets.Detail),
                Requirement(
                    "sons-asset-loading",
                    "Sons asset loading",
                    required: false,
                    satisfied: sonsAssets != null && sonsAssets.RuntimeAssetLoadingEnabled && sonsAssets.AssetBundleLoadFailureCount == 0,
                    sonsAssets == null
                        ? "MISSING"
                        : sonsAssets.AssetBundleLoadFailureCount == 0 ? "READY" : "CHECK",
                    sonsAssets == null
                        ? "Dortelio SDK asset loading state has not been published."
                        : sonsAssets.AssetBundleFileCount +
                            " AssetBundle candidate(s), " + sonsAssets.LoadedAssetBundleCount +
                            " loaded, attempts " + sonsAssets.AssetBundleLoadAttemptCount +
                            ", failures " + sonsAssets.AssetBundleLoadFailureCount +
                            "; audio loading " + (sonsAssets.RuntimeAudioLoadingEnabled ? "enabled" : "discovery-only") + "."),
                Requirement(
                    "sons-audio-loading",
                    "Sons audio loading",
                    required: false,
                    satisfied: sonsAssets != null && sonsAssets.RuntimeAudioLoadingEnabled && sonsAssets.AudioClipLoadFailureCount == 0,
                    sonsAssets == null
                        ? "MISSING"
                        : sonsAssets.RuntimeAudioLoadingEnabled && sonsAssets.AudioClipLoadFailureCount == 0
                            ? "READY"
                            : sonsAssets.AudioClipLoadFailureCount > 0 ? "CHECK" : "PENDING",
                    sonsAssets == null
                        ? "Dortelio SDK audio loading state has not been published."
                        : sonsAssets.AudioFileCount +
                            " audio file candidate(s), " + sonsAssets.LoadedAudioClipCount +
                            " loaded, " + sonsAssets.PendingAudioClipLoadCount +
                            " pending, attempts " + sonsAssets.AudioClipLoadAttemptCount +
                            ", failures " + sonsAssets.AudioClipLoadFailureCount + "."),
                Requirement(
                    "sons-item-catalog",
                    "Sons item catalog",
                    required: false,
                    satisfied: sonsItemCatalog != null,
                    sonsItemCatalog == null
                        ? "MISSING"
                        : sonsItemCatalog.Ready ? "READY" : sonsItemCatalog.Status,
                    sonsItemCatalog == null
                        ? "Dortelio SDK item metadata state has not been published."
                        : sonsItemCatalog.Detail),
                Requirement(
                    "sons-item-registration-gate",
                    "Sons item registration gate",
                    required: false,
                    satisfied: sonsItemRegistration != null &&
                        sonsItemRegistration.PlanningEnabled &&
                        sonsItemRegistration.CatalogCollisionCount == 0,
                    sonsItemRegistration == null
                        ? "MISSING"
                        : sonsItemRegistration.PlanningEnabled && sonsItemRegistration.CatalogCollisionCount == 0
                            ? "READY"
                            : "CHECK",
                    sonsItemRegistration == null
                        ? "Dortelio SDK item registration state has not been published."
                        : "Planning " + (sonsItemRegistration.PlanningEnabled ? "enabled" : "disabled") +
                            "; runtime registration " + (sonsItemRegistration.RuntimeItemRegistrationEnabled ? "enabled" : "disabled") +
                            "; registered " + sonsItemRegistration.RegisteredDefinitionCount +
                            "; collisions " + sonsItemRegistration.CatalogCollisionCount +
                            "; plans " + sonsItemRegistration.PlanRequestCount + "."),
                Requirement(
                    "sons-inventory-readiness",
                    "Sons inventory readiness",
                    required: false,
                    satisfied: sonsInventory != null,
                    sonsInventory == null
                        ? "MISSING"
                        : sonsInventory.Ready ? "READY" : sonsInventory.Status,
                    sonsInventory == null
                        ? "Dortelio SDK inventory readiness state has not been published."
                        : sonsInventory.Detail),
                Requirement(
                    "sons-inventory-action-gate",
                    "Sons inventory action gate",
                    required: false,
                    satisfied: sonsInventory != null && sonsInventory.ActionPlanningEnabled,
                    sonsInventory == null
                        ? "MISSING"
                        : sonsInventory.ActionPlanningEnabled ? "READY" : "CHECK",
                    sonsInventory == null
                        ? "Dortelio SDK inventory action gate state has not been published."
                        : "Planning " + (sonsInventory.ActionPlanningEnabled ? "enabled" : "disabled") +
                            "; runtime mutation " + (sonsInventory.RuntimeMutationEnabled ? "enabled" : "disabled") +
                            "; supported actions " + sonsInventory.SupportedActionKinds.Count +
                            "; plans " + sonsInventory.PlanRequestCount + "."),
                Requirement(
                    "sons-crafting-plan-gate",
                    "Sons crafting plan gate",
                    required: false,
                    satisfied: sonsCrafting != null &&
                        sonsCrafting.PlanningEnabled,
                    sonsCrafting == null
                        ? "MISSING"
                        : sonsCrafting.PlanningEnabled ? "READY" : "CHECK",
                    sonsCrafting == null
                        ? "Dortelio SDK crafting plan gate state has not been published."
                        : "Planning " + (sonsCrafting.PlanningEnabled ? "enabled" : "disabled") +
                            "; runtime execution " + (sonsCrafting.RuntimeExecutionEnabled ? "enabled" : "disabled") +
                            "; supported plan kinds " + sonsCrafting.SupportedPlanKinds.Count +
                            "; plans " + sonsCrafting.PlanRequestCount + "."),
                Requirement(
                    "sons-building-plan-gate",
                    "Sons building plan gate",
                    required: false,
                    satisfied: sonsBuilding != null &&
                        sonsBuilding.PlanningEnabled,
                    sonsBuilding == null
                        ? "MISSING"
                        : sonsBuilding.PlanningEnabled ? "READY" : "CHECK",
                    sonsBuilding == null
                        ? "Dortelio SDK building state has not been published."
                        : "Planning " + (sonsBuilding.PlanningEnabled ? "enabled" : "disabled") +
                            "; runtime placement " + (sonsBuilding.RuntimePlacementEnabled ? "enabled" : "disabled") +
                            "; blueprint files " + sonsBuilding.BlueprintFileCount +
                            "; registered " + sonsBuilding.RegisteredBlueprintCount +
                            "; plans " + sonsBuilding.PlanRequestCount + "."),
                Requirement(
                    "sons-networking-plan-gate",
                    "Sons networking plan gate",
                    required: false,
                    satisfied: sonsNetworking != null &&
                        sonsNetworking.PlanningEnabled,
                    sonsNetworking == null
                        ? "MISSING"
                        : sonsNetworking.PlanningEnabled ? "READY" : "CHECK",
                    sonsNetworking == null
                        ? "Dortelio SDK networking state has not been published."
                        : "Planning " + (sonsNetworking.PlanningEnabled ? "enabled" : "disabled") +
                            "; runtime transport " + (sonsNetworking.RuntimeTransportEnabled ? "enabled" : "disabled") +
                            "; session " + sonsNetworking.SessionMode +
                            "; channels " + sonsNetworking.RegisteredChannelCount +
                            "; plans " + sonsNetworking.PlanRequestCount + "."),
                Requirement(
                    "sons-save-lifecycle",
                    "Sons save lifecycle",
                    required: false,
                    satisfied: sonsSaveLifecycle != null &&
                        !string.Equals(sonsSaveLifecycle.PatchStatus, "failed", StringComparison.OrdinalIgnoreCase),
                    sonsSaveLifecycle == null
                        ? "MISSING"
                        : sonsSaveLifecycle.HarmonyPatchesInstalled
                            ? "READY"
                            : string.Equals(sonsSaveLifecycle.PatchStatus, "not-installed", StringComparison.OrdinalIgnoreCase)
                                ? "PENDING"
                                : "CHECK",
                    sonsSaveLifecycle == null
                        ? "Dortelio SDK save lifecycle state has not been published."
                        : sonsSaveLifecycle.PatchDetail),
                Requirement(
                    "sons-save-registry",
                    "Sons save registry",
                    required: false,
                    satisfied: sonsSaveRegistry != null && sonsSaveRegistry.ErrorCount == 0,
                    sonsSaveRegistry == null
                        ? "MISSING"
                        : sonsSaveRegistry.ErrorCount == 0 ? "READY" : "CHECK",
                    sonsSaveRegistry == null
                        ? "Dortelio SDK save registry state has not been published."
                        : sonsSaveRegistry.RegisteredCount +
                            " saveable(s), writes " + sonsSaveRegistry.WriteCount +
                            ", reads " + sonsSaveRegistry.ReadCount +
                            ", errors " + sonsSaveRegistry.ErrorCount + "."),
                Requirement(
                    "sons-save-serializer-routing",
                    "Sons save serializer routing",
                    required: false,
                    satisfied: sonsSaveRegistry != null &&
                        sonsSaveRegistry.ErrorCount == 0 &&
                        (sonsSaveRegistry.EmbeddedRequiredCount == 0 || sonsSaveRegistry.EmbeddedStorageSupported),
                    sonsSaveRegistry == null
                        ? "MISSING"
                        : sonsSaveRegistry.ErrorCount > 0
                            ? "CHECK"
                        : sonsSaveRegistry.EmbeddedRequiredCount > 0 && !sonsSaveRegistry.EmbeddedStorageSupported
                            ? "CHECK"
                            : "READY",
                    sonsSaveRegistry == null
                        ? "Dortelio SDK save registry state has not been published."
                        : sonsSaveRegistry.SidecarOnlyCount + " sidecar, " +
                            sonsSaveRegistry.EmbeddedPreferredCount + " embedded-preferred, " +
                            sonsSaveRegistry.EmbeddedRequiredCount + " embedded-required; embedded storage status " +
                            sonsSaveRegistry.EmbeddedStorageStatus + "."),
                Requirement(
                    "private-payload-boundary",
                    "Private payload boundary",
                    required: true,
                    satisfied: true,
                    "READY",
                    "Private admin or anti-cheat payloads are not packaged in the public loader."),
                Requirement(
                    "redloader-hosting-gate",
                    "RedLoader hosting gate",
                    required: false,
                    satisfied: true,
                    "INFO",
                    "Legacy RedLoader hosting remains explicitly gated; inventory and library discovery stay available without hosting mods.")
            };
            // Optional entries are ignored here, so the Sons entries and the informational
            // RedLoader entry never affect the overall status. private-payload-boundary is
            // required but always satisfied, so it never counts as missing either.
            var hasMissingRequired = requirements.Any(requirement => requirement.Required && !requirement.Satisfied);
            // Startup failure takes precedence, then any unsatisfied required entry, then the
            // loader's ready flag. For example, a loader that started without failure but whose
            // file integrity is not ready yields CHECK, even though IsReady is true.
            var status = LoaderCapabilities.StartupFailed
                ? "FAILED"
                : hasMissingRequired
                    ? "CHECK"
                    : LoaderCapabilities.IsReady ? "READY" : "PENDING";
            // Packs the provider's id and display name, the computed status, a fixed description
            // and the requirement array into the snapshot handed back to the caller.
            return ServerPolicySnapshot.Create(
                Id,
                DisplayName,
                status,
                "Public baseline policy for protected-server readiness and loader capability disclosure.",
                requirements);
        }

        /// <summary>
        /// Thin positional wrapper over the requirement snapshot constructor. status and detail are
        /// both strings, so swapping them at a call site still compiles and puts the detail text in
        /// the status slot.
        /// </summary>
        private static ServerPolicyRequirementSnapshot Requirement(
            string id,
            string displayName,
            bool required,
            bool satisfied,
            string status,
            string detail)
        {
            return new ServerPolicyRequirementSnapshot(id, displayName, required, satisfied, status, detail);
        }

        /// <summary>
        /// Builds the file-integrity detail from the snapshot's own Detail followed by counts. For
        /// the Detail "Manifest checked." with 10 of 12 files verified and one critical issue, the
        /// result is "Manifest checked. 10/12 files verified; critical issues 1.".
        /// </summary>
        private static string FileIntegrityDetail(FileIntegritySnapshot? snapshot)
        {
            // A null snapshot means the integrity service has not published yet; the calling entry
            // pairs this text with the status MISSING.
            if (snapshot == null)
            {
                return "Dortelio file integrity state has not been published.";
            }

            // A single space joins Detail and the counts, so an empty Detail leaves a leading
            // space in the text.
            return snapshot.Detail +
                " " + snapshot.VerifiedFileCount + "/" + snapshot.TotalFileCount +
                " files verified; critical issues " + snapshot.CriticalIssueCount + ".";
        }

        /// <summary>
        /// Appends the shortened evidence digest and the shim and dependency counts to the
        /// attestation's own Detail. For 5 of 6 shims ready with 1 failed and 3 of 3 dependencies
        /// ready, the text ends "; shims 5/6, failed 1; dependencies 3/3.".
        /// </summary>
        private static string RuntimeAttestationDetail(RuntimeAttestationSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                return "Dortelio runtime attestation state has not been published.";
            }

            // The digest goes through ShortHash, so a blank digest prints "unavailable" instead of
            // an empty field.
            return snapshot.Detail +
                " Digest " + ShortHash(snapshot.EvidenceDigestSha256) +
                "; shims " + snapshot.ReadyShimCount + "/" + snapshot.CompatibilityShimCount +
                ", failed " + snapshot.FailedShimCount +
                "; dependencies " + snapshot.ReadyDependencyCount + "/" + snapshot.DependencyCount +
                ".";
        }

        /// <summary>
        /// Recomputes the ready, packaged and binding-conflict counts from the dependency list
        /// instead of reading summary flags, walking the list once per count. With 5 dependencies,
        /// of which 4 are ready, all 5 packaged, 2 warnings and 1 conflict, the text is "4/5
        /// dependencies ready; packaged 5; warnings 2; binding conflicts 1.".
        /// </summary>
        private static string CompatibilityDependencyDetail(CompatibilityDependencySnapshot? snapshot)
        {
            if (snapshot == null)
            {
                // Matches the MISSING status that the compatibility-dependencies entry shows for a
                // null snapshot.
                return "Dortelio compatibility dependency state has not been published.";
            }

            var dependencyCount = snapshot.Dependencies.Count;
            // The three predicate counts are independent, so a dependency can be counted as
            // packaged without being counted as ready.
            var readyCount = snapshot.Dependencies.Count(dependency =>
                dependency.Ready);
            var packagedCount = snapshot.Dependencies.Count(dependency =>
                dependency.Packaged);
            var bindingConflictCount = snapshot.Dependencies.Count(dependency =>
                dependency.BindingConflict);
            // Warnings are taken from the snapshot's own Warnings list count rather than derived
            // from the dependencies.
            return readyCount + "/" + dependencyCount + " dependencies ready; packaged " +
                packagedCount + "; warnings " + snapshot.Warnings.Count +
                "; binding conflicts " + bindingConflictCount + ".";
        }

        /// <summary>
        /// Formats the first unresolved reference for the plugin summary. A resolved reference
        /// prints "none", just like a missing one, so only an unresolved reference is ever named. A
        /// blank name prints "unknown"; otherwise the name is printed, followed by a space and the
        /// required version when one is given, for example "SomeLibrary 2.1.0".
        /// </summary>
        private static string FirstAssemblyReferenceName(
            BepInExPluginAssemblyReferenceSnapshot? reference)
        {
            if (reference == null || reference.Resolved)
            {
                return "none";
            }

            if (string.IsNullOrWhiteSpace(reference.AssemblyName))
            {
                return "unknown";
            }

            // A blank RequiredVersion drops both the version and its separating space, so the name
            // is never followed by a trailing space.
            return string.IsNullOrWhiteSpace(reference.RequiredVersion)
                ? reference.AssemblyName
                : reference.AssemblyName + " " + reference.RequiredVersion;
        }

        /// <summary>
        /// Names the first execution plan issue as plugin type, then issue code. A plan whose Issue
        /// flag is false counts as no issue. Blank parts are replaced independently: a blank type
        /// with the code "missing-ctor" gives "unknown missing-ctor", and a named type with a blank
        /// code falls back to "execution-plan-issue".
        /// </summary>
        private static string FirstExecutionPlanIssueName(
            BepInExPluginExecutionPlanSnapshot? plan)
        {
            // Checking Issue as well as null keeps a plan without a problem from being shown as
            // the first issue.
            if (plan == null || !plan.Issue)
            {
                return "none";
            }

            var pluginType = string.IsNullOrWhiteSpace(plan.PluginTypeName)
                ? "unknown"
                : plan.PluginTypeName;
            var issueCode = string.IsNullOrWhiteSpace(plan.IssueCode)
                ? "execution-plan-issue"
                : plan.IssueCode;
            return pluginType + " " + issueCode;
        }

        /// <summary>
        /// Same shape as the execution plan formatter, applied to lifecycle or entrypoint methods:
        /// it uses the method name and the default code "lifecycle-method-issue", and prints "none"
        /// for an entry whose Issue flag is not set.
        /// </summary>
        private static string FirstLifecycleMethodIssueName(
            BepInExPluginLifecycleMethodSnapshot? method)
        {
            if (method == null || !method.Issue)
            {
                return "none";
            }

            var methodName = string.IsNullOrWhiteSpace(method.MethodName)
                ? "unknown"
                : method.MethodName;
            var issueCode = string.IsNullOrWhiteSpace(method.IssueCode)
                ? "lifecycle-method-issue"
                : method.IssueCode;
            // A blank method name gives text such as "unknown lifecycle-method-issue" when the
            // code is blank too.
            return methodName + " " + issueCode;
        }

        /// <summary>
        /// Trims a digest to its first 12 characters for display. A 64-character SHA-256 hex string
        /// prints its first 12 characters, a value of 12 characters or fewer prints unchanged, and
        /// null, empty or whitespace prints "unavailable".
        /// </summary>
        private static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unavailable";
            }

            // value[..12] is a range slice equal to Substring(0, 12); the length test keeps it
            // from throwing on shorter input.
            return value.Length > 12 ? value[..12] : value;
        }
    }
}
