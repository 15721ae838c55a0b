/*
 * Registers a built-in menu provider that shows the runtime state tracked by GameRuntime as three
 * sections of rows, each with a label, value, status and detail. Initialize hands a new Provider
 * to MenuRegistry and logs a warning if registration returns false. The menu calls
 * Provider.CreateContent, which rebuilds all sections from the current GameState on every call, so
 * the shown values are never cached. Each row's status is READY, INFO or PENDING, chosen from the
 * state's values.
 */
using System;
using Dortelio.Loader;

namespace Dortelio.Sons
{
    internal static class RuntimeStateStatus
    {
        internal static void Initialize()
        {
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(
                new RuntimeStateStatus.Provider()))
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Dortelio SDK runtime state provider could not be registered.");
            }
        }

        /// <summary>
        /// Falls back to GameState.CreateUnknown when no state has been published yet, so every
        /// section builder receives a non-null state.
        /// </summary>
        private static MenuContentSnapshot CreateContent()
        {
            GameState state = GameRuntime.State ?? GameState.CreateUnknown();
            return new MenuContentSnapshot(
                "Sons Runtime State",
                "Dortelio view of Sons scene, world, pause, and lifecycle event state.",
                new[]
                {
                    CreateStateSection(state),
                    CreateEventSection(state),
                    CreateSdkSection(state)
                });
        }

        /// <summary>
        /// A negative BuildIndex means not yet observed and shows as Unknown with PENDING. The
        /// pause row shows Unknown until PauseMenuKnown is set, then Open or Closed.
        /// </summary>
        private static MenuSectionSnapshot CreateStateSection(GameState state)
        {
            return new MenuSectionSnapshot(
                "Current State",
                new[]
                {
                    Row("Service", "solmerel.sons.state", "READY", "Public Dortelio SDK runtime state service."),
                    Row("Scene", Display(state.SceneName), SceneStatus(state), "Kind " + Display(state.SceneKind) + "; phase " + Display(state.ScenePhase) + "."),
                    Row("Build Index", state.BuildIndex >= 0 ? state.BuildIndex.ToString() : "Unknown", state.BuildIndex >= 0 ? "INFO" : "PENDING", "Unity scene build index observed by Dortelio."),
                    Row("World", state.IsInWorld ? "In world" : "Not in world", state.IsInWorld ? "READY" : "INFO", "Last world phase " + Display(state.WorldPhase) + "."),
                    Row("Pause Menu", state.PauseMenuKnown ? (state.PauseMenuOpen ? "Open" : "Closed") : "Unknown", state.PauseMenuKnown ? "INFO" : "PENDING", "Last pause phase " + Display(state.PauseMenuPhase) + "."),
                    Row("Last Update", FormatTimestamp(state.TimestampUtc), "INFO", "Last Dortelio SDK state update timestamp.")
                });
        }

        /// <summary>
        /// A zero count shows PENDING. Above zero, lifecycle and scene counts show READY while
        /// world and pause counts show INFO. The Loading Scene row inverts the usual mapping: Yes
        /// gives INFO and No gives READY.
        /// </summary>
        private static MenuSectionSnapshot CreateEventSection(GameState state)
        {
            return new MenuSectionSnapshot(
                "Observed Events",
                new[]
                {
                    Row("Lifecycle Events", state.LifecycleEventCount.ToString(), state.LifecycleEventCount > 0 ? "READY" : "PENDING", "Last lifecycle event " + Display(state.LastLifecycleName) + "."),
                    Row("Scene Events", state.SceneEventCount.ToString(), state.SceneEventCount > 0 ? "READY" : "PENDING", "Scene loaded/initialized/unloaded/observed events published by Dortelio."),
                    Row("World Events", state.WorldEventCount.ToString(), state.WorldEventCount > 0 ? "INFO" : "PENDING", "World enter/exit changes observed from Sons runtime state."),
                    Row("Pause Events", state.PauseMenuEventCount.ToString(), state.PauseMenuEventCount > 0 ? "INFO" : "PENDING", "Pause menu open/close changes observed by Dortelio."),
                    Row("Title Scene", GameRuntime.IsTitleScene ? "Yes" : "No", GameRuntime.IsTitleScene ? "READY" : "INFO", "Derived from the Dortelio SDK scene classifier."),
                    Row("Loading Scene", GameRuntime.IsLoadingScene ? "Yes" : "No", GameRuntime.IsLoadingScene ? "INFO" : "READY", "Derived from the Dortelio SDK scene classifier."),
                    Row("Game Scene", GameRuntime.IsGameScene ? "Yes" : "No", GameRuntime.IsGameScene ? "READY" : "INFO", "Derived from the Dortelio SDK scene classifier.")
                });
        }

        /// <summary>
        /// Fixed rows naming the GameRuntime events, except Input Context, which shows the current
        /// SceneKind.
        /// </summary>
        private static MenuSectionSnapshot CreateSdkSection(GameState state)
        {
            return new MenuSectionSnapshot(
                "SDK Surface",
                new[]
                {
                    Row("Lifecycle Event", "GameRuntime.Lifecycle", "READY", "Subscribe to GameRuntime.Lifecycle for loader/Sons lifecycle events."),
                    Row("Scene Event", "GameRuntime.SceneChanged", "READY", "Subscribe to GameRuntime.SceneChanged for scene events."),
                    Row("World Event", "GameRuntime.WorldChanged", "READY", "Subscribe to GameRuntime.WorldChanged for world enter/exit events."),
                    Row("Pause Event", "GameRuntime.PauseMenuChanged", "READY", "Subscribe to GameRuntime.PauseMenuChanged for pause menu changes."),
                    Row("Input Context", Display(state.SceneKind), "INFO", "InputBindings uses this state for title/loading/game/in-world gates.")
                });
        }

        /// <summary>
        /// A null state or a SceneKind of exactly Unknown gives PENDING. Title or Game gives READY,
        /// and anything else gives INFO. Comparisons are ordinal and case-sensitive, so a null
        /// SceneKind, or title in lower case, yields INFO.
        /// </summary>
        private static string SceneStatus(GameState state)
        {
            if (state == null || string.Equals(state.SceneKind, "Unknown", StringComparison.Ordinal))
            {
                return "PENDING";
            }
            if (!string.Equals(state.SceneKind, "Title", StringComparison.Ordinal)
                && !string.Equals(state.SceneKind, "Game", StringComparison.Ordinal))
            {
                return "INFO";
            }
            return "READY";
        }

        /// <summary>
        /// Null, empty and whitespace-only values all display as Unknown.
        /// </summary>
        private static string Display(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Unknown" : value;
        }

        /// <summary>
        /// default(DateTimeOffset) marks a missing timestamp. Any other value uses the u format,
        /// which writes the time converted to UTC.
        /// </summary>
        private static string FormatTimestamp(DateTimeOffset value)
        {
            return value == default(DateTimeOffset) ? "Unknown" : value.ToString("u");
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }

        /// <summary>
        /// Adapts this class to the menu provider interfaces with constant metadata. It is always
        /// enabled and never requires authorization, and CreateContent delegates to the static
        /// builder so each call reads the current state.
        /// </summary>
        private sealed class Provider :
            IMenuContentProvider,
            IMenuProvider
        {
            public string Id
            {
                get
                {
                    return "solmerel.menu.sons.runtimeState";
                }
            }

            public string DisplayName
            {
                get
                {
                    return "Sons Runtime State";
                }
            }

            public string Kind
            {
                get
                {
                    return "status";
                }
            }

            public int Priority
            {
                get
                {
                    return 717;
                }
            }

            public string Source
            {
                get
                {
                    return "Dortelio Loader";
                }
            }

            public string Description
            {
                get
                {
                    return "Show the Sons scene, world, pause, and lifecycle state Dortelio tracks.";
                }
            }

            public bool RequiresAuthorization
            {
                get
                {
                    return false;
                }
            }

            public bool Enabled
            {
                get
                {
                    return true;
                }
            }

            public MenuContentSnapshot CreateContent()
            {
                return RuntimeStateStatus.CreateContent();
            }
        }
    }
}
