/*
 * Keeps a process-wide registry of named keybinds, lets callers poll them each frame, and gates
 * every poll by enabled state, an exclusive input focus, Dortelio UI visibility and a scene or
 * world context. All registry and focus state sits behind one lock on SyncRoot. Each change that
 * alters the registry republishes a sorted state object through Modding.SetService and requests a
 * loader state refresh. Polling copies the immutable KeybindSnapshot out under the lock, then
 * calls Unity Input and the gate checks outside it. A lease from TryAcquireFocus blocks every
 * keybind not on its allow list until disposed, and blocks all keybinds for the rest of the frame
 * it is disposed in.
 */
using System.Linq;
using UnityEngine;

namespace Dortelio.Loader;

public static class InputBindings
{
    /// <summary>
    /// Key under which the state object is published; the menu view also shows it as the service
    /// name.
    /// </summary>
    public const string ServiceKey = "solmerel.loader.input";

    private static readonly object SyncRoot = new();
    /// <summary>
    /// Ids match case-insensitively, so "Back" and "back" are the same bind. Values are immutable
    /// and get replaced whole on every change.
    /// </summary>
    private static readonly Dictionary<string, KeybindSnapshot> Keybinds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The single active lease, or null when nobody holds focus; only one owner can hold focus at a
    /// time.
    /// </summary>
    private static FocusLease? _currentFocus;
    /// <summary>
    /// Frame number in which the last lease was disposed. It is cleared lazily, by the first
    /// release-frame check made in a later frame.
    /// </summary>
    private static int? _focusReleaseFrame;

    public static bool HasFocus
    {
        get
        {
            lock (SyncRoot)
            {
                // Also true for the rest of the frame in which a lease was released, matching the
                // block that IsFocusAllowed applies in that frame.
                return _currentFocus is not null || IsFocusReleaseFrameNoLock();
            }
        }
    }

    public static string? FocusOwnerId
    {
        get
        {
            lock (SyncRoot)
            {
                return _currentFocus?.OwnerId;
            }
        }
    }

    /// <summary>
    /// Fails without a lease on a blank owner id, or while any lease is active; there is no nesting
    /// and no re-entry, even by the same owner. The caller must dispose the returned lease to
    /// release focus. Allowed ids match case-insensitively, and a null array or blank entries leave
    /// a lease that blocks every keybind. For example, with allow list "back", a poll of "Back" can
    /// still pass while every other id reports "Input is captured by '&lt;owner&gt;'.".
    /// </summary>
    public static bool TryAcquireFocus(string ownerId, out IDisposable focus, params string[] allowedKeybindIds)
    {
        // On each false return, focus stays null despite its non-nullable type.
        focus = null!;
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return false;
        }

        lock (SyncRoot)
        {
            if (_currentFocus is not null)
            {
                return false;
            }

            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in allowedKeybindIds ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    allowed.Add(id);
                }
            }

            // The lease object is both the stored state and the handle given out, so Dispose can
            // check by reference that it is still current.
            _currentFocus = new FocusLease(ownerId, allowed);
            focus = _currentFocus;
            return true;
        }
    }

    /// <summary>
    /// Caller must hold SyncRoot, since this may clear the field. It returns true only while
    /// Time.frameCount equals the recorded frame. For example, after a release in frame 100, every
    /// check in frame 100 returns true; the first check in frame 101 clears the field and returns
    /// false.
    /// </summary>
    private static bool IsFocusReleaseFrameNoLock()
    {
        if (_focusReleaseFrame is null)
        {
            return false;
        }

        if (_focusReleaseFrame.Value == Time.frameCount)
        {
            return true;
        }

        _focusReleaseFrame = null;
        return false;
    }

    /// <summary>
    /// The release-frame check runs before the lease check. A lease acquired in the same frame a
    /// previous one was released therefore still has its allowed keybinds blocked until the next
    /// frame.
    /// </summary>
    private static bool IsFocusAllowed(string id, out string blockedReason)
    {
        lock (SyncRoot)
        {
            if (IsFocusReleaseFrameNoLock())
            {
                blockedReason = "Input focus was released this frame.";
                return false;
            }

            if (_currentFocus is not null && !_currentFocus.AllowedKeybindIds.Contains(id))
            {
                blockedReason = _currentFocus.BlockedReason;
                return false;
            }
        }

        // An empty reason marks success; CreateKeybindRow relies on this to leave the reason
        // suffix off a row.
        blockedReason = "";
        return true;
    }

    /// <summary>
    /// Drops any active lease and every registered bind, including binds added by other callers,
    /// then seeds ToggleModsMenu on F6 and Back on Escape, both with context any. It publishes once
    /// at the end. A lease still held by a caller becomes a no-op on Dispose, because it is no
    /// longer current.
    /// </summary>
    internal static void InitializeDefaults()
    {
        lock (SyncRoot)
        {
            _currentFocus = null;
            _focusReleaseFrame = null;
            Keybinds.Clear();
            SetKeybindNoLock(KeybindSnapshot.Create(
                id: KeybindIds.ToggleModsMenu,
                displayName: "Toggle Mods Menu",
                category: "Dortelio Loader",
                key: KeyCode.F6,
                enabled: true,
                context: "any",
                suppressWhenDortelioUiVisible: false,
                tooltip: "Open or close the Dortelio mods menu."));
            SetKeybindNoLock(KeybindSnapshot.Create(
                id: KeybindIds.Back,
                displayName: "Back",
                category: "Dortelio Loader",
                key: KeyCode.Escape,
                enabled: true,
                context: "any",
                suppressWhenDortelioUiVisible: false,
                tooltip: "Return from the current Dortelio menu view."));
            PublishServiceNoLock();
        }
    }

    /// <summary>
    /// Shorthand for context "any" with no suppression while Dortelio UI is visible.
    /// </summary>
    public static bool TryRegisterKeybind(string id, string displayName, string category, KeyCode key, string tooltip)
    {
        return TryRegisterKeybind(id, displayName, category, key, "any", false, tooltip);
    }

    /// <summary>
    /// Registration is first-wins: an id already present, compared case-insensitively, returns
    /// false and leaves the existing bind untouched, so changes go through SetKey or SetEnabled.
    /// New binds always start enabled. The context is not validated here; an unknown name is stored
    /// and later makes every poll fail with "Unknown keybind context". KeyCode.None is accepted but
    /// never reports a press.
    /// </summary>
    public static bool TryRegisterKeybind(
        string id,
        string displayName,
        string category,
        KeyCode key,
        string context,
        bool suppressWhenDortelioUiVisible,
        string tooltip)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        lock (SyncRoot)
        {
            if (Keybinds.ContainsKey(id))
            {
                return false;
            }

            // Create fills in a blank display name, category and context.
            var snapshot = KeybindSnapshot.Create(
                id,
                displayName,
                category,
                key,
                enabled: true,
                context,
                suppressWhenDortelioUiVisible,
                tooltip);
            SetKeybindNoLock(snapshot);
            PublishServiceNoLock();
            return true;
        }
    }

    /// <summary>
    /// Returns false only for a blank or unknown id. When the bind is already in the requested
    /// state, it returns true without republishing, so no-op calls request no refresh.
    /// </summary>
    public static bool SetEnabled(string id, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        lock (SyncRoot)
        {
            if (!Keybinds.TryGetValue(id, out var current))
            {
                return false;
            }

            if (current.Enabled == enabled)
            {
                return true;
            }

            // Snapshots are immutable, so a new instance replaces the entry; dictionaries already
            // taken through Snapshot() keep the old instance.
            SetKeybindNoLock(current.WithEnabled(enabled));
            PublishServiceNoLock();
            return true;
        }
    }

    /// <summary>
    /// Setting KeyCode.None silences a bind in PollKeybind without disabling it, and the menu row
    /// still shows it as READY, because the gate checks ignore the key.
    /// </summary>
    public static bool SetKey(string id, KeyCode key)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        lock (SyncRoot)
        {
            if (!Keybinds.TryGetValue(id, out var current))
            {
                return false;
            }

            if (current.Key == key)
            {
                return true;
            }

            SetKeybindNoLock(current.WithKey(key));
            PublishServiceNoLock();
            return true;
        }
    }

    /// <summary>
    /// An active lease's allow list keeps the removed id, so a bind re-registered under that id is
    /// still allowed by that lease.
    /// </summary>
    public static bool TryUnregisterKeybind(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        lock (SyncRoot)
        {
            if (!Keybinds.Remove(id))
            {
                return false;
            }

            PublishServiceNoLock();
            return true;
        }
    }

    /// <summary>
    /// IsPressed, IsHeld and IsReleased map to Unity's GetKeyDown (the frame the key goes down),
    /// GetKey (every frame it is down) and GetKeyUp (the frame it comes up).
    /// </summary>
    public static bool IsPressed(string id)
    {
        return PollKeybind(id, Input.GetKeyDown);
    }

    public static bool IsHeld(string id)
    {
        return PollKeybind(id, Input.GetKey);
    }

    public static bool IsReleased(string id)
    {
        return PollKeybind(id, Input.GetKeyUp);
    }

    /// <summary>
    /// Cheap registry checks run under the lock; the Input call and the gates run outside it, on
    /// the copied snapshot. The key is read before the gates, so UI and game state are only
    /// consulted on frames when the key reports. Any exception from the poll delegate counts as not
    /// pressed.
    /// </summary>
    private static bool PollKeybind(string id, Func<KeyCode, bool> poll)
    {
        KeybindSnapshot? keybind;
        lock (SyncRoot)
        {
            if (string.IsNullOrWhiteSpace(id)
                || !Keybinds.TryGetValue(id, out keybind)
                || !keybind.Enabled
                || keybind.Key == KeyCode.None)
            {
                return false;
            }
        }

        try
        {
            if (!poll(keybind.Key))
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        // The reason is discarded here; callers who need it use the public IsContextAllowed.
        return IsContextAllowed(keybind, out _);
    }

    /// <summary>
    /// Reports whether a bind would pass its gates right now, including focus, whether or not its
    /// key is down or bound.
    /// </summary>
    public static bool IsContextAllowed(string id, out string blockedReason)
    {
        KeybindSnapshot? keybind;
        lock (SyncRoot)
        {
            if (string.IsNullOrWhiteSpace(id) || !Keybinds.TryGetValue(id, out keybind))
            {
                blockedReason = "Keybind is not registered.";
                return false;
            }
        }

        return IsContextAllowed(keybind, out blockedReason);
    }

    /// <summary>
    /// Returns a fresh case-insensitive copy, so callers can enumerate it without the lock; the
    /// entries are the same immutable instances.
    /// </summary>
    public static IReadOnlyDictionary<string, KeybindSnapshot> Snapshot()
    {
        lock (SyncRoot)
        {
            return new Dictionary<string, KeybindSnapshot>(Keybinds, StringComparer.OrdinalIgnoreCase);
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
    /// A false result from the registry is only logged, and nothing is logged when LogSource is
    /// null.
    /// </summary>
    internal static void RegisterMenuProvider()
    {
        if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Dortelio input provider could not be registered.");
        }
    }

    /// <summary>
    /// Upserts by snapshot.Id. Callers hold SyncRoot and decide whether an existing entry may be
    /// replaced: TryRegisterKeybind refuses, while SetEnabled and SetKey replace.
    /// </summary>
    private static void SetKeybindNoLock(KeybindSnapshot snapshot)
    {
        Keybinds[snapshot.Id] = snapshot;
    }

    /// <summary>
    /// Runs inside the caller's lock, so the published object matches the registry at the moment of
    /// the change.
    /// </summary>
    private static void PublishServiceNoLock()
    {
        Modding.SetService(ServiceKey, CreateStateNoLock());
        RuntimeEntryPoint.RequestLoaderStateRefresh("input-keybinds-changed", false);
    }

    /// <summary>
    /// The currentContext and dortelioUiVisible values are captured when the object is published.
    /// This class does not republish when only the scene or UI changes.
    /// </summary>
    private static object CreateStateNoLock()
    {
        var sorted = CreateSortedSnapshotNoLock();
        return new
        {
            schemaVersion = 2,
            serviceKey = ServiceKey,
            count = sorted.Length,
            enabledCount = sorted.Count(static keybind => keybind.Enabled),
            currentContext = CurrentContext(),
            dortelioUiVisible = IsDortelioUiVisible(),
            availableContexts = InputContexts.All,
            keybinds = sorted,
        };
    }

    /// <summary>
    /// Orders by Category, then DisplayName, both case-insensitively. For example, the two defaults
    /// share "Dortelio Loader", so Back sorts before Toggle Mods Menu.
    /// </summary>
    private static KeybindSnapshot[] CreateSortedSnapshotNoLock()
    {
        return Keybinds.Values
            .OrderBy(static keybind => keybind.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static keybind => keybind.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The order of checks decides which reason is reported: unregistered, disabled, focus, UI
    /// suppression, then context. For example, a disabled bind during a foreign lease reports
    /// "Keybind is disabled.". The key itself is never checked here.
    /// </summary>
    private static bool IsContextAllowed(KeybindSnapshot? keybind, out string blockedReason)
    {
        blockedReason = "";
        if (keybind is null)
        {
            blockedReason = "Keybind is not registered.";
            return false;
        }

        if (!keybind.Enabled)
        {
            blockedReason = "Keybind is disabled.";
            return false;
        }

        if (!IsFocusAllowed(keybind.Id, out blockedReason))
        {
            return false;
        }

        if (keybind.SuppressWhenDortelioUiVisible && IsDortelioUiVisible())
        {
            blockedReason = "Dortelio UI is visible.";
            return false;
        }

        // Only the comparison uses the normalized value; for example, " In-World " matches
        // in-world, while the stored Context and the reported unknown-context text keep the raw
        // string.
        var context = NormalizeContext(keybind.Context);
        if (string.Equals(context, InputContexts.Any, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Game runtime state is read only for contexts other than any.
        var state = Dortelio.Sons.GameRuntime.State;
        if (string.Equals(context, InputContexts.InWorld, StringComparison.OrdinalIgnoreCase))
        {
            if (state.IsInWorld)
            {
                return true;
            }

            blockedReason = "Sons world is not active.";
            return false;
        }

        if (string.Equals(context, InputContexts.NotInWorld, StringComparison.OrdinalIgnoreCase))
        {
            if (!state.IsInWorld)
            {
                return true;
            }

            blockedReason = "Sons world is active.";
            return false;
        }

        if (string.Equals(context, InputContexts.Title, StringComparison.OrdinalIgnoreCase))
        {
            // SceneKind compares case-sensitively, unlike context names, which compare
            // case-insensitively.
            if (string.Equals(state.SceneKind, "Title", StringComparison.Ordinal))
            {
                return true;
            }

            blockedReason = "Current scene is not the title scene.";
            return false;
        }

        if (string.Equals(context, InputContexts.Loading, StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(state.SceneKind, "Loading", StringComparison.Ordinal))
            {
                return true;
            }

            blockedReason = "Current scene is not a loading scene.";
            return false;
        }

        if (string.Equals(context, InputContexts.GameScene, StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(state.SceneKind, "Game", StringComparison.Ordinal))
            {
                return true;
            }

            blockedReason = "Current scene is not the game scene.";
            return false;
        }

        // An unrecognized context never passes, whatever the current scene.
        blockedReason = "Unknown keybind context '" + keybind.Context + "'.";
        return false;
    }

    /// <summary>
    /// Being in world wins over scene kind, and any unrecognized scene kind reports not-in-world,
    /// so this never returns any.
    /// </summary>
    private static string CurrentContext()
    {
        var state = Dortelio.Sons.GameRuntime.State;
        if (state.IsInWorld)
        {
            return InputContexts.InWorld;
        }

        if (string.Equals(state.SceneKind, "Title", StringComparison.Ordinal))
        {
            return InputContexts.Title;
        }

        if (string.Equals(state.SceneKind, "Loading", StringComparison.Ordinal))
        {
            return InputContexts.Loading;
        }

        if (string.Equals(state.SceneKind, "Game", StringComparison.Ordinal))
        {
            return InputContexts.GameScene;
        }

        return InputContexts.NotInWorld;
    }

    /// <summary>
    /// Blank maps to any, matching the KeybindSnapshot constructor. A known name, matched
    /// case-insensitively after trimming, returns its canonical constant. Anything else comes back
    /// trimmed, so the caller reports it as unknown.
    /// </summary>
    private static string NormalizeContext(string? context)
    {
        if (string.IsNullOrWhiteSpace(context))
        {
            return InputContexts.Any;
        }

        var normalized = context.Trim();
        foreach (var knownContext in InputContexts.All)
        {
            if (string.Equals(normalized, knownContext, StringComparison.OrdinalIgnoreCase))
            {
                return knownContext;
            }
        }

        return normalized;
    }

    /// <summary>
    /// Any exception from UiState counts as hidden, so binds that opt into suppression stay active
    /// when UI state cannot be read.
    /// </summary>
    private static bool IsDortelioUiVisible()
    {
        try
        {
            return UiState.Snapshot().Values.Any(static surface => surface is not null && surface.Visible);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the sorted binds under the lock, then evaluates visibility and per-bind gates outside
    /// it. It builds a status section plus one row per bind, in sorted order.
    /// </summary>
    private static MenuContentSnapshot CreateContent()
    {
        KeybindSnapshot[] sorted;
        lock (SyncRoot)
        {
            sorted = CreateSortedSnapshotNoLock();
        }

        var dortelioUiVisible = IsDortelioUiVisible();
        return new MenuContentSnapshot(
            "Input Bindings",
            "Dortelio keybind registration and context-gating state.",
            new[]
            {
                new MenuSectionSnapshot(
                    "Input State",
                    new[]
                    {
                        new MenuRowSnapshot("Service", ServiceKey, "READY", "Public Dortelio keybind registry."),
                        new MenuRowSnapshot("Registered", sorted.Length.ToString(), "INFO", "Registered Dortelio keybind count."),
                        new MenuRowSnapshot("Enabled", sorted.Count(static keybind => keybind.Enabled).ToString(), "INFO", "Enabled Dortelio keybind count."),
                        new MenuRowSnapshot("Context", CurrentContext(), "INFO", "Current input context derived from Dortelio SDK scene/world state."),
                        new MenuRowSnapshot("Dortelio UI", dortelioUiVisible ? "Visible" : "Hidden", dortelioUiVisible ? "INFO" : "READY", "Keybinds can opt into suppression while Dortelio UI is visible."),
                    }),
                new MenuSectionSnapshot(
                    "Registered Keybinds",
                    sorted.Select(CreateKeybindRow).ToArray()),
            });
    }

    /// <summary>
    /// A disabled bind shows DISABLED whatever its gates say, a failing gate shows GATED, and
    /// anything else shows READY. For example, category "Tools" with context title during loading
    /// gives GATED and the detail "Tools | context title | Current scene is not the title scene.".
    /// </summary>
    private static MenuRowSnapshot CreateKeybindRow(KeybindSnapshot keybind)
    {
        var allowed = IsContextAllowed(keybind, out var blockedReason);
        var status = keybind.Enabled ? (allowed ? "READY" : "GATED") : "DISABLED";
        var detail = keybind.Category +
                     " | context " + keybind.Context +
                     (keybind.SuppressWhenDortelioUiVisible ? " | suppresses while Dortelio UI is visible" : "") +
                     (string.IsNullOrWhiteSpace(blockedReason) ? "" : " | " + blockedReason);
        return new MenuRowSnapshot(keybind.DisplayName, keybind.KeyName, status, detail);
    }

    /// <summary>
    /// Dispose acts only while this lease is still current. Double disposal, or disposal after
    /// InitializeDefaults, therefore cannot release a later owner's focus.
    /// </summary>
    private sealed class FocusLease : IDisposable
    {
        internal readonly string OwnerId;
        internal readonly string BlockedReason;
        internal readonly HashSet<string> AllowedKeybindIds;

        internal FocusLease(string ownerId, HashSet<string> allowedKeybindIds)
        {
            OwnerId = ownerId;
            BlockedReason = "Input is captured by '" + ownerId + "'.";
            AllowedKeybindIds = allowedKeybindIds;
        }

        public void Dispose()
        {
            lock (SyncRoot)
            {
                if (!ReferenceEquals(_currentFocus, this))
                {
                    return;
                }

                // The frame is recorded before focus clears, so HasFocus and IsFocusAllowed keep
                // treating input as captured for the rest of this frame.
                _focusReleaseFrame = Time.frameCount;
                _currentFocus = null;
            }
        }
    }

    private sealed class Provider : IMenuContentProvider
    {
        public string Id => "solmerel.menu.input.bindings";
        public string DisplayName => "Input Bindings";
        public string Kind => "status";
        public int Priority => 320;
        public string Source => "Dortelio Loader";
        public string Description => "Show Dortelio keybind registration and context gates.";
        public bool RequiresAuthorization => false;
        public bool Enabled => true;

        /// <summary>
        /// Content is rebuilt on every call, so the menu reflects the registry and gates at the
        /// time it asks.
        /// </summary>
        public MenuContentSnapshot CreateContent()
        {
            return InputBindings.CreateContent();
        }
    }
}
