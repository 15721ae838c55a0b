/*
 * Tracks which loader UI surfaces are visible, keyed case-insensitively by id, and publishes that
 * state plus the last tooltip through Modding.SetService under ServiceKey after each change.
 * InitializeDefaults resets everything to two hidden built-in surfaces. MarkVisible, MarkHidden
 * and MarkFallback replace a surface's snapshot and then raise SurfaceChanged outside the lock.
 * TryShowSurface hands out a disposable lease for any other id, at most one per id, and disposing
 * it marks the surface hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader
{
    public static class UiState
    {
        public const string ServiceKey = "openacai.loader.ui";
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Latest snapshot per surface id; entries are replaced but only InitializeDefaults removes
        /// them.
        /// </summary>
        private static readonly Dictionary<string, UiSurfaceSnapshot> Surfaces
            = new Dictionary<string, UiSurfaceSnapshot>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Open leases from TryShowSurface; while an id is present here, no other lease for that id
        /// is granted.
        /// </summary>
        private static readonly Dictionary<string, SurfaceLease> Leases
            = new Dictionary<string, SurfaceLease>(StringComparer.OrdinalIgnoreCase);
        private static string _lastTooltip;

        /// <summary>
        /// Raised with the new snapshot after each MarkSurface call, outside SyncRoot, so handlers
        /// do not run while other threads wait on the lock.
        /// </summary>
        public static event Action<UiSurfaceSnapshot> SurfaceChanged;

        /// <summary>
        /// Also clears leases, so any lease issued earlier no longer matches and its Dispose does
        /// nothing.
        /// </summary>
        internal static void InitializeDefaults()
        {
            lock (SyncRoot)
            {
                Surfaces.Clear();
                Leases.Clear();
                _lastTooltip = null;
                SetSurfaceNoLock(UiSurfaceSnapshot.Create(
                    "openacai.ui.mods",
                    "Mods Menu",
                    "native-menu",
                    "hidden",
                    false,
                    true,
                    "list",
                    "Dortelio mods menu is not visible."));
                SetSurfaceNoLock(UiSurfaceSnapshot.Create(
                    "openacai.ui.modConfig",
                    "Mod Config",
                    "native-menu",
                    "hidden",
                    false,
                    true,
                    "closed",
                    "No mod config is open."));
                PublishServiceNoLock();
            }
        }

        public static IReadOnlyDictionary<string, UiSurfaceSnapshot> Snapshot()
        {
            lock (SyncRoot)
            {
                // A copy, so later changes do not show up in the returned dictionary; the
                // snapshots inside are immutable.
                return new Dictionary<string, UiSurfaceSnapshot>(Surfaces, StringComparer.OrdinalIgnoreCase);
            }
        }

        public static bool TryShowSurface(string id, string displayName, string kind, out IDisposable lease)
        {
            lease = null;
            // Blank ids and the two built-in ids are refused, so a lease can never control the
            // built-in surfaces.
            if (string.IsNullOrWhiteSpace(id)
                || string.Equals(id, "openacai.ui.mods", StringComparison.OrdinalIgnoreCase)
                || string.Equals(id, "openacai.ui.modConfig", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            SurfaceLease created;
            lock (SyncRoot)
            {
                // A duplicate id, compared case-insensitively, fails until the existing lease is
                // disposed.
                if (Leases.ContainsKey(id))
                {
                    return false;
                }

                created = new SurfaceLease(
                    id,
                    string.IsNullOrWhiteSpace(displayName) ? id : displayName,
                    string.IsNullOrWhiteSpace(kind)
                        ? "mod-menu" : kind);
                Leases[id] = created;
            }

            // Runs after the lock is released; MarkSurface takes SyncRoot itself and then raises
            // SurfaceChanged.
            MarkVisible(
                created.Id,
                created.DisplayName,
                created.Kind,
                "open",
                created.DisplayName + " is open.");
            lease = created;
            return true;
        }

        private sealed class SurfaceLease : IDisposable
        {
            internal readonly string Id;
            internal readonly string DisplayName;
            internal readonly string Kind;

            internal SurfaceLease(string id, string displayName, string kind)
            {
                Id = id;
                DisplayName = displayName;
                Kind = kind;
            }

            /// <summary>
            /// Only the lease still registered for its id removes itself and marks the surface
            /// hidden; a second Dispose, or one after InitializeDefaults, returns early.
            /// </summary>
            public void Dispose()
            {
                lock (SyncRoot)
                {
                    if (!Leases.TryGetValue(Id, out SurfaceLease current) || !ReferenceEquals(current, this))
                    {
                        return;
                    }

                    Leases.Remove(Id);
                }

                MarkHidden(
                    Id,
                    DisplayName,
                    Kind,
                    "closed",
                    DisplayName + " is closed.");
            }
        }

        internal static UiSurfaceSnapshot MarkVisible(string id, string displayName, string kind, string view, string detail)
        {
            return MarkSurface(id, displayName, kind, "visible", true, view, detail);
        }

        internal static UiSurfaceSnapshot MarkHidden(string id, string displayName, string kind, string view, string detail)
        {
            return MarkSurface(id, displayName, kind, "hidden", false, view, detail);
        }

        /// <summary>
        /// Recorded as visible, with kind "imgui-fallback" and status "fallback" in place of
        /// "visible".
        /// </summary>
        internal static UiSurfaceSnapshot MarkFallback(string id, string displayName, string view, string detail)
        {
            return MarkSurface(
                id,
                displayName,
                "imgui-fallback",
                "fallback",
                true,
                view,
                detail);
        }

        /// <summary>
        /// Publishes without raising SurfaceChanged, since the tooltip is not a surface.
        /// </summary>
        internal static void SetTooltip(string tooltip)
        {
            lock (SyncRoot)
            {
                _lastTooltip = tooltip;
                PublishServiceNoLock();
            }
        }

        internal static object CreateState()
        {
            lock (SyncRoot)
            {
                return CreateStateNoLock();
            }
        }

        /// <summary>
        /// Builds, stores and publishes the snapshot under the lock and copies the handler list
        /// there, so dispatch goes to the subscribers present at the time of the change. Every
        /// snapshot made here has NativePreferred set to true.
        /// </summary>
        private static UiSurfaceSnapshot MarkSurface(
            string id,
            string displayName,
            string kind,
            string status,
            bool visible,
            string view,
            string detail)
        {
            UiSurfaceSnapshot snapshot;
            Action<UiSurfaceSnapshot> handlers;
            lock (SyncRoot)
            {
                snapshot = UiSurfaceSnapshot.Create(id, displayName, kind, status, visible, true, view, detail);
                SetSurfaceNoLock(snapshot);
                PublishServiceNoLock();
                handlers = SurfaceChanged;
            }
            DispatchSurfaceChanged(snapshot, handlers);
            return snapshot;
        }

        private static void DispatchSurfaceChanged(
            UiSurfaceSnapshot snapshot,
            Action<UiSurfaceSnapshot> handlers)
        {
            if (handlers == null)
            {
                return;
            }

            // Invokes each subscriber separately so one throwing handler does not stop the rest; a
            // failure is only logged as a warning.
            foreach (Action<UiSurfaceSnapshot> handler in handlers.GetInvocationList().Cast<Action<UiSurfaceSnapshot>>())
            {
                try
                {
                    handler(snapshot);
                }
                catch (Exception exception)
                {
                    // Errors from logging itself are swallowed so dispatch continues to the next
                    // handler.
                    try
                    {
                        RuntimeEntryPoint.LogSource?.LogWarning(
                            "Dortelio UI surface event subscriber failed: " + exception.Message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void SetSurfaceNoLock(UiSurfaceSnapshot snapshot)
        {
            // A snapshot with a blank id is dropped without notice; Create never fills in a
            // missing id.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Id))
            {
                return;
            }
            Surfaces[snapshot.Id] = snapshot;
        }

        private static void PublishServiceNoLock()
        {
            Modding.SetService(ServiceKey, CreateStateNoLock());
        }

        /// <summary>
        /// Anonymous object holding a copied surface map, so the published state does not change
        /// when Surfaces does.
        /// </summary>
        private static object CreateStateNoLock()
        {
            return new
            {
                schema = 1,
                serviceKey = ServiceKey,
                lastTooltip = _lastTooltip,
                surfaces = new Dictionary<string, UiSurfaceSnapshot>(Surfaces, StringComparer.OrdinalIgnoreCase),
            };
        }
    }

    /// <summary>
    /// Immutable record of one surface; the private constructor leaves Create, which fills in
    /// defaults, as the only way to build one.
    /// </summary>
    public sealed class UiSurfaceSnapshot
    {
        private UiSurfaceSnapshot(
            string id,
            string displayName,
            string kind,
            string status,
            bool visible,
            bool nativePreferred,
            string view,
            string detail,
            string updatedUtc)
        {
            Id = id;
            DisplayName = displayName;
            Kind = kind;
            Status = status;
            Visible = visible;
            NativePreferred = nativePreferred;
            View = view;
            Detail = detail;
            UpdatedUtc = updatedUtc;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Kind { get; }
        public string Status { get; }
        public bool Visible { get; }
        public bool NativePreferred { get; }
        public string View { get; }
        public string Detail { get; }
        public string UpdatedUtc { get; }

        internal static UiSurfaceSnapshot Create(
            string id,
            string displayName,
            string kind,
            string status,
            bool visible,
            bool nativePreferred,
            string view,
            string detail)
        {
            // Blank displayName becomes the id, blank kind or view becomes "unknown", blank status
            // becomes "hidden", and detail is kept as given. Example: Create("x", "", null, null,
            // true, true, null, null) gives display name "x", kind "unknown" and status "hidden",
            // yet Visible is true.
            return new UiSurfaceSnapshot(
                id,
                string.IsNullOrWhiteSpace(displayName) ? id : displayName,
                string.IsNullOrWhiteSpace(kind) ? "unknown" : kind,
                string.IsNullOrWhiteSpace(status) ? "hidden" : status,
                visible,
                nativePreferred,
                string.IsNullOrWhiteSpace(view) ? "unknown" : view,
                detail,
                DateTimeOffset.UtcNow.ToString("O"));
        }
    }
}
