/*
 * Keeps the state of two menu buttons, the title one and the pause one, plus the last scene name.
 * It republishes a fresh snapshot object under ServiceKey after every change. All mutable fields
 * are guarded by SyncRoot. Each MarkButton method reads the current immutable MenuButtonState and
 * swaps in a With copy that changes the phase and at most one counter. It then updates the shared
 * timestamp and publishes. CreateState and every Mark method call EnsureInitialized first, so an
 * initial snapshot is published even if Initialize was never called. MenuButtonSnapshot is the
 * public read-only form of a button's state placed into the published object.
 */
using System;
using Dortelio.Loader;

namespace Dortelio.Sons
{
    public static class MenuBridgeState
    {
        public const string ServiceKey = "solmerel.sons.menuBridge";
        public const string TitleButtonId = "title.mods";
        public const string PauseButtonId = "pause.mods";

        /// <summary>
        /// Guards _titleButton, _pauseButton, _sceneName, _lastUpdatedUtc and _initialized. Every
        /// NoLock helper must be called while holding it.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Both buttons start detached with zero counters and phase Unknown, before any Mark call.
        /// </summary>
        private static MenuButtonState _titleButton = MenuButtonState.Create(
            TitleButtonId,
            "Title Mods Button");

        private static MenuButtonState _pauseButton = MenuButtonState.Create(
            PauseButtonId,
            "Pause Mods Button");

        private static string _sceneName;
        /// <summary>
        /// Shared last-change time for the whole bridge. It is updated by Initialize and by every
        /// Mark method through TouchNoLock.
        /// </summary>
        private static DateTimeOffset _lastUpdatedUtc = DateTimeOffset.UtcNow;
        /// <summary>
        /// Set once by the first Initialize. Later Initialize calls only republish, without
        /// touching the timestamp.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Returns a new anonymous object on each call. It has no named type, so consumers read its
        /// members by reflection or dynamic.
        /// </summary>
        public static object CreateState()
        {
            EnsureInitialized();

            lock (SyncRoot)
            {
                return CreateStateNoLock();
            }
        }

        /// <summary>
        /// The first call marks the bridge initialized, stamps the time and publishes. Repeat calls
        /// republish the current state unchanged.
        /// </summary>
        internal static void Initialize()
        {
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    PublishNoLock();
                    return;
                }

                _initialized = true;
                _lastUpdatedUtc = DateTimeOffset.UtcNow;
                PublishNoLock();
            }
        }

        /// <summary>
        /// Stores the name as given, null included; it appears as SceneName in the next snapshot.
        /// </summary>
        internal static void MarkScene(string sceneName)
        {
            EnsureInitialized();

            lock (SyncRoot)
            {
                _sceneName = sceneName;
                TouchNoLock();
                PublishNoLock();
            }
        }

        /// <summary>
        /// Clearing detaches the button and drops its parent path but keeps all three counters.
        /// </summary>
        internal static void MarkButtonCleared(
            string id,
            string detail)
        {
            EnsureInitialized();

            lock (SyncRoot)
            {
                var state = GetButtonNoLock(id);
                SetButtonNoLock(
                    id,
                    state.WithCleared(detail, DateTimeOffset.UtcNow));
                TouchNoLock();
                PublishNoLock();
            }
        }

        /// <summary>
        /// Increments Attempts only; a blank or null phase is stored as Attempt. Example: from 2
        /// attempts in phase Failed, calling with a null phase gives 3 attempts and phase Attempt,
        /// with Attached and ParentPath unchanged.
        /// </summary>
        internal static void MarkButtonAttempt(
            string id,
            string phase,
            string detail)
        {
            EnsureInitialized();

            lock (SyncRoot)
            {
                var state = GetButtonNoLock(id);
                SetButtonNoLock(
                    id,
                    state.WithAttempt(
                        phase,
                        detail,
                        DateTimeOffset.UtcNow));
                TouchNoLock();
                PublishNoLock();
            }
        }

        /// <summary>
        /// Increments Successes but not Attempts, so an attempt followed by a success takes two
        /// calls and counts once in each.
        /// </summary>
        internal static void MarkButtonAttached(
            string id,
            string parentPath,
            string detail)
        {
            EnsureInitialized();

            lock (SyncRoot)
            {
                var state = GetButtonNoLock(id);
                SetButtonNoLock(
                    id,
                    state.WithAttached(
                        parentPath,
                        detail,
                        DateTimeOffset.UtcNow));
                TouchNoLock();
                PublishNoLock();
            }
        }

        /// <summary>
        /// Records the detail and phase Skipped without changing any counter or the attachment.
        /// </summary>
        internal static void MarkButtonSkipped(
            string id,
            string detail)
        {
            EnsureInitialized();

            lock (SyncRoot)
            {
                var state = GetButtonNoLock(id);
                SetButtonNoLock(
                    id,
                    state.WithSkipped(detail, DateTimeOffset.UtcNow));
                TouchNoLock();
                PublishNoLock();
            }
        }

        /// <summary>
        /// Increments Failures and keeps Attached and ParentPath as they were, so a failure does
        /// not undo an earlier attachment.
        /// </summary>
        internal static void MarkButtonFailed(
            string id,
            string detail)
        {
            EnsureInitialized();

            lock (SyncRoot)
            {
                var state = GetButtonNoLock(id);
                SetButtonNoLock(
                    id,
                    state.WithFailed(detail, DateTimeOffset.UtcNow));
                TouchNoLock();
                PublishNoLock();
            }
        }

        /// <summary>
        /// Lets any entry point trigger the first Initialize, which takes the lock itself before
        /// publishing.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            Initialize();
        }

        /// <summary>
        /// The snapshot carries SchemaVersion 1 and formats the bridge timestamp with the
        /// round-trip O format.
        /// </summary>
        private static object CreateStateNoLock()
        {
            return new
            {
                SchemaVersion = 1,
                Service = ServiceKey,
                SceneName = _sceneName,
                UpdatedAtUtc = _lastUpdatedUtc.ToString("O"),
                TitleButton = _titleButton.CreateSnapshot(),
                PauseButton = _pauseButton.CreateSnapshot()
            };
        }

        private static void PublishNoLock()
        {
            Modding.SetService(ServiceKey, CreateStateNoLock());
        }

        private static void TouchNoLock()
        {
            _lastUpdatedUtc = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Any id other than pause.mods, compared case-insensitively, selects the title button,
        /// including null or an unknown id. SetButtonNoLock uses the same rule, so a read and its
        /// write always reach the same slot.
        /// </summary>
        private static MenuButtonState GetButtonNoLock(string id)
        {
            return string.Equals(
                id,
                PauseButtonId,
                StringComparison.OrdinalIgnoreCase)
                ? _pauseButton
                : _titleButton;
        }

        private static void SetButtonNoLock(
            string id,
            MenuButtonState state)
        {
            if (string.Equals(
                id,
                PauseButtonId,
                StringComparison.OrdinalIgnoreCase))
            {
                _pauseButton = state;
            }
            else
            {
                _titleButton = state;
            }
        }
    }

    /// <summary>
    /// Public copy of one button's state, with the timestamp already turned into a round-trip
    /// string so consumers never need the internal MenuButtonState.
    /// </summary>
    public sealed class MenuButtonSnapshot
    {
        internal MenuButtonSnapshot(
            string id,
            string displayName,
            bool attached,
            int attempts,
            int successes,
            int failures,
            string parentPath,
            string phase,
            string detail,
            string lastUpdatedUtc)
        {
            Id = id;
            DisplayName = displayName;
            Attached = attached;
            Attempts = attempts;
            Successes = successes;
            Failures = failures;
            ParentPath = parentPath;
            Phase = phase;
            Detail = detail;
            LastUpdatedUtc = lastUpdatedUtc;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public bool Attached { get; }

        public int Attempts { get; }

        public int Successes { get; }

        public int Failures { get; }

        public string ParentPath { get; }

        public string Phase { get; }

        public string Detail { get; }

        public string LastUpdatedUtc { get; }
    }

    /// <summary>
    /// Immutable: each With method returns a new instance that keeps Id and DisplayName and changes
    /// only the fields for that transition. This lets MenuBridgeState replace references under its
    /// lock.
    /// </summary>
    internal sealed class MenuButtonState
    {
        private MenuButtonState(
            string id,
            string displayName,
            bool attached,
            int attempts,
            int successes,
            int failures,
            string parentPath,
            string phase,
            string detail,
            DateTimeOffset lastUpdatedUtc)
        {
            Id = id;
            DisplayName = displayName;
            Attached = attached;
            Attempts = attempts;
            Successes = successes;
            Failures = failures;
            ParentPath = parentPath;
            Phase = phase;
            Detail = detail;
            LastUpdatedUtc = lastUpdatedUtc;
        }

        private string Id { get; }
        private string DisplayName { get; }
        private bool Attached { get; }
        private int Attempts { get; }
        private int Successes { get; }
        private int Failures { get; }
        private string ParentPath { get; }
        private string Phase { get; }
        private string Detail { get; }
        private DateTimeOffset LastUpdatedUtc { get; }

        /// <summary>
        /// Starts detached with zero counters, no parent path or detail, and phase Unknown.
        /// </summary>
        internal static MenuButtonState Create(
            string id,
            string displayName)
        {
            return new MenuButtonState(
                id,
                displayName,
                false,
                0,
                0,
                0,
                null,
                "Unknown",
                null,
                DateTimeOffset.UtcNow);
        }

        internal MenuButtonState WithCleared(
            string detail,
            DateTimeOffset timestampUtc)
        {
            return new MenuButtonState(
                Id,
                DisplayName,
                false,
                Attempts,
                Successes,
                Failures,
                null,
                "Cleared",
                detail,
                timestampUtc);
        }

        /// <summary>
        /// Keeps the current Attached and ParentPath, so an attempt on an attached button still
        /// reports it as attached.
        /// </summary>
        internal MenuButtonState WithAttempt(
            string phase,
            string detail,
            DateTimeOffset timestampUtc)
        {
            return new MenuButtonState(
                Id,
                DisplayName,
                Attached,
                Attempts + 1,
                Successes,
                Failures,
                ParentPath,
                string.IsNullOrWhiteSpace(phase) ? "Attempt" : phase,
                detail,
                timestampUtc);
        }

        /// <summary>
        /// Sets Attached, records the new parent path and adds one success; the attempt and failure
        /// counts are kept.
        /// </summary>
        internal MenuButtonState WithAttached(
            string parentPath,
            string detail,
            DateTimeOffset timestampUtc)
        {
            return new MenuButtonState(
                Id,
                DisplayName,
                true,
                Attempts,
                Successes + 1,
                Failures,
                parentPath,
                "Attached",
                detail,
                timestampUtc);
        }

        internal MenuButtonState WithSkipped(
            string detail,
            DateTimeOffset timestampUtc)
        {
            return new MenuButtonState(
                Id,
                DisplayName,
                Attached,
                Attempts,
                Successes,
                Failures,
                ParentPath,
                "Skipped",
                detail,
                timestampUtc);
        }

        internal MenuButtonState WithFailed(
            string detail,
            DateTimeOffset timestampUtc)
        {
            return new MenuButtonState(
                Id,
                DisplayName,
                Attached,
                Attempts,
                Successes,
                Failures + 1,
                ParentPath,
                "Failed",
                detail,
                timestampUtc);
        }

        /// <summary>
        /// Formats the timestamp with the round-trip O format; every other field is copied as is.
        /// </summary>
        internal MenuButtonSnapshot CreateSnapshot()
        {
            return new MenuButtonSnapshot(
                Id,
                DisplayName,
                Attached,
                Attempts,
                Successes,
                Failures,
                ParentPath,
                Phase,
                Detail,
                LastUpdatedUtc.ToString("O"));
        }
    }
}
