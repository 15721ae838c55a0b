/*
 * Builds a read-only menu page that collects loader readiness, server policy, attestation, timing,
 * file integrity, compatibility shim, dependency, patch host and path signals into labelled rows.
 * Initialize registers a private provider, and each CreateContent call on it re-reads every
 * subsystem's current snapshot and rebuilds all nine sections in a fixed order. Each section
 * method turns one snapshot into rows of label, value, status and detail, mapping flags onto words
 * such as READY, CHECK, INFO, OFF, PENDING and FAILED. Shared helpers format durations, shorten
 * hashes, resolve paths and normalize free-form status strings. Several sections cap long lists or
 * add a fallback row when nothing was published.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Dortelio.Loader
{
    internal static class ProtectedRuntimeStatus
    {
        internal static void Initialize()
        {
            // A false return from registration is only logged as a warning, and startup is not
            // stopped here.
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
            {
                RuntimeEntryPoint.LogSource?.LogWarning("OpenACAI protected-runtime status provider could not be registered.");
            }
        }

        private static MenuContentSnapshot CreateContent()
        {
            // Sections are handed to the page in this order, so server policy and attestation come
            // first and paths come last.
            MenuSectionSnapshot[] sections =
            {
                CreateServerPolicySection(),
                CreateRuntimeAttestationSection(),
                CreateTimingSection(),
                CreateFileIntegritySection(),
                CreateRuntimeSection(),
                CreateCompatibilitySection(),
                CreateDependencySection(),
                CreateHarmonySection(),
                CreatePathSection()
            };

            return new MenuContentSnapshot(
                "Protected Runtime",
                "Disclosed Dortelio Loader capability, compatibility, and protected-server readiness signals.",
                sections);
        }

        private static MenuSectionSnapshot CreateRuntimeSection()
        {
            var rows = new[]
            {
                Row("Loader", "Dortelio Loader", LoaderCapabilities.IsReady ? "READY" : LoaderCapabilities.StartupFailed ? "FAILED" : "PENDING", "openacai-endnight-runtime v0.4.2-net11-preview"),
                Row("Startup", LoaderCapabilities.StartupFailed ? "Failed" : LoaderCapabilities.IsReady ? "Ready" : "Starting", LoaderCapabilities.StartupFailed ? "FAILED" : LoaderCapabilities.IsReady ? "READY" : "PENDING", string.IsNullOrWhiteSpace(LoaderCapabilities.StartupError) ? "No startup error recorded." : LoaderCapabilities.StartupError),
                Row("Public Reflection API", "Exposed", "READY", "OpenACAI public runtime snapshots and service registry are available to mods and companion tools."),
                Row("Protected Server Layer", "Disclosed", "READY", "The public loader exposes capability signals only; private admin or anti-cheat payloads are not packaged here."),
                Row("Companion Safety", "Public signals", "READY", "Private server/admin tools should consume these public signals instead of depending on hidden loader behavior."),
                Row("Hosted RedLoader Mods", LoaderCapabilities.HostedRedLoaderModCount.ToString(), LoaderCapabilities.HostedRedLoaderModCount > 0 ? "READY" : "INFO", "Legacy RedLoader mod hosting count reported by the OpenACAI compatibility shim."),
                Row("Native RedLoader Unity", LoaderCapabilities.NativeRedLoaderUnitySupportActive ? "Active" : "OpenACAI driver", LoaderCapabilities.NativeRedLoaderUnitySupportActive ? "READY" : "INFO", "When inactive, OpenACAI owns Unity lifecycle dispatch through its runtime driver.")
            };

            return new MenuSectionSnapshot("Runtime", rows);
        }

        private static MenuSectionSnapshot CreateServerPolicySection()
        {
            var rows = new List<MenuRowSnapshot>();
            // Each policy row is followed directly by its own requirement rows. For example, a
            // policy with 2 failed required items shows "2 required issue(s)", and its requirement
            // details are prefixed with "Required." or "Optional.".
            foreach (ServerPolicySnapshot policy in ServerPolicy.PoliciesSnapshot())
            {
                rows.Add(Row(policy.Title, policy.RequiredFailureCount == 0 ? "Satisfied" : policy.RequiredFailureCount + " required issue(s)", policy.Status, policy.Detail));
                foreach (ServerPolicyRequirementSnapshot requirement in policy.Requirements)
                {
                    rows.Add(Row(requirement.DisplayName, requirement.Satisfied ? "Satisfied" : "Missing", requirement.Status, (requirement.Required ? "Required. " : "Optional. ") + requirement.Detail));
                }
            }

            // With no policies at all, a single INFO row keeps the section from being empty.
            if (rows.Count == 0)
            {
                rows.Add(Row("Server Policy Providers", "None", "INFO", "No server or protected-runtime policy providers are registered."));
            }

            return new MenuSectionSnapshot("Server Policy", rows);
        }

        private static MenuSectionSnapshot CreateRuntimeAttestationSection()
        {
            // The snapshot is read once, so every row in this section describes the same moment.
            RuntimeAttestationSnapshot snapshot = RuntimeAttestation.Snapshot;
            var rows = new List<MenuRowSnapshot>
            {
                Row("Attestation", snapshot.Ready ? "Ready" : "Waiting", snapshot.Status, snapshot.Detail),
                Row("Evidence Digest", ShortHash(snapshot.EvidenceDigestSha256), string.IsNullOrWhiteSpace(snapshot.EvidenceDigestSha256) ? "CHECK" : "READY", snapshot.AttestationToken),
                Row("Manifest", string.IsNullOrWhiteSpace(snapshot.ManifestVersion) ? "Unavailable" : snapshot.ManifestVersion, snapshot.ManifestsMatch ? "READY" : "FAILED", "Manifest " + ShortHash(snapshot.ManifestSha256) + "; mirror " + ShortHash(snapshot.CompatibilityManifestSha256)),
                Row("Files", snapshot.VerifiedFileCount + "/" + snapshot.TotalFileCount, snapshot.FileIntegrityReady ? "READY" : "FAILED", snapshot.IssueFileCount + " file issue(s), " + snapshot.CriticalIssueCount + " critical issue(s)."),
                Row("Dependencies", snapshot.ReadyDependencyCount + "/" + snapshot.DependencyCount, snapshot.CompatibilityDependenciesReady ? "READY" : snapshot.PackagedDependencyCount == snapshot.DependencyCount ? "CHECK" : "FAILED", snapshot.DependencyWarningCount + " warning(s), " + snapshot.DependencyBindingConflictCount + " binding conflict(s)."),
                Row("Inventory Boundary", snapshot.ModCount + " mods | " + snapshot.LibraryCount + " libs", snapshot.LibrarySeparationReady ? "READY" : "CHECK", snapshot.CompatibilityEntryCount + " compatibility entr" + (snapshot.CompatibilityEntryCount == 1 ? "y" : "ies") + "; hosted " + snapshot.HostedCount + "."),
                Row("Compatibility Shims", snapshot.ReadyShimCount + "/" + snapshot.CompatibilityShimCount, snapshot.FailedShimCount == 0 ? "READY" : "FAILED", snapshot.FailedShimCount + " enabled shim failure(s).")
            };

            // At most five problem dependencies are listed. One that is not ready is FAILED, and
            // one that is ready but has a binding conflict is CHECK.
            foreach (RuntimeAttestationDependencySnapshot dependency in snapshot.Dependencies.Where(dependency => !dependency.Ready || dependency.BindingConflict).Take(5))
            {
                rows.Add(Row(dependency.AssemblyName, string.IsNullOrWhiteSpace(dependency.BestVersion) ? "unknown" : dependency.BestVersion, dependency.Ready ? "CHECK" : "FAILED", "Required " + dependency.RequiredVersion + "; packaged " + dependency.Packaged + "; binding conflict " + dependency.BindingConflict + "."));
            }

            // At most five failed shims are added, each forced to FAILED whatever its own status
            // string says.
            foreach (RuntimeAttestationShimSnapshot shim in snapshot.CompatibilityShims.Where(shim => shim.Failed).Take(5))
            {
                rows.Add(Row(shim.DisplayName, StatusLabel(shim.Status), "FAILED", shim.CompatibilityTarget + " | " + shim.Mode));
            }

            return new MenuSectionSnapshot("Runtime Attestation", rows);
        }

        private static MenuSectionSnapshot CreateTimingSection()
        {
            TimingStateSnapshot snapshot = Timings.State;
            var rows = new List<MenuRowSnapshot>
            {
                Row("Timing Service", snapshot.MetricCount + " metrics | " + snapshot.EventCount + " events", snapshot.RecentEventCount > 0 ? "READY" : "CHECK", "Bounded OpenACAI startup, UI, and runtime timing diagnostics are published for comparison runs."),
                Row("Process Entry", FormatDuration(snapshot.TimingsStartedAfterProcessStartMs), snapshot.TimingsStartedAfterProcessStartMs.HasValue ? "READY" : "CHECK", "Elapsed from SonsOfTheForest process start to OpenACAI timing initialization. Process: " + (string.IsNullOrWhiteSpace(snapshot.ProcessName) ? "unknown" : snapshot.ProcessName) + "."),
                Row("Runtime Elapsed", FormatDuration(snapshot.ElapsedSinceStartMs), "INFO", "OpenACAI timing elapsed; process elapsed " + FormatDuration(snapshot.ElapsedSinceProcessStartMs) + ".")
            };

            // Each of these three metric keys becomes a fixed row whether or not it has been
            // recorded; MetricRow supplies the Unavailable fallback.
            rows.Add(MetricRow(snapshot, "Dortelio Load", "loader.load-total", "Total managed Dortelio Loader startup duration."));
            rows.Add(MetricRow(snapshot, "State Write", "loader.state.write", "Loader state write duration."));
            rows.Add(MetricRow(snapshot, "Title Mods Attach", "ui.sons-menu-bridge.title.mods-attach-latency", "Title-screen Mods button attach latency after OpenACAI startup."));

            // The last element of RecentEvents is treated as the latest event. When the list is
            // empty, the row is left out.
            TimingEventSnapshot latest = snapshot.RecentEvents.LastOrDefault();
            if (latest != null)
            {
                rows.Add(Row("Latest Event", latest.Sequence + " " + latest.Area + "." + latest.Phase, "INFO", FormatDuration(latest.ElapsedSinceStartMs) + " after OpenACAI start; " + FormatDuration(latest.ElapsedSinceProcessStartMs) + " after process start."));
            }

            return new MenuSectionSnapshot("Timing", rows);
        }

        private static MenuSectionSnapshot CreateFileIntegritySection()
        {
            FileIntegritySnapshot snapshot = FileIntegrity.Snapshot;
            var rows = new List<MenuRowSnapshot>
            {
                Row("Last File Check", string.IsNullOrWhiteSpace(snapshot.UpdatedUtc) ? "Unknown" : snapshot.UpdatedUtc, "INFO", "Time of the most recent package verification; ordinary state updates reuse that result."),
                Row("Manifest", string.IsNullOrWhiteSpace(snapshot.ManifestVersion) ? "Unavailable" : snapshot.ManifestVersion, snapshot.Status, snapshot.Detail),
                Row("Payload Files", snapshot.VerifiedFileCount + "/" + snapshot.TotalFileCount, snapshot.IssueFileCount == 0 && snapshot.TotalFileCount > 0 ? "READY" : snapshot.Status, "Installed Dortelio Loader files verified against the packaged SHA-256 manifest."),
                Row("Critical Files", (snapshot.CriticalFileCount - snapshot.CriticalIssueCount) + "/" + snapshot.CriticalFileCount, snapshot.CriticalIssueCount == 0 && snapshot.CriticalFileCount > 0 ? "READY" : "FAILED", "Bootstrap, runtime, hook, and OpenACAI compatibility files that must remain intact."),
                Row("Manifest Mirror", snapshot.ManifestsMatch ? "Matched" : snapshot.CompatibilityManifestPresent ? "Different" : "Missing", snapshot.ManifestsMatch && snapshot.CompatibilityManifestPresent ? "READY" : "FAILED", "The primary OpenACAI runtime manifest and bootstrap compatibility mirror must match.")
            };

            // The branch tests the issue entry list, while the header row below shows
            // IssueFileCount. Only the first eight entries are listed, and critical ones are
            // forced to FAILED.
            if (snapshot.IssueEntries.Count == 0)
            {
                rows.Add(Row("Issues", "None", "READY", "No installed loader file mismatches were reported."));
            }
            else
            {
                rows.Add(Row("Issues", snapshot.IssueFileCount.ToString(), snapshot.CriticalIssueCount > 0 ? "FAILED" : "CHECK", snapshot.CriticalIssueCount + " critical issue(s), " + snapshot.IssueFileCount + " total issue(s)."));
                foreach (FileIntegrityEntrySnapshot issue in snapshot.IssueEntries.Take(8))
                {
                    rows.Add(Row(issue.Path, FileIssueValue(issue), issue.Critical ? "FAILED" : issue.Status, issue.Detail));
                }
            }

            return new MenuSectionSnapshot("File Integrity", rows);
        }

        private static MenuSectionSnapshot CreateCompatibilitySection()
        {
            // Shims are sorted case-insensitively by display name, and RuntimeStatus folds their
            // flags and status string into one status word.
            MenuRowSnapshot[] shimRows = LoaderRuntime.CompatibilityShimsSnapshot().Values
                .OrderBy(shim => shim.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(shim => Row(
                    shim.DisplayName,
                    StatusLabel(shim.Status),
                    RuntimeStatus(shim.Status, shim.Ready, shim.Failed, shim.Enabled),
                    shim.CompatibilityTarget + " | " + shim.Mode + " | " + shim.Detail))
                .ToArray();

            // An empty shim dictionary is treated as not yet published, so the section shows one
            // PENDING row.
            if (shimRows.Length == 0)
            {
                shimRows = new[] { Row("Compatibility Shims", "No shims", "PENDING", "OpenACAI runtime shim state has not been published yet.") };
            }

            return new MenuSectionSnapshot("Compatibility", shimRows);
        }

        private static MenuSectionSnapshot CreateDependencySection()
        {
            CompatibilityDependencySnapshot snapshot = CompatibilityDependencies.Snapshot;
            var rows = new List<MenuRowSnapshot>
            {
                Row("Dependency Set", snapshot.AllReady ? "Ready" : snapshot.AllPackaged ? "Packaged" : "Incomplete", snapshot.AllReady ? "READY" : snapshot.AllPackaged ? "CHECK" : "FAILED", "Curated RedLoader/SonsSdk compatibility dependencies packaged under Dortelio runtime roots.")
            };

            foreach (CompatibilityDependencyEntry dependency in snapshot.Dependencies.OrderBy(dependency => dependency.AssemblyName, StringComparer.OrdinalIgnoreCase))
            {
                // A binding conflict replaces the purpose and required-version detail with the
                // binding detail.
                rows.Add(Row(dependency.AssemblyName, string.IsNullOrWhiteSpace(dependency.BestVersion) ? "unknown" : dependency.BestVersion, dependency.Ready ? "READY" : dependency.Packaged ? "CHECK" : "FAILED", dependency.BindingConflict ? dependency.BindingDetail : dependency.Purpose + " | required " + dependency.RequiredVersion));
            }

            if (snapshot.Warnings.Count > 0)
            {
                // One row carries every warning, joined with spaces, and is added only when there
                // is at least one warning.
                rows.Add(Row("Warnings", snapshot.Warnings.Count.ToString(), "CHECK", string.Join(" ", snapshot.Warnings)));
            }

            return new MenuSectionSnapshot("Compatibility Dependencies", rows);
        }

        private static MenuSectionSnapshot CreateHarmonySection()
        {
            // A null snapshot yields a one-row PENDING section under the same Patch Host title.
            HarmonySupportSnapshot snapshot = HarmonySupport.CreateState();
            if (snapshot == null)
            {
                return new MenuSectionSnapshot("Patch Host", new[] { Row("Harmony Patch Host", "Unknown", "PENDING", "HarmonyX/MonoMod support has not published a snapshot yet.") });
            }

            var rows = new List<MenuRowSnapshot>
            {
                Row("Harmony Patch Host", snapshot.SafeForHarmonyPatches ? "Safe" : "Guarded", snapshot.SafeForHarmonyPatches ? "READY" : "CHECK", snapshot.Detail),
                Row("Sons Menu Harmony", snapshot.SonsMenuHarmonyEnabled ? "Enabled" : "Disabled", snapshot.SonsMenuHarmonyEnabled ? "READY" : "OFF", "OpenACAI owns title/pause Mods button patches through the Harmony safety gate."),
                Row("IL2CPP Hook", snapshot.Il2CppHookReady ? "Ready" : "Waiting", snapshot.Il2CppHookReady ? "READY" : "CHECK", "Harmony patches are gated by the published IL2CPP native hook state."),
                Row("MonoMod Runtime Bridge", snapshot.MonoModRuntimeBridge == null ? "Not required" : snapshot.MonoModRuntimeBridge.Status, snapshot.MonoModRuntimeBridge == null || snapshot.MonoModRuntimeBridge.Ready ? "READY" : "CHECK", snapshot.MonoModRuntimeBridge == null ? "No bridge detail was published." : snapshot.MonoModRuntimeBridge.Detail)
            };

            foreach (HarmonyDependencySnapshot dependency in snapshot.Dependencies.OrderBy(dependency => dependency.AssemblyName, StringComparer.OrdinalIgnoreCase))
            {
                // A dependency that meets its tested baseline is READY; one that is present but
                // below it is CHECK; one that is absent is FAILED.
                rows.Add(Row(dependency.AssemblyName, string.IsNullOrWhiteSpace(dependency.DetectedVersion) ? "unknown" : dependency.DetectedVersion, dependency.MeetsTestedBaseline ? "READY" : dependency.Present ? "CHECK" : "FAILED", "Tested baseline " + dependency.TestedBaseline));
            }

            return new MenuSectionSnapshot("Patch Host", rows);
        }

        private static MenuSectionSnapshot CreatePathSection()
        {
            IReadOnlyDictionary<string, string> paths = LoaderCapabilities.PathsSnapshot;
            // Every label maps to a fixed key in the published path dictionary, so these rows
            // always appear in this order even when paths are missing.
            MenuRowSnapshot[] rows =
            {
                PathRow(paths, "Dortelio Root", "dortelioRoot"),
                PathRow(paths, "Runtime", "dortelioRuntimeDirectory"),
                PathRow(paths, "Compatibility", "dortelioRuntimeCompatibilityDirectory"),
                PathRow(paths, "Dortelio Mods", "dortelioModsDirectory"),
                PathRow(paths, "User Data", "dortelioUserDataDirectory"),
                PathRow(paths, "Legacy Mods", "modsDirectory"),
                PathRow(paths, "Legacy Libs", "libsDirectory"),
                PathRow(paths, "File Manifest", "loaderFileManifest"),
                PathRow(paths, "State File", "loaderStateFile")
            };

            return new MenuSectionSnapshot("Runtime Paths", rows);
        }

        private static MenuRowSnapshot MetricRow(TimingStateSnapshot snapshot, string label, string metricKey, string detail)
        {
            TimingMetricSnapshot metric;
            // A null metric dictionary or an absent key gives an Unavailable CHECK row. A recorded
            // metric shows its last duration as the value, with count, average and maximum
            // appended to the detail.
            if (snapshot.Metrics == null || !snapshot.Metrics.TryGetValue(metricKey, out metric))
            {
                return Row(label, "Unavailable", "CHECK", detail);
            }

            return Row(label, FormatDuration(metric.LastDurationMs), "INFO", detail + " Count " + metric.Count + "; average " + FormatDuration(metric.AverageDurationMs) + "; max " + FormatDuration(metric.MaxDurationMs) + ".");
        }

        private static MenuRowSnapshot PathRow(IReadOnlyDictionary<string, string> paths, string label, string key)
        {
            string value;
            // Blank values count as missing. The detail always shows the lookup key, so an
            // Unavailable row names the key that was not found.
            bool found = paths.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value);
            return Row(label, found ? value : "Unavailable", found ? "READY" : "CHECK", key);
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }

        private static string FileIssueValue(FileIntegrityEntrySnapshot issue)
        {
            // The checks run in order: existence, then size, then hash. A size mismatch with a
            // known actual size reads like "512/1024 bytes". When the hash matches, the entry's
            // own status label is shown.
            if (!issue.Exists)
            {
                return "Missing";
            }

            if (!issue.SizeMatches)
            {
                return issue.ActualSize.HasValue ? (issue.ActualSize.Value + "/" + issue.ExpectedSize + " bytes") : "Size mismatch";
            }

            return issue.HashMatches ? StatusLabel(issue.Status) : "Hash mismatch";
        }

        private static string RuntimeStatus(string status, bool ready, bool failed, bool enabled)
        {
            // Precedence is failed, then disabled (flag or "disabled" status), then ready (flag or
            // "ready" status), then warning or inventory-only as CHECK. A blank status is INFO,
            // and anything else is trimmed and upper-cased, so " pending " becomes "PENDING".
            if (failed)
            {
                return "FAILED";
            }

            if (!enabled || string.Equals(status, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                return "OFF";
            }

            if (ready || string.Equals(status, "ready", StringComparison.OrdinalIgnoreCase))
            {
                return "READY";
            }

            if (string.Equals(status, "warning", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "inventory-only", StringComparison.OrdinalIgnoreCase))
            {
                return "CHECK";
            }

            return string.IsNullOrWhiteSpace(status) ? "INFO" : status.Trim().ToUpperInvariant();
        }

        private static string StatusLabel(string status)
        {
            return string.IsNullOrWhiteSpace(status) ? "unknown" : status;
        }

        private static string FormatDuration(double durationMs)
        {
            // The format keeps at most two decimals with rounding, so 12.345 gives "12.35ms" and 5
            // gives "5ms". The decimal separator follows the current culture.
            return durationMs.ToString("0.##") + "ms";
        }

        private static string FormatDuration(double? durationMs)
        {
            return durationMs.HasValue ? FormatDuration(durationMs.Value) : "unavailable";
        }

        private static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unavailable";
            }

            // Values longer than 12 characters are cut to their first 12; shorter values are shown
            // unchanged.
            return value.Length > 12 ? value.Substring(0, 12) : value;
        }

        private sealed class Provider : IMenuContentProvider, IMenuProvider
        {
            public string Id => "openacai.menu.protectedRuntime";
            public string DisplayName => "Protected Runtime";
            public string Kind => "status";
            public int Priority => 700;
            public string Source => "Dortelio Loader";
            public string Description => "Show disclosed protected-server and loader capability status.";
            public bool RequiresAuthorization => false;
            public bool Enabled => true;

            /// <summary>
            /// Each call rebuilds every section from fresh snapshots, so nothing is cached between
            /// menu requests.
            /// </summary>
            public MenuContentSnapshot CreateContent()
            {
                return ProtectedRuntimeStatus.CreateContent();
            }
        }
    }
}
