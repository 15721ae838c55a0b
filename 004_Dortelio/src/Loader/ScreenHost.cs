/*
 * Keeps at most one modal screen session at a time and drives it from the thread that called
 * Initialize. TryOpen checks the owner, scene, loading and menu state, leases an event system and
 * prepares the view. The session then either opens at once or stays Pending until the mods menu or
 * tablet hands over input. Tick runs any deferred open first, then honours dispose requests and
 * closes the session once the world, scene, view or event system goes away, or else advances the
 * pending or open state. Sessions send their public calls back through the host, which ignores
 * them once the session is no longer current, and every state change is stored as a snapshot and
 * pushed to Changed subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Dortelio.Sons;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Dortelio.Loader;

/// <summary>
/// All state is static and shared by every caller; the public entry points refuse calls from other
/// threads, except Dispose, which defers them to the next Tick.
/// </summary>
public static class ScreenHost
{
    /// <summary>
    /// Joined with a session's owner ID to form its SurfaceId, e.g. owner "mymod" gives
    /// "openacai.ui.screen:mymod".
    /// </summary>
    public const string SurfacePrefix = "openacai.ui.screen:";

    /// <summary>
    /// Number of failed input acquisitions TickPending allows before closing with InputLost; the
    /// tick that performs the mods-menu handoff does not count.
    /// </summary>
    private const int PendingFrameLimit = 10;
    /// <summary>
    /// Used when the caller's timeout is NaN, infinite, zero or negative.
    /// </summary>
    private const float DefaultWaitSeconds = 120f;
    /// <summary>
    /// Cap on any finite positive timeout, so a request for 3600 seconds waits 1800.
    /// </summary>
    private const float MaxWaitSeconds = 1800f;

    /// <summary>
    /// Acquired in TryOpen before the view is prepared, and released on every failure path after
    /// that point and in Close.
    /// </summary>
    private static readonly UiEventSystem EventSystemLease = new("Dortelio Screen Host Event System");

    /// <summary>
    /// Volatile so Snapshot() returns the last value Publish stored; it starts as a closed
    /// placeholder with no owner.
    /// </summary>
    private static volatile ScreenHostSnapshot _snapshot =
        ScreenHostSnapshot.Create(null, ScreenHostState.Closed, ScreenHostOrigin.OtherMod, "plain", "No screen is open.");
    /// <summary>
    /// Zero until Initialize runs, and while it is zero TryOpen, TryOpenWhenReady and Tick all
    /// refuse to act.
    /// </summary>
    private static int _ownerThread;
    private static bool _initialized;
    /// <summary>
    /// The single Pending or Open session; Close clears it only while it still refers to the
    /// session being closed.
    /// </summary>
    private static ScreenHostSession _session;
    /// <summary>
    /// At most one deferred open; TickWaiter clears it before calling TryOpen and the completion
    /// callback, so that callback can queue a new wait.
    /// </summary>
    private static ReadyWaiter _waiter;

    /// <summary>
    /// Raised by Publish; each subscriber runs in its own try block, so one that throws does not
    /// stop the rest.
    /// </summary>
    public static event Action<ScreenHostSnapshot> Changed;

    /// <summary>
    /// True for Pending sessions as well as Open ones.
    /// </summary>
    public static bool IsOpen => _session != null;

    public static ScreenHostSnapshot Snapshot() => _snapshot;

    /// <summary>
    /// Repeated calls do nothing, so the world and scene handlers are subscribed once and the owner
    /// thread stays the first caller's.
    /// </summary>
    internal static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        _ownerThread = Environment.CurrentManagedThreadId;
        GameRuntime.WorldChanged += OnWorldChanged;
        GameRuntime.SceneChanged += OnSceneChanged;
    }

    /// <summary>
    /// Returns true with an empty status when the screen opens now, true with "pending" while
    /// waiting for a mods-menu or tablet handoff, and false with a reason otherwise. A request from
    /// the owner already holding the screen replaces that session; a request from any other owner
    /// is refused.
    /// </summary>
    public static bool TryOpen(ScreenHostRequest request, out ScreenHostSession session, out string status)
    {
        session = null;
        if (!OnOwnerThread(out status)) return false;
        if (request == null || string.IsNullOrWhiteSpace(request.OwnerId))
        {
            status = "A screen needs an owner ID.";
            return false;
        }
        if (GameBuild.IsDedicatedServer)
        {
            status = "A dedicated server has no screen to show.";
            return false;
        }

        // Owners are compared after trimming and without case, so " Mod " replaces a session held
        // by "mod".
        var ownerId = request.OwnerId.Trim();
        var held = _session;
        if (held != null && !string.Equals(held.OwnerId, ownerId, StringComparison.OrdinalIgnoreCase))
        {
            status = $"A screen is already open for {held.OwnerId}.";
            return false;
        }
        if (!request.AllowTitleScene && !GameRuntime.IsInWorld)
        {
            status = "This screen is available in the world only.";
            return false;
        }
        if (GameRuntime.IsLoadingScene)
        {
            status = "The game is loading.";
            return false;
        }
        if (request.Origin != ScreenHostOrigin.ModsMenu && MenuController.IsVisible)
        {
            status = "The mods menu is open.";
            return false;
        }
        // Captured before Close so the replacing session inherits the handoff and resume page;
        // Close with Replaced does not resume the mods menu itself.
        var handedOff = held?.HandedOff ?? false;
        var resumePage = held?.ResumePage;
        if (held != null)
        {
            Close(held, ScreenHostCloseReason.Replaced);
            // Close runs the old session's Closed handler, which may have opened another screen;
            // in that case this request loses.
            if (_session != null)
            {
                status = $"A screen is already open for {_session.OwnerId}.";
                return false;
            }
        }
        if (EventSystemLease.Acquire() == null)
        {
            status = "The game's UI input system is not ready.";
            return false;
        }

        // The request is copied, so later edits by the caller do not reach the session.
        var created = new ScreenHostSession(request.Copy(), ownerId);
        try { ScreenHostView.Prepare(created); }
        catch (Exception error)
        {
            EventSystemLease.Release();
            ScreenHostView.Release();
            status = $"The screen could not be created: {error.Message}";
            RuntimeEntryPoint.LogSource?.LogWarning($"Screen host for {ownerId} could not be created: {error}");
            return false;
        }
        // The handle is what StillValid compares each tick; the name is what OnSceneChanged
        // matches on unload.
        created.Tier = ScreenHostView.Tier;
        var scene = SceneManager.GetActiveScene();
        created.SceneHandle = scene.handle;
        created.SceneName = scene.name;
        created.HandedOff = handedOff;
        created.ResumePage = resumePage;
        // Set before Activate so Opened handlers pass IsUsable when they fill the panel.
        _session = created;
        session = created;
        // The handoff itself happens in the first TickPending, not during this call.
        if (created.Origin == ScreenHostOrigin.ModsMenu && MenuController.IsVisible)
        {
            created.HandoffQueued = true;
            Publish(created, "Waiting for the mods menu to hand over input.");
            status = "pending";
            return true;
        }
        if (created.Origin == ScreenHostOrigin.Tablet)
        {
            ScreenHostInput.MarkSurface(created, "pending");
        }
        if (ScreenHostInput.TryAcquire(created))
        {
            Activate(created);
            status = "";
            return true;
        }
        // A tablet session stays Pending and TickPending retries input for up to PendingFrameLimit
        // ticks.
        if (created.Origin == ScreenHostOrigin.Tablet)
        {
            Publish(created, "Waiting for the tablet to hand over input.");
            status = "pending";
            return true;
        }
        // Other origins undo everything done so far: the session is dropped without being
        // published, the view hidden and the lease released.
        _session = null;
        session = null;
        created.State = ScreenHostState.Closed;
        ScreenHostView.Hide();
        EventSystemLease.Release();
        status = "Input is held by another window.";
        return false;
    }

    /// <summary>
    /// Queues the request and returns "waiting"; later completed receives the opened session, or
    /// null, plus a status. ready may be null, in which case only the host's own conditions are
    /// checked.
    /// </summary>
    public static bool TryOpenWhenReady(ScreenHostRequest request, Func<bool> ready,
        float timeoutSeconds, Action<ScreenHostSession, string> completed, out string status)
    {
        if (!OnOwnerThread(out status)) return false;
        if (request == null || string.IsNullOrWhiteSpace(request.OwnerId))
        {
            status = "A screen needs an owner ID.";
            return false;
        }
        if (GameBuild.IsDedicatedServer)
        {
            status = "A dedicated server has no screen to show.";
            return false;
        }
        // Only one deferred open may be queued; a second caller is refused rather than replacing
        // the first.
        if (_waiter != null)
        {
            status = $"A screen is already waiting to open for {_waiter.Request.OwnerId.Trim()}.";
            return false;
        }
        var wait = float.IsFinite(timeoutSeconds) && timeoutSeconds > 0f
            ? Mathf.Min(timeoutSeconds, MaxWaitSeconds)
            : DefaultWaitSeconds;
        // The deadline uses unscaled time, so pausing or slowing the game does not stretch it;
        // e.g. at 50 seconds with a 30 second timeout the deadline is 80.
        _waiter = new ReadyWaiter(request.Copy(), ready, completed, Time.unscaledTime + wait);
        status = "waiting";
        return true;
    }

    /// <summary>
    /// The waiter runs first, so a session it opens is checked and ticked in the same call. Any
    /// exception while ticking closes the session with Failed.
    /// </summary>
    internal static void Tick()
    {
        if (_ownerThread == 0 || Environment.CurrentManagedThreadId != _ownerThread) return;
        TickWaiter();
        var session = _session;
        if (session == null) return;
        try
        {
            // Set by Dispose when it was called off the owner thread.
            if (session.DisposeRequested)
            {
                Close(session, ScreenHostCloseReason.Requested);
                return;
            }
            if (!StillValid(session, out var invalid))
            {
                Close(session, invalid);
                return;
            }
            if (session.State == ScreenHostState.Pending) TickPending(session);
            else TickOpen(session);
        }
        catch (Exception error)
        {
            RuntimeEntryPoint.LogSource?.LogWarning($"Screen host for {session.OwnerId} failed: {error}");
            Close(session, ScreenHostCloseReason.Failed);
        }
    }

    /// <summary>
    /// Any waiter completes with a null session. The SceneUnloaded reason means the mods menu is
    /// not resumed.
    /// </summary>
    internal static void Shutdown()
    {
        var waiter = _waiter;
        _waiter = null;
        if (waiter != null) Complete(waiter, null, "The Loader is shutting down.");
        if (_session != null) Close(_session, ScreenHostCloseReason.SceneUnloaded);
    }

    /// <summary>
    /// Turns false as soon as Close starts, so calls made from inside a Closed handler are ignored.
    /// </summary>
    internal static bool IsCurrent(ScreenHostSession session) =>
        session != null
        && ReferenceEquals(_session, session)
        && !session.Closing
        && Environment.CurrentManagedThreadId == _ownerThread;

    internal static bool IsUsable(ScreenHostSession session) => IsCurrent(session);

    /// <summary>
    /// The old stage is detached first and disposed only if it was set to dispose and is not the
    /// stage being attached, so reattaching the same stage keeps it alive. A null or dead stage
    /// leaves the session with no stage.
    /// </summary>
    internal static void AttachStage(ScreenHostSession session, PreviewStage stage, bool disposeOnClose)
    {
        var previous = session.Stage;
        session.Stage = null;
        previous?.Detach(previous.DisposeOnClose && !ReferenceEquals(previous.Target, stage));
        if (stage != null && stage.IsAlive)
        {
            session.Stage = ScreenHostView.CreateStageView(stage, disposeOnClose);
            // A Pending session keeps the stage hidden until Activate shows it.
            session.Stage.SetVisible(session.State == ScreenHostState.Open);
        }
        ScreenHostView.RefreshHints(session);
    }

    /// <summary>
    /// A missing CanClose allows the close, and so does one that throws.
    /// </summary>
    internal static void RequestClose(ScreenHostSession session)
    {
        if (Allows(session.CanClose, session)) Close(session, ScreenHostCloseReason.Requested);
    }

    /// <summary>
    /// Does nothing for a null, closed or closing session. Off the owner thread it only sets a flag
    /// once, and Tick closes the session later.
    /// </summary>
    internal static void Dispose(ScreenHostSession session)
    {
        if (session == null || session.State == ScreenHostState.Closed || session.Closing) return;
        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            if (session.DisposeRequested) return;
            session.DisposeRequested = true;
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Screen host for {session.OwnerId} was disposed off the game thread; it closes on the next Loader tick.");
            return;
        }
        if (ReferenceEquals(_session, session)) Close(session, ScreenHostCloseReason.Requested);
    }

    /// <summary>
    /// Back is consumed by the first step that handles it: leaving a text field, then the owner's
    /// TryBack, then a close if CanClose allows.
    /// </summary>
    internal static void Back(ScreenHostSession session)
    {
        if (ScreenHostInput.LeaveTextField()) return;
        if (Handles(session.TryBack, session)) return;
        // IsCurrent is checked again because TryBack may have closed or replaced this session.
        if (Allows(session.CanClose, session) && IsCurrent(session)) Close(session, ScreenHostCloseReason.Back);
    }

    /// <summary>
    /// The handoff tick returns early, so input is first tried on the next tick. Each failed try
    /// counts, and the tenth closes the session, e.g. PendingFrames going from 9 to 10.
    /// </summary>
    private static void TickPending(ScreenHostSession session)
    {
        if (session.HandoffQueued)
        {
            // The mods menu is still up: hand it over now.
            session.HandoffQueued = false;
            session.HandedOff = MenuController.HandOffToScreen(out var resumePage);
            session.ResumePage = resumePage;
            return;
        }
        if (ScreenHostInput.TryAcquire(session))
        {
            Activate(session);
            return;
        }
        if (++session.PendingFrames >= PendingFrameLimit)
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Screen host for {session.OwnerId} could not get input within {PendingFrameLimit} frames.");
            Close(session, ScreenHostCloseReason.InputLost);
        }
    }

    /// <summary>
    /// Losing the input hold closes the screen at once. A stage whose Tick returns false is dropped
    /// and the hints are redrawn without it.
    /// </summary>
    private static void TickOpen(ScreenHostSession session)
    {
        if (!ScreenHostInput.Hold(session))
        {
            Close(session, ScreenHostCloseReason.InputLost);
            return;
        }
        ScreenHostView.Tick();
        var stage = session.Stage;
        if (stage != null && !stage.Tick())
        {
            session.Stage = null;
            ScreenHostView.RefreshHints(session);
        }
        // A view action above may have closed or replaced the session.
        if (IsCurrent(session) && ScreenHostInput.BackPressed()) Back(session);
    }

    /// <summary>
    /// State turns Open before input, view and stage are shown, so their State checks pass. Opened
    /// is raised last, once the screen is fully visible.
    /// </summary>
    private static void Activate(ScreenHostSession session)
    {
        session.State = ScreenHostState.Open;
        session.OpenedFrame = Time.frameCount;
        ScreenHostInput.Enter(session);
        ScreenHostView.Show(session);
        session.Stage?.SetVisible(true);
        Publish(session, "Screen is open.");
        RuntimeEntryPoint.LogSource?.LogInfo(
            $"Screen host opened for {session.OwnerId} from {session.Origin} · theme {session.Tier}.");
        session.RaiseOpened();
    }

    /// <summary>
    /// The Closing flag makes repeated or nested calls return early. Each cleanup step runs in
    /// Step, so one that throws does not skip the later ones, and only the first error message is
    /// logged.
    /// </summary>
    private static void Close(ScreenHostSession session, ScreenHostCloseReason reason)
    {
        if (session == null || session.Closing || session.State == ScreenHostState.Closed) return;
        session.Closing = true;
        var wasOpen = session.State == ScreenHostState.Open;
        string failure = null;
        // The owner reads its last values in Closed, so pending panel changes
        // are flushed first.
        if (wasOpen) Step(() => ScreenHostView.Panel?.FlushPending());
        // The Closed handler runs before the stage is detached and the view hidden.
        try { session.Closed?.Invoke(reason); }
        catch (Exception error) { RuntimeEntryPoint.LogSource?.LogWarning($"Screen host Closed handler for {session.OwnerId} failed: {error.Message}"); }
        var stage = session.Stage;
        session.Stage = null;
        if (stage != null) Step(() => stage.Detach(stage.DisposeOnClose));
        Step(ScreenHostView.Hide);
        Step(() => ScreenHostInput.Exit(session, wasOpen, reason));
        Step(EventSystemLease.Release);
        session.State = ScreenHostState.Closed;
        // If a Closed handler already installed a newer session, that session is kept.
        if (ReferenceEquals(_session, session)) _session = null;
        Publish(session, $"Closed: {reason}.");
        // The mods menu comes back only when it handed over input, the request asked to resume it,
        // and the close was not caused by a replacement, a scene unload or leaving the world.
        if (session.HandedOff && session.ResumeModsMenu
            && reason != ScreenHostCloseReason.Replaced
            && reason != ScreenHostCloseReason.SceneUnloaded
            && reason != ScreenHostCloseReason.WorldExited)
        {
            Step(() => MenuController.ResumeAfterScreen(session.ResumePage));
        }
        if (failure == null) RuntimeEntryPoint.LogSource?.LogInfo($"Screen host for {session.OwnerId} closed ({reason}).");
        else RuntimeEntryPoint.LogSource?.LogWarning($"Screen host for {session.OwnerId} closed ({reason}) with cleanup errors: {failure}");
        return;

        // Records only the first failure; later messages are dropped.
        void Step(Action action)
        {
            try { action(); }
            catch (Exception error) { failure ??= error.Message; }
        }
    }

    /// <summary>
    /// Checks run in order and the first failure decides the reason: leaving the world, then a
    /// changed scene or a dead view, then a missing or disabled event system.
    /// </summary>
    private static bool StillValid(ScreenHostSession session, out ScreenHostCloseReason reason)
    {
        reason = ScreenHostCloseReason.Requested;
        if (!session.AllowTitleScene && !GameRuntime.IsInWorld)
        {
            reason = ScreenHostCloseReason.WorldExited;
            return false;
        }
        if (SceneManager.GetActiveScene().handle != session.SceneHandle || !ScreenHostView.IsAlive)
        {
            reason = ScreenHostCloseReason.SceneUnloaded;
            return false;
        }
        var eventSystem = EventSystem.current;
        if (eventSystem == null || !eventSystem.isActiveAndEnabled)
        {
            reason = ScreenHostCloseReason.InputLost;
            return false;
        }
        return true;
    }

    /// <summary>
    /// There are three outcomes: not ready and before the deadline, keep waiting; a hard failure or
    /// a timeout, complete with a null session; ready, run TryOpen, which can still fail, and pass
    /// its result on.
    /// </summary>
    private static void TickWaiter()
    {
        var waiter = _waiter;
        if (waiter == null) return;
        string failed = null;
        // A dead state fails at once instead of waiting out the deadline.
        if (!IsReady(waiter, ref failed, out var reason) && failed == null)
        {
            if (Time.unscaledTime < waiter.Deadline) return;
            // The message names the last blocking condition, e.g. "Timed out waiting to open: the
            // pause menu is open."
            failed = $"Timed out waiting to open: {reason}.";
        }
        _waiter = null;
        ScreenHostSession opened = null;
        var status = failed;
        if (failed == null) TryOpen(waiter.Request, out opened, out status);
        Complete(waiter, opened, status);
    }

    /// <summary>
    /// A non-null failure means give up now, and reason names what is blocking. The caller's ready
    /// check runs only after every host condition is clear.
    /// </summary>
    private static bool IsReady(ReadyWaiter waiter, ref string failure, out string reason)
    {
        var request = waiter.Request;
        var state = GameRuntime.State;
        // Only a session we watched enter and then lose is dead. A screen that
        // opens on the title screen may never see the world at all.
        waiter.SawWorld |= state.IsInWorld;
        // SawWorld never resets, and a request that allows the title scene is never failed this
        // way.
        if (!request.AllowTitleScene && waiter.SawWorld && !state.IsInWorld)
        {
            failure = "The world was exited before the screen could open.";
            reason = "world exited";
            return false;
        }
        // The first matching condition, in this order, becomes the reason; null means the host
        // itself is ready.
        reason = !request.AllowTitleScene && !state.IsInWorld ? "the world is not loaded"
            : GameRuntime.IsLoadingScene ? "the game is loading"
            : state.PauseMenuOpen ? "the pause menu is open"
            : IsOpen ? "another screen is open"
            : MenuController.IsVisible ? "the mods menu is open"
            : InputBindings.HasFocus ? "another window holds input"
            : !request.AllowTitleScene && !LocalPlayerLive() ? "the local player is not ready"
            : null;
        if (reason != null) return false;
        try
        {
            // A ready check that throws counts as a hard failure, not as "not ready yet".
            if (waiter.Ready != null && !waiter.Ready())
            {
                reason = "the caller is not ready";
                return false;
            }
        }
        catch (Exception error)
        {
            failure = $"The ready check failed: {error.Message}";
            reason = "ready check failed";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Any exception counts as not live. The bool test of the GameObject uses Unity's
    /// destroyed-object check as well as the null check.
    /// </summary>
    private static bool LocalPlayerLive()
    {
        try
        {
            var gameObject = LocalPlayer.GameObject;
            return LocalPlayer.IsInWorld && gameObject != null && gameObject;
        }
        catch { return false; }
    }

    /// <summary>
    /// An exception from the completion callback is logged and not rethrown into Tick.
    /// </summary>
    private static void Complete(ReadyWaiter waiter, ScreenHostSession session, string status)
    {
        try { waiter.Completed?.Invoke(session, status); }
        catch (Exception error) { RuntimeEntryPoint.LogSource?.LogWarning($"Screen host ready handler for {waiter.Request.OwnerId} failed: {error.Message}"); }
    }

    /// <summary>
    /// A null callback or one that throws counts as not handled, so Back goes on to the close step.
    /// </summary>
    private static bool Handles(Func<bool> callback, ScreenHostSession session)
    {
        try { return callback != null && callback(); }
        catch (Exception error) { RuntimeEntryPoint.LogSource?.LogWarning($"Screen host TryBack handler for {session.OwnerId} failed: {error.Message}"); return false; }
    }

    /// <summary>
    /// A null callback or one that throws counts as allowed, so a broken handler does not keep the
    /// screen open.
    /// </summary>
    private static bool Allows(Func<bool> callback, ScreenHostSession session)
    {
        try { return callback == null || callback(); }
        catch (Exception error) { RuntimeEntryPoint.LogSource?.LogWarning($"Screen host CanClose handler for {session.OwnerId} failed: {error.Message}"); return true; }
    }

    /// <summary>
    /// The snapshot is stored before subscribers run, so Snapshot() read inside a subscriber
    /// already returns it.
    /// </summary>
    private static void Publish(ScreenHostSession session, string detail)
    {
        var snapshot = ScreenHostSnapshot.Create(session.OwnerId, session.State, session.Origin, session.Tier, detail);
        _snapshot = snapshot;
        var subscribers = Changed;
        if (subscribers == null) return;
        foreach (var subscriber in subscribers.GetInvocationList().Cast<Action<ScreenHostSnapshot>>())
        {
            try { subscriber(snapshot); }
            catch (Exception error) { RuntimeEntryPoint.LogSource?.LogWarning($"Screen host Changed subscriber failed: {error.Message}"); }
        }
    }

    private static bool OnOwnerThread(out string status)
    {
        if (_ownerThread == 0 || Environment.CurrentManagedThreadId != _ownerThread)
        {
            status = "The screen host runs on the game thread only.";
            return false;
        }
        status = "";
        return true;
    }

    /// <summary>
    /// Events raised off the owner thread are ignored here; StillValid catches the world exit on
    /// the next Tick.
    /// </summary>
    private static void OnWorldChanged(WorldEvent world)
    {
        var session = _session;
        if (session != null && !session.AllowTitleScene && !world.IsInWorld
            && Environment.CurrentManagedThreadId == _ownerThread) Close(session, ScreenHostCloseReason.WorldExited);
    }

    /// <summary>
    /// Matches the unload on the scene name recorded at open, ignoring case.
    /// </summary>
    private static void OnSceneChanged(SceneEvent scene)
    {
        var session = _session;
        if (session != null && string.Equals(scene.Phase, "Unloaded", StringComparison.OrdinalIgnoreCase)
            && string.Equals(scene.SceneName, session.SceneName, StringComparison.OrdinalIgnoreCase)
            && Environment.CurrentManagedThreadId == _ownerThread) Close(session, ScreenHostCloseReason.SceneUnloaded);
    }

    /// <summary>
    /// A queued deferred open: the copied request, the caller's callbacks, a deadline in unscaled
    /// seconds, and whether the world has been seen while waiting.
    /// </summary>
    private sealed class ReadyWaiter
    {
        internal ReadyWaiter(ScreenHostRequest request, Func<bool> ready,
            Action<ScreenHostSession, string> completed, float deadline)
        {
            Request = request;
            Ready = ready;
            Completed = completed;
            Deadline = deadline;
        }

        internal ScreenHostRequest Request { get; }
        internal Func<bool> Ready { get; }
        internal Action<ScreenHostSession, string> Completed { get; }
        internal float Deadline { get; }
        internal bool SawWorld { get; set; }
    }
}

/// <summary>
/// Mutable settings for one open call; the host copies the request, so changing it after the call
/// has no effect.
/// </summary>
public sealed class ScreenHostRequest
{
    public string OwnerId;
    public string Title;
    public string Subtitle;
    public ScreenHostOrigin Origin;
    public string[] AllowedKeybindIds;
    public bool AllowTitleScene;
    public bool ResumeModsMenu = true;
    public Func<bool> TryBack;
    public Func<bool> CanClose;
    public Action<ScreenHostCloseReason> Closed;

    /// <summary>
    /// Shallow clone: the delegates are shared, but the keybind array is duplicated so later edits
    /// to the caller's array are not seen.
    /// </summary>
    internal ScreenHostRequest Copy()
    {
        var copy = (ScreenHostRequest)MemberwiseClone();
        copy.AllowedKeybindIds = AllowedKeybindIds?.ToArray();
        return copy;
    }
}

/// <summary>
/// A handle to one opened screen. Its public methods do nothing unless it is still the current
/// session on the owner thread; Dispose may be called from any thread.
/// </summary>
public sealed class ScreenHostSession : IDisposable
{
    /// <summary>
    /// Starts as "plain" and is replaced by the view's tier once Prepare succeeds.
    /// </summary>
    internal string Tier { get; set; } = "plain";

    internal ScreenHostSession(ScreenHostRequest request, string ownerId)
    {
        OwnerId = ownerId;
        // A blank title falls back to the owner ID.
        Title = string.IsNullOrWhiteSpace(request.Title) ? ownerId : request.Title.Trim();
        Subtitle = request.Subtitle;
        Origin = request.Origin;
        AllowTitleScene = request.AllowTitleScene;
        ResumeModsMenu = request.ResumeModsMenu;
        TryBack = request.TryBack;
        CanClose = request.CanClose;
        Closed = request.Closed;
        // The back keybind always comes first and blank entries are dropped, e.g. ["x", " ", null]
        // becomes ["openacai.ui.back", "x"].
        var keybinds = new List<string> { "openacai.ui.back" };
        if (request.AllowedKeybindIds != null)
            keybinds.AddRange(request.AllowedKeybindIds.Where(id => !string.IsNullOrWhiteSpace(id)));
        AllowedKeybindIds = keybinds.ToArray();
    }

    /// <summary>
    /// Raised once, when the session goes from Pending or new to Open; a handler that throws is
    /// logged and the rest still run.
    /// </summary>
    public event Action<ScreenHostSession> Opened;

    public ScreenHostState State { get; internal set; }

    /// <summary>The left content column, or null once the screen is closed.</summary>
    public RectTransform LeftPanel => State == ScreenHostState.Closed ? null : ScreenHostView.LeftPanel;

    /// <summary>The content area, or null once the screen is closed.</summary>
    public RectTransform ContentRect => State == ScreenHostState.Closed ? null : ScreenHostView.ContentRect;

    /// <summary>True while this screen is open and the pointer is over its content.</summary>
    public bool PointerOverContent =>
        ScreenHost.IsCurrent(this) && State == ScreenHostState.Open && ScreenHostView.PointerOverContent();

    /// <summary>Replace the sections of the screen's panel. Called on the game thread.</summary>
    public void SetSections(IEnumerable<ScreenPanelSection> sections)
    {
        if (ScreenHost.IsUsable(this)) ScreenHostView.Panel?.Bind(sections);
    }

    /// <summary>Write a value back into a panel row.</summary>
    public bool TrySetValue(string rowId, string value) =>
        ScreenHost.IsUsable(this) && ScreenHostView.Panel != null && ScreenHostView.Panel.TrySetValue(rowId, value);

    /// <summary>Set the screen's status line. Called on the game thread.</summary>
    public void SetStatus(string text)
    {
        if (ScreenHost.IsUsable(this)) ScreenHostView.SetStatus(text);
    }

    /// <summary>Replace the hints line. Called on the game thread.</summary>
    public void SetHints(string text)
    {
        if (ScreenHost.IsUsable(this)) ScreenHostView.SetHints(this, text);
    }

    /// <summary>
    /// Attach a preview stage to the screen, replacing any stage attached before.
    /// </summary>
    public void AttachStage(PreviewStage stage, bool disposeStageOnClose = true)
    {
        if (ScreenHost.IsUsable(this)) ScreenHost.AttachStage(this, stage, disposeStageOnClose);
    }

    /// <summary>
    /// Still subject to the owner's CanClose check.
    /// </summary>
    public void RequestClose()
    {
        if (ScreenHost.IsUsable(this)) ScreenHost.RequestClose(this);
    }

    public void Dispose() => ScreenHost.Dispose(this);

    internal void RaiseOpened()
    {
        var subscribers = Opened;
        if (subscribers == null) return;
        foreach (var subscriber in subscribers.GetInvocationList().Cast<Action<ScreenHostSession>>())
        {
            try { subscriber(this); }
            catch (Exception error) { RuntimeEntryPoint.LogSource?.LogWarning($"Screen host Opened handler for {OwnerId} failed: {error.Message}"); }
        }
    }

    internal string OwnerId { get; }
    internal string Title { get; }
    internal string Subtitle { get; }
    internal ScreenHostOrigin Origin { get; }
    internal bool AllowTitleScene { get; }
    internal bool ResumeModsMenu { get; }
    internal Func<bool> TryBack { get; }
    internal Func<bool> CanClose { get; }
    internal Action<ScreenHostCloseReason> Closed { get; }
    internal string[] AllowedKeybindIds { get; }
    /// <summary>
    /// Derived on each read from the prefix and the trimmed owner ID.
    /// </summary>
    internal string SurfaceId => ScreenHost.SurfacePrefix + OwnerId;
    internal int SceneHandle { get; set; }
    internal string SceneName { get; set; }
    internal int OpenedFrame { get; set; }
    /// <summary>
    /// Counts failed input tries while Pending; see PendingFrameLimit.
    /// </summary>
    internal int PendingFrames { get; set; }
    internal bool SurfaceShown { get; set; }
    internal bool HandoffQueued { get; set; }
    internal bool HandedOff { get; set; }
    internal string ResumePage { get; set; }
    internal bool Closing { get; set; }
    internal bool DisposeRequested { get; set; }
    internal IDisposable Focus { get; set; }
    internal ScreenStageView Stage { get; set; }
}

/// <summary>
/// Null rows are skipped, and a null row list gives an empty section.
/// </summary>
public sealed class ScreenPanelSection
{
    public ScreenPanelSection(string title, IEnumerable<ScreenPanelRow> rows)
    {
        Title = title;
        Rows = rows?.Where(row => row != null).ToArray() ?? Array.Empty<ScreenPanelRow>();
    }

    public string Title { get; }
    public IReadOnlyList<ScreenPanelRow> Rows { get; }
}

/// <summary>
/// Rows are built only through the static factories; each factory fills the value, options and
/// callbacks for its own kind.
/// </summary>
public sealed class ScreenPanelRow
{
    public string Id { get; }
    public string Label { get; internal set; }
    internal ScreenPanelRowKind Kind { get; }
    internal MenuControl Control { get; }
    internal float Number { get; set; }
    internal int Index { get; set; }
    internal bool On { get; set; }
    internal IReadOnlyList<string> Options { get; private set; } = Array.Empty<string>();
    internal Action<float> Live { get; private set; }
    internal Action<float> Commit { get; private set; }
    internal Action<int> IndexChanged { get; private set; }
    internal Action<bool> ToggleChanged { get; private set; }
    internal Action Clicked { get; private set; }

    private ScreenPanelRow(ScreenPanelRowKind kind, string id, string label, MenuControl control)
    {
        Kind = kind;
        Id = id;
        Label = label ?? "";
        Control = control;
    }

    /// <summary>
    /// Headers have no ID and no control.
    /// </summary>
    public static ScreenPanelRow Header(string text) =>
        new(ScreenPanelRowKind.Header, null, text, MenuControl.None);

    /// <summary>
    /// The limits may come in either order, and a value outside them is clamped, e.g. min 10 and
    /// max 0 become 0 to 10, and a value of 15 becomes 10. A NaN value starts at the lower limit,
    /// and a step that is not a positive finite number means no step.
    /// </summary>
    public static ScreenPanelRow Slider(string id, string label, float min, float max,
        float value, Action<float> live, Action<float> commit, float step = 0f)
    {
        if (!float.IsFinite(min) || !float.IsFinite(max) || min == max)
            throw new ArgumentException("A slider needs two different finite limits.", nameof(max));
        if (min > max) (min, max) = (max, min);
        var control = new MenuControl
        {
            Kind = MenuControlKind.Slider,
            Min = min,
            Max = max,
            Step = float.IsFinite(step) && step > 0f ? step : null,
            Editable = true,
            ValueKind = "number",
        };
        return new ScreenPanelRow(ScreenPanelRowKind.Slider, RequireId(id), label, control)
        {
            Number = Mathf.Clamp(float.IsFinite(value) ? value : min, min, max),
            Live = live,
            Commit = commit,
        };
    }

    public static ScreenPanelRow Choice(string id, string label, IReadOnlyList<string> options,
        int index, Action<int> changed)
    {
        // Blank options are shown as "-" and the others are trimmed.
        var values = options?.Select(option => string.IsNullOrWhiteSpace(option) ? "-" : option.Trim()).ToArray();
        if (values == null || values.Length == 0) throw new ArgumentException("A choice needs at least one option.", nameof(options));
        var control = new MenuControl { Kind = MenuControlKind.Choice, Options = values, Editable = true, ValueKind = "choice" };
        // The index is clamped, e.g. 5 with three options becomes 2, and -1 becomes 0.
        return new ScreenPanelRow(ScreenPanelRowKind.Choice, RequireId(id), label, control)
        {
            Options = values,
            Index = Math.Clamp(index, 0, values.Length - 1),
            IndexChanged = changed,
        };
    }

    public static ScreenPanelRow Toggle(string id, string label, bool value, Action<bool> changed)
    {
        var control = new MenuControl { Kind = MenuControlKind.Toggle, Editable = true, ValueKind = "boolean" };
        return new ScreenPanelRow(ScreenPanelRowKind.Toggle, RequireId(id), label, control)
        {
            On = value,
            ToggleChanged = changed,
        };
    }

    /// <summary>
    /// An action row: a label and an Open control. Nothing is stored; the
    /// clicked callback runs when the row is used.
    /// </summary>
    public static ScreenPanelRow Button(string id, string label, Action clicked)
    {
        var control = new MenuControl { Kind = MenuControlKind.Open, Editable = true };
        return new ScreenPanelRow(ScreenPanelRowKind.Button, RequireId(id), label, control)
        {
            Clicked = clicked,
        };
    }

    /// <summary>
    /// A closed set of colours as one row, drawn as a swatch control. Which
    /// is selected is stored as an index.
    /// </summary>
    /// <param name="id">The row ID.</param>
    /// <param name="label">The row label.</param>
    /// <param name="colors">The closed set, in display order.</param>
    /// <param name="index">The chosen colour, or -1 for none.</param>
    /// <param name="changed">Called with the chosen index when a new swatch is picked.</param>
    public static ScreenPanelRow Swatches(string id, string label,
        IReadOnlyList<Color> colors, int index, Action<int> changed)
    {
        // Unlike Choice, an index out of range becomes -1 (nothing selected) rather than being
        // clamped.
        if (colors == null || colors.Count == 0) throw new ArgumentException("A swatch row needs at least one colour.", nameof(colors));
        // One cell's text per colour.
        var cells = colors.Select(SwatchView.Encode).ToArray();
        var control = new MenuControl { Kind = MenuControlKind.Swatches, Options = cells, Editable = true };
        return new ScreenPanelRow(ScreenPanelRowKind.Swatches, RequireId(id), label, control)
        {
            Options = cells,
            Index = index >= 0 && index < cells.Length ? index : -1,
            IndexChanged = changed,
        };
    }

    /// <summary>
    /// Returns the trimmed ID; a null or blank ID throws.
    /// </summary>
    private static string RequireId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A screen panel row needs an ID.", nameof(id));
        return id.Trim();
    }
}
