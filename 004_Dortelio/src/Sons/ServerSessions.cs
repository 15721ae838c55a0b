/*
 * Tracks the Bolt server's client connections as ServerSession objects by patching Bolt's connect,
 * disconnect, start, shutdown and poll methods with Harmony. The registry is keyed by each
 * connection's native pointer and connection id. The connect and disconnect prefixes and a
 * once-per-second refresh from the poll postfix update the registry, queue Opened, Closed and
 * RegistrationChanged events, and publish an immutable snapshot; the poll postfix then dispatches
 * the queued events. Nearly all state is touched only on the thread that installed the hooks, and
 * most entry points refuse other threads. A failure inside a hook disables tracking, which re-arms
 * after a clean frame up to three times and otherwise waits for the next server start. The public
 * read, disconnect and role-write methods revalidate the session against Bolt's live connection
 * list and return status values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Bolt;
using Endnight.Types;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using Sons.Multiplayer;
using Steamworks;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Optional observer of the live Bolt server-session registry, installed through Harmony when the
/// loader reports safe patch support.
/// </summary>
public static class ServerSessions
{
	/// <summary>Optional service key used by consumers that prefer a discovery handle.</summary>
	public const string ServiceKey = "solmerel.sons.serverSessions";
	/// <summary>Largest UTF-8 disconnect-message argument accepted without payload materialization.</summary>
	public const int MaxDisconnectMessageKeyBytes = 256;
	/// <summary>
	/// Number of recoveries allowed after Disable. The fourth failure since the last reset
	/// (failures becomes 4, above 3) suspends tracking until a server start resets the counter.
	/// </summary>
	private const int MaxRecoveries = 3;
	/// <summary>
	/// States of _recovery. Idle means no recovery is pending, Waiting is set by Disable, and Ready
	/// is reached on the first Tick after that, so Rearm only runs on a later Tick once a whole
	/// frame has passed.
	/// </summary>
	private const int RecoveryIdle = 0;
	private const int RecoveryWaiting = 1;
	private const int RecoveryReady = 2;

	/// <summary>
	/// Strict UTF-8 encoder without a byte-order mark. The second argument makes GetByteCount throw
	/// on lone surrogates, which IsDisconnectMessageKeyValid turns into a rejection.
	/// </summary>
	private static readonly UTF8Encoding DisconnectMessageKeyEncoding = new(false, true);

	/// <summary>
	/// Live sessions keyed by the native connection pointer. An entry whose ConnectionId differs
	/// from Bolt's connection at the same pointer is treated as a different, stale connection and
	/// retired.
	/// </summary>
	private static readonly Dictionary<nint, ServerSession> Current = new();
	/// <summary>
	/// Pointers of connections whose disconnect callback has run. The refresh and ResolveSource
	/// skip them, so a connection Bolt still lists while tearing down is not reopened. Entries
	/// clear when the pointer leaves Bolt's client list, reconnects, or the server restarts.
	/// </summary>
	private static readonly HashSet<nint> Tombstones = new();
	/// <summary>
	/// Sessions on which a disconnect was requested. This blocks a second request and lets
	/// ReadDeparture mark the departure as requested. Entries leave through Retire or RetireAll.
	/// </summary>
	private static readonly HashSet<ServerSession> DisconnectAttempts = new();
	/// <summary>
	/// Set to 1 by the first InstallHarmonyPatches call, so later calls return immediately.
	/// </summary>
	private static int _installationAttempted;
	/// <summary>
	/// Managed thread id of the installing thread; every hook, reader and writer compares against
	/// it.
	/// </summary>
	private static int _ownerThreadId;
	/// <summary>
	/// One-shot flags, like the other _reported fields, that limit each kind of warning to a single
	/// log line; they are never reset.
	/// </summary>
	private static int _reportedFailure;
	private static int _reportedExhaustion;
	private static int _reportedDisconnectFailure;
	/// <summary>
	/// Count of Disable calls since the last server start, compared with MaxRecoveries by Disable,
	/// Recover and Recovering.
	/// </summary>
	private static int _failures;
	/// <summary>
	/// Holds one of the Recovery* constants.
	/// </summary>
	private static int _recovery;
	/// <summary>
	/// _patched means the Harmony patches are in place and never returns to false. _hooksInstalled
	/// means tracking is currently active and drops to false on Disable. The hooks therefore keep
	/// running in a reduced mode while patched but not installed.
	/// </summary>
	private static bool _patched;
	private static bool _hooksInstalled;
	/// <summary>
	/// True only while Rearm runs. It lets Enqueue queue the Closed and Opened events Rearm
	/// produces even though _hooksInstalled is still false.
	/// </summary>
	private static bool _recovering;
	/// <summary>
	/// Set by the shutdown hooks and cleared at start. While it is set, CanObserve returns false
	/// and Rearm takes the full-reset path.
	/// </summary>
	private static bool _shutdown;
	/// <summary>
	/// Reentrancy guard, so a handler that causes another BoltPoll.Update cannot run Tick inside
	/// Tick.
	/// </summary>
	private static bool _ticking;
	/// <summary>
	/// Environment.TickCount64 value at which Tick next rereads the client list; 0 forces a read on
	/// the next Tick.
	/// </summary>
	private static long _nextRefresh;
	private static int _reportedIdentityReadFailure;
	private static int _reportedConnectionReadFailure;
	private static int _reportedEndpointReadFailure;
	private static int _reportedRoleChangeFailure;
	/// <summary>
	/// Published through State and the modding service; it is replaced as a whole object, never
	/// mutated.
	/// </summary>
	private static ServerSessionState _state =
		new(ServerSessionHookStatus.NotAttempted, "Server session hooks have not been installed.");
	/// <summary>
	/// Copy of Current's values rebuilt by Publish, so readers see a complete list without locking.
	/// </summary>
	private static IReadOnlyList<ServerSession> _sessions = [];
	/// <summary>
	/// Events waiting for Tick to dispatch. Tick swaps in a new queue before dispatching, so
	/// handlers can enqueue without disturbing the batch.
	/// </summary>
	private static Queue<PendingEvent> _pending = new();

	/// <summary>True once the optional Harmony hook installation completed successfully.</summary>
	public static bool HooksInstalled => Volatile.Read(ref _hooksInstalled);

	/// <summary>The current optional-hook status and diagnostic detail.</summary>
	public static ServerSessionState State => Volatile.Read(ref _state);

	/// <summary>Immutable view of live sessions. Empty until hook installation succeeds.</summary>
	public static IReadOnlyList<ServerSession> Sessions => HooksInstalled
		? Volatile.Read(ref _sessions)
		: Array.Empty<ServerSession>();

	/// <summary>Raised on the owning server thread after Bolt accepts a client.</summary>
	public static event Action<ServerSession>? Opened;
	/// <summary>Raised on the owning server thread after Bolt removes and disconnects a client.</summary>
	public static event Action<ServerSession>? Closed;
	/// <summary>Raised when previously unavailable client registry data becomes available.</summary>
	public static event Action<ServerSession>? RegistrationChanged;

	/// <summary>Requests a transport disconnect through the unpatched Bolt token-less signature.</summary>
	public static DisconnectResult Disconnect(ServerSession session) => DisconnectCore(session, null);

	/// <summary>Requests a disconnect carrying the game's public built-in kick-notice token.</summary>
	/// <param name="messageKey">A pre-translated key of one-256 UTF-8 bytes. The game translates it
	/// on the receiving client; the package retains no catalog or localization ownership.</param>
	public static DisconnectResult DisconnectWithNotice(
		ServerSession session,
		string? messageKey = "HOST_KICKED_YOU")
	{
		// Validation runs before any owner-thread or server check. An invalid key therefore
		// returns InvalidMessageKey even off the owner thread or with tracking inactive.
		if (!IsDisconnectMessageKeyValid(messageKey))
		{
			return DisconnectResult.InvalidMessageKey;
		}

		return DisconnectCore(session, messageKey);
	}

	/// <summary>
	/// Meaningful only after InstallHarmonyPatches recorded the owner; before that _ownerThreadId
	/// is 0, which no managed thread id equals.
	/// </summary>
	internal static bool IsOwnerThread => Environment.CurrentManagedThreadId == _ownerThreadId;

	/// <summary>
	/// Returns false on other threads instead of reading DisconnectAttempts, which is only ever
	/// mutated on the owner thread.
	/// </summary>
	internal static bool HasDisconnectAttempt(ServerSession? session) =>
		session is not null
		&& Environment.CurrentManagedThreadId == _ownerThreadId
		&& DisconnectAttempts.Contains(session);

	/// <summary>
	/// Shared body for both disconnect overloads; a null messageKey selects the token-less Bolt
	/// call. Checks run in order: tracking active, owner thread, server running, session still
	/// resolvable to its live connection, no earlier attempt.
	/// </summary>
	private static DisconnectResult DisconnectCore(ServerSession? session, string? messageKey)
	{
		if (!HooksInstalled)
		{
			return DisconnectResult.Unavailable;
		}

		if (Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			return DisconnectResult.WrongThread;
		}

		try
		{
			if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
			{
				return DisconnectResult.NotServer;
			}

			// ResolveCurrent may retire the session if its connection has vanished, or disable
			// tracking on an exception. The fallback therefore rechecks HooksInstalled to choose
			// between SessionUnavailable and Unavailable.
			BoltConnection? connection = ResolveCurrent(session);
			if (connection is null)
			{
				return HooksInstalled ? DisconnectResult.SessionUnavailable : DisconnectResult.Unavailable;
			}

			// session is non-null here because ResolveCurrent returns null for a null session.
			if (DisconnectAttempts.Contains(session!))
			{
				return DisconnectResult.AlreadyAttempted;
			}

			// The token is built before the attempt is recorded. If creating or casting it throws,
			// the session is not left marked as attempted.
			IProtocolToken? disconnectToken = null;
			if (messageKey is not null)
			{
				disconnectToken = new CoopKickToken
				{
					Banned = false,
					KickMessage = messageKey,
				}.Cast<IProtocolToken>();
			}

			// Record locally before the native call so the disconnect callback that follows it
			// sees the attempt.
			if (!DisconnectAttempts.Add(session!))
			{
				return DisconnectResult.AlreadyAttempted;
			}

			if (messageKey is null)
			{
				connection.Disconnect();
			}
			else
			{
				connection.Disconnect(disconnectToken!);
			}

			// Requested means Bolt accepted the call; the session closes later, when the
			// disconnect callback retires it.
			return DisconnectResult.Requested;
		}
		catch (Exception error)
		{
			// Only the first failure is logged; later ones return Failed silently.
			if (Interlocked.Exchange(ref _reportedDisconnectFailure, 1) == 0)
			{
				try
				{
					RuntimeEntryPoint.LogSource?.LogWarning(
						"Server disconnect request failed (" + error.GetType().FullName +
						"). Further disconnect failures will not be logged.");
				}
				catch (Exception)
				{
					// The disconnect result communicates the nonthrowing failure path.
				}
			}

			return DisconnectResult.Failed;
		}
	}

	/// <summary>
	/// Accepts non-blank keys of at most 256 UTF-8 bytes with no control characters, angle
	/// brackets, or Unicode line or paragraph separators.
	/// </summary>
	private static bool IsDisconnectMessageKeyValid(string? messageKey)
	{
		// The char count is a cheap early bound: every UTF-16 char encodes to at least one UTF-8
		// byte, so more than 256 chars can never fit. Example: 200 'é' characters pass here but
		// encode to 400 bytes and fail the byte count below.
		if (string.IsNullOrWhiteSpace(messageKey)
			|| messageKey.Length > MaxDisconnectMessageKeyBytes)
		{
			return false;
		}

		foreach (var character in messageKey)
		{
			// Control characters and unsafe separators are rejected so the key cannot be
			// truncated or reinterpreted on the way to the client.
			if (char.IsControl(character)
				|| character is '<' or '>' or '\u2028' or '\u2029')
			{
				return false;
			}
		}

		try
		{
			// The default "HOST_KICKED_YOU" counts 15 bytes, well within the limit.
			return DisconnectMessageKeyEncoding.GetByteCount(messageKey) <= MaxDisconnectMessageKeyBytes;
		}
		catch (EncoderFallbackException)
		{
			// A lone surrogate makes the strict encoder throw, which rejects the key.
			return false;
		}
	}

	/// <summary>
	/// Runs at most once. The calling thread becomes the owner thread even when support is missing
	/// or patching fails.
	/// </summary>
	internal static void InstallHarmonyPatches(
		HarmonySupportSnapshot? support,
		Action<string>? warning)
	{
		if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
		{
			return;
		}

		_ownerThreadId = Environment.CurrentManagedThreadId;
		// Null support, or any value other than true, leaves tracking disabled for good, because
		// _installationAttempted is already set and blocks another attempt.
		if (support?.SafeForHarmonyPatches != true)
		{
			PublishState(
				ServerSessionHookStatus.Disabled,
				support?.Detail ?? "Harmony support is unavailable.");
			warning?.Invoke("Optional server session tracking was not installed: Harmony support is unavailable.");
			return;
		}

		PublishState(
			ServerSessionHookStatus.Installing,
			"Registering server session hooks.");
		try
		{
			// All six targets are looked up by name and exact parameter list before anything is
			// patched. A missing method therefore fails installation before any patch is applied.
			var connected = AccessTools.Method(
				typeof(BoltInternal.GlobalEventListenerBase),
				"ConnectedInvoke",
				new[] { typeof(BoltConnection) });
			var disconnected = AccessTools.Method(
				typeof(BoltInternal.GlobalEventListenerBase),
				"DisconnectedInvoke",
				new[] { typeof(BoltConnection) });
			var start = AccessTools.Method(
				typeof(BoltCore),
				"BeginStart",
				new[] { typeof(ControlCommandStart) });
			var shutdown = AccessTools.Method(
				typeof(BoltCore),
				"BeginShutdown",
				new[] { typeof(ControlCommandShutdown) });
			var immediate = AccessTools.Method(typeof(BoltCore), "ShutdownImmediate", Type.EmptyTypes);
			var update = AccessTools.Method(typeof(BoltPoll), "Update", Type.EmptyTypes);

			if (connected is null
				|| disconnected is null
				|| start is null
				|| shutdown is null
				|| immediate is null
				|| update is null)
			{
				// Caught below, which turns a missing target into the Failed state.
				throw new MissingMethodException();
			}

			var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-server-sessions");
			harmony.Patch(connected, prefix: Prefix(nameof(BeforeConnected)));
			harmony.Patch(disconnected, prefix: Prefix(nameof(BeforeDisconnected)));
			harmony.Patch(start, prefix: Prefix(nameof(BeforeStart)));
			harmony.Patch(shutdown, prefix: Prefix(nameof(BeforeShutdown)));
			// ShutdownImmediate shares the BeginShutdown prefix, so both shutdown paths end the
			// tracked generation.
			harmony.Patch(immediate, prefix: Prefix(nameof(BeforeShutdown)));
			// A postfix on BoltPoll.Update gives Tick a once-per-poll slot on the owner thread for
			// refresh, recovery and event dispatch.
			harmony.Patch(update, postfix: new HarmonyMethod(typeof(ServerSessions), nameof(Tick)));
		}
		catch (Exception error)
		{
			// If Patch throws part way, earlier patches stay applied but _patched remains false.
			// Their prefixes then return at once, because TrackSuspended, Restart, Recover and the
			// shutdown branch all check _patched.
			PublishState(
				ServerSessionHookStatus.Failed,
				"Server session hook registration failed; tracking stays inactive.");
			warning?.Invoke("Optional server session tracking is disabled (" + error.GetType().FullName + ").");
			return;
		}

		// _patched is written before _hooksInstalled, so any reader that sees tracking active also
		// sees the patches as present.
		Volatile.Write(ref _patched, true);
		Volatile.Write(ref _hooksInstalled, true);
		PublishState(ServerSessionHookStatus.Installed, "Server session tracking is active.");
	}

	/// <summary>
	/// Priority 800 is the value of Harmony's Priority.First, so these prefixes run ahead of
	/// lower-priority prefixes on the same methods.
	/// </summary>
	private static HarmonyMethod Prefix(string name) => new(typeof(ServerSessions), name)
	{
		priority = 800,
	};

	/// <summary>
	/// Resolves the session for a connection seen in a Bolt callback, creating or replacing the
	/// registry entry on demand instead of waiting for the next refresh. Returns null for
	/// tombstoned connections and for connections absent from Bolt's server connection list.
	/// </summary>
	internal static ServerSession? ResolveSource(BoltConnection? connection)
	{
		if (!HooksInstalled || Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			return null;
		}

		try
		{
			if (!CanObserve() || connection is null || connection.WasCollected)
			{
				return null;
			}

			var pointer = connection.Pointer;
			var connectionId = connection.ConnectionId;
			if (Tombstones.Contains(pointer))
			{
				return null;
			}

			// A connection absent from BoltCore's server connection list is gone, so a matching
			// registry entry is retired and consumers see it close.
			var client = FindClient(pointer, connectionId);
			if (client is null)
			{
				if (Current.TryGetValue(pointer, out var stale) && stale.ConnectionId == connectionId)
				{
					Retire(pointer);
					Publish();
				}

				return null;
			}

			var observation = ReadClient(client);
			// changed starts true only for a new pointer. A registration refresh on an existing
			// session queues its own event and leaves list membership unchanged, so it needs no
			// republish.
			var changed = !Current.TryGetValue(pointer, out var existing);
			// The same pointer with a different ConnectionId means a new connection now occupies
			// that native address. The old session is closed before the new one is observed.
			if (existing is not null && existing.ConnectionId != connectionId)
			{
				Retire(pointer);
				changed = true;
			}

			Observe(observation);
			if (changed)
			{
				Publish();
			}

			// Reread from Current, so the caller gets exactly the registered instance, and only
			// while tracking is still installed.
			return HooksInstalled
				&& Current.TryGetValue(pointer, out var created)
				&& created.ConnectionId == connectionId
				? created
				: null;
		}
		catch (Exception error)
		{
			// Exceptions inside tracking go through Disable, which suspends tracking and schedules
			// recovery instead of letting the error reach Bolt.
			Disable(error);
			return null;
		}
	}

	/// <summary>
	/// Lookup-only variant of ResolveSource. It never walks Bolt's connection list or changes the
	/// registry, and returns a session only while it is current and its ConnectionId matches.
	/// </summary>
	internal static ServerSession? ResolveObserved(BoltConnection? connection)
	{
		if (!HooksInstalled
			|| Environment.CurrentManagedThreadId != _ownerThreadId
			|| connection is null
			|| connection.WasCollected
			|| !CanObserve())
		{
			return null;
		}

		var pointer = connection.Pointer;
		return !Tombstones.Contains(pointer)
			&& Current.TryGetValue(pointer, out var session)
			&& session.IsCurrent
			&& session.ConnectionId == connection.ConnectionId
			? session
			: null;
	}

	/// <summary>
	/// Maps a session back to its live Bolt connection, requiring that this exact session object is
	/// still the registry entry for its pointer. If Bolt no longer lists the connection, the
	/// session is retired here and callers then see it closed.
	/// </summary>
	internal static BoltConnection? ResolveCurrent(ServerSession? session)
	{
		if (!HooksInstalled
			|| Environment.CurrentManagedThreadId != _ownerThreadId
			|| session is null)
		{
			return null;
		}

		try
		{
			if (!CanObserve() || !session.IsCurrent)
			{
				return null;
			}

			var pointer = session.ConnectionPointer;
			if (pointer == nint.Zero || Tombstones.Contains(pointer))
			{
				return null;
			}

			if (!Current.TryGetValue(pointer, out var activeSession) || !ReferenceEquals(activeSession, session))
			{
				return null;
			}

			var connection = FindClient(pointer, session.ConnectionId);
			if (connection is null)
			{
				Retire(pointer);
				Publish();
				return null;
			}

			return HooksInstalled && session.IsCurrent ? connection : null;
		}
		catch (Exception error)
		{
			Disable(error);
			return null;
		}
	}

	// ---- internals ----------------------------------------------------------------------------

	internal static bool Recovering =>
		!HooksInstalled && Volatile.Read(ref _patched) && Volatile.Read(ref _failures) <= MaxRecoveries;

	/// <summary>
	/// Variant of ResolveCurrent for use while tracking is disabled but recovery is still possible.
	/// It makes no registry changes, and when the lookup throws it reports that through held
	/// instead of calling Disable again.
	/// </summary>
	internal static BoltConnection? ResolveRecovering(ServerSession? session, out bool held)
	{
		held = false;
		// A closed session has a ClosedAt value and never resolves.
		if (!Recovering || Environment.CurrentManagedThreadId != _ownerThreadId
			|| session is null || session.ClosedAt is not null)
		{
			return null;
		}

		try
		{
			if (_shutdown || !BoltNetwork.isRunning || !BoltNetwork.isServer)
			{
				return null;
			}

			var pointer = session.ConnectionPointer;
			if (pointer == nint.Zero || Tombstones.Contains(pointer)
				|| !Current.TryGetValue(pointer, out var active) || !ReferenceEquals(active, session))
			{
				return null;
			}

			return FindClient(pointer, session.ConnectionId);
		}
		catch (Exception)
		{
			// held tells the caller that the failure was an exception rather than an absent
			// connection.
			held = true;
			return null;
		}
	}

	/// <summary>
	/// Walks Bolt's internal connection list for a server-side connection with both the given
	/// native pointer and ConnectionId. The loop runs exactly count steps and calls Next only while
	/// another element remains. Null or collected entries are skipped without stopping the walk.
	/// </summary>
	private static BoltConnection? FindClient(nint pointer, uint connectionId)
	{
		var connections = BoltCore._connections;
		var count = connections.count;
		if (count == 0)
		{
			return null;
		}

		var current = connections.first;
		for (var index = 0; index < count; index++)
		{
			if (current is not null
				&& !current.WasCollected
				&& current._udp.IsServer
				&& current.Pointer == pointer
				&& current.ConnectionId == connectionId)
			{
				return current;
			}

			if (index + 1 < count)
			{
				current = connections.Next(current);
			}
		}

		return null;
	}

	/// <summary>
	/// Gate for hook bodies: false when tracking is inactive, true on the owner thread. A hook
	/// arriving on any other thread disables tracking, since the registry collections have no
	/// locking.
	/// </summary>
	private static bool EnterCallback()
	{
		if (!HooksInstalled)
		{
			return false;
		}

		if (Environment.CurrentManagedThreadId == _ownerThreadId)
		{
			return true;
		}

		Disable(new InvalidOperationException());
		return false;
	}

	/// <summary>
	/// While patched but suspended, the connect and disconnect hooks still maintain Tombstones.
	/// This lets Rearm retire sessions whose clients left during the suspension.
	/// </summary>
	private static void TrackSuspended(BoltConnection? connection, bool disconnected)
	{
		if (!Volatile.Read(ref _patched) || Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			return;
		}

		try
		{
			if (connection is null || connection.WasCollected)
			{
				return;
			}

			if (disconnected)
			{
				Tombstones.Add(connection.Pointer);
			}
			else
			{
				Tombstones.Remove(connection.Pointer);
			}
		}
		catch (Exception error)
		{
			Disable(error);
		}
	}

	/// <summary>
	/// Harmony passes the original method's first argument as __0. This prefix runs before the
	/// original ConnectedInvoke, so the session exists and Opened is queued before game listeners
	/// react.
	/// </summary>
	private static void BeforeConnected(BoltConnection? __0)
	{
		if (!HooksInstalled)
		{
			TrackSuspended(__0, false);
			return;
		}

		if (!EnterCallback())
		{
			return;
		}

		try
		{
			if (__0 is null || __0.WasCollected)
			{
				return;
			}

			var pointer = __0.Pointer;
			// Retiring first closes any old session whose pointer a new connection has reused.
			// Removing the tombstone allows a reconnect at a previously disconnected pointer.
			Retire(pointer);
			Tombstones.Remove(pointer);

			if (CanObserve())
			{
				var connectionId = __0.ConnectionId;
				var client = FindClient(pointer, connectionId);
				if (client is not null)
				{
					Observe(ReadClient(client));
				}
			}

			// Published even when no client was found, since Retire may have removed an entry.
			Publish();
		}
		catch (Exception error)
		{
			Disable(error);
		}
	}

	/// <summary>
	/// Records how the client left, tombstones the pointer and retires the session, all before the
	/// original DisconnectedInvoke runs.
	/// </summary>
	private static void BeforeDisconnected(BoltConnection? __0)
	{
		if (!HooksInstalled)
		{
			TrackSuspended(__0, true);
			return;
		}

		if (!EnterCallback())
		{
			return;
		}

		try
		{
			if (__0 is null || __0.WasCollected)
			{
				return;
			}

			var pointer = __0.Pointer;
			// The departure is attached only when the registry entry belongs to this exact
			// connection, and before Retire queues the Closed event that carries the session.
			if (Current.TryGetValue(pointer, out var session) && session.ConnectionId == __0.ConnectionId)
			{
				session.Departure = ReadDeparture(session, __0);
			}

			// Tombstoned before retiring, so the periodic refresh cannot reopen a connection Bolt
			// still lists during teardown.
			Tombstones.Add(pointer);
			Retire(pointer);
			Publish();
		}
		catch (Exception error)
		{
			Disable(error);
		}
	}

	// A kick token on the connection marks a kick; absence or an unexpected shape means
	// "no observation", never a guessed flag.
	private static SessionDeparture ReadDeparture(ServerSession session, BoltConnection connection)
	{
		// Read outside the try, so even the fallback departure reports whether a disconnect was
		// requested.
		var disconnectAttempt = DisconnectAttempts.Contains(session);
		try
		{
			var kickToken = connection.DisconnectToken?.TryCast<CoopKickToken>();
			long? silenceMs = null;
			long? timeoutMs = null;
			// Silence and timeout are read only when the transport, socket and config are all
			// still alive. Example: GetCurrentTime 12000 and RecvTime 9000 give a silence of 3000,
			// reported next to the configured ConnectionTimeout.
			if (connection._udp is { WasCollected: false } udp
				&& udp.Socket is { WasCollected: false } socket
				&& socket.Config is { WasCollected: false } config)
			{
				silenceMs = socket.GetCurrentTime() - udp.RecvTime;
				timeoutMs = config.ConnectionTimeout;
			}

			// Banned is true only when a kick token exists and says so; with no token, both kick
			// flags are false.
			return new SessionDeparture(
				disconnectAttempt,
				kickToken is not null,
				kickToken is not null && kickToken.Banned,
				silenceMs,
				timeoutMs);
		}
		catch (Exception)
		{
			// No evidence — "no observation", never a failure that escapes the hook.
			return new SessionDeparture(disconnectAttempt, false, false, null, null);
		}
	}

	/// <summary>
	/// Resets the tracking generation when Bolt begins a start while not running. When tracking is
	/// suspended, it goes through Restart instead, which also re-arms the hooks.
	/// </summary>
	private static void BeforeStart()
	{
		if (!HooksInstalled)
		{
			Restart();
			return;
		}

		if (!EnterCallback())
		{
			return;
		}

		try
		{
			// A start request while Bolt is already running leaves the current sessions untouched.
			if (BoltNetwork.isRunning)
			{
				return;
			}

			RetireAll();
			Tombstones.Clear();
			_shutdown = false;
			_nextRefresh = 0;
			// A fresh server start resets the failure count, so the recovery budget applies per
			// server run.
			Volatile.Write(ref _failures, 0);
		}
		catch (Exception error)
		{
			Disable(error);
		}
	}

	/// <summary>
	/// Re-enables suspended tracking at server start, including after recovery was exhausted, by
	/// resetting failures and running Rearm on its full-reset path.
	/// </summary>
	private static void Restart()
	{
		if (!Volatile.Read(ref _patched) || Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			return;
		}

		try
		{
			if (BoltNetwork.isRunning)
			{
				return;
			}

			_shutdown = false;
			Volatile.Write(ref _failures, 0);
			Rearm(restart: true, "Server session tracking resumed at server start.");
		}
		catch (Exception error)
		{
			Disable(error);
		}
	}

	/// <summary>
	/// Marks shutdown and closes every session. When tracking is suspended, only the flag is set,
	/// so the next Rearm takes the full-reset path.
	/// </summary>
	private static void BeforeShutdown()
	{
		if (!HooksInstalled)
		{
			if (Volatile.Read(ref _patched) && Environment.CurrentManagedThreadId == _ownerThreadId)
			{
				_shutdown = true;
			}

			return;
		}

		if (!EnterCallback())
		{
			return;
		}

		try
		{
			_shutdown = true;
			RetireAll();
		}
		catch (Exception error)
		{
			Disable(error);
		}
	}

	/// <summary>
	/// Runs once per poll on the owner thread. It first tries recovery when tracking is off, then
	/// refreshes the registry at most once per second, then dispatches the queued events.
	/// </summary>
	private static void Tick()
	{
		// When tracking is off, Recover either re-arms it, letting this Tick continue, or returns
		// false and the frame is skipped.
		if (!HooksInstalled && !Recover())
		{
			return;
		}

		if (!EnterCallback() || _ticking)
		{
			return;
		}

		_ticking = true;
		try
		{
			if (CanObserve() && Environment.TickCount64 >= _nextRefresh)
			{
				// Scheduled before reading, so a throwing read is not retried on the very next
				// frame. Example: a refresh at TickCount64 5000 sets 6000, and polls before 6000
				// skip it.
				_nextRefresh = Environment.TickCount64 + 1000;
				RefreshRegistry(ReadClients());
			}

			if (Volatile.Read(ref _pending).Count == 0)
			{
				return;
			}

			// The swap lets handlers enqueue new events into a fresh queue while this batch
			// drains.
			var callbacks = Interlocked.Exchange(ref _pending, new Queue<PendingEvent>());
			while (callbacks.Count > 0)
			{
				// If a handler's side effects disabled tracking, dispatch stops. Undelivered
				// events stay first, events queued during this batch follow, and the next active
				// Tick delivers them in that order.
				if (!HooksInstalled)
				{
					foreach (var remaining in Volatile.Read(ref _pending))
					{
						callbacks.Enqueue(remaining);
					}

					Volatile.Write(ref _pending, callbacks);
					break;
				}

				var item = callbacks.Dequeue();
				switch (item.Kind)
				{
				case EventKind.Opened:
					// Modding.Dispatch receives a label, the event delegate and the session;
					// invoking the handlers is left to it.
					Modding.Dispatch("ServerSessions.Opened", Opened, item.Session);
					break;
				case EventKind.Closed:
					Modding.Dispatch("ServerSessions.Closed", Closed, item.Session);
					break;
				case EventKind.RegistrationChanged:
					Modding.Dispatch(
						"ServerSessions.RegistrationChanged",
						RegistrationChanged,
						item.Session);
					break;
				}
			}
		}
		catch (Exception error)
		{
			Disable(error);
		}
		finally
		{
			// Cleared in finally, so an exception cannot block future ticks.
			_ticking = false;
		}
	}

	// Re-arms suspended hooks after a clean frame, for a bounded number of attempts before
	// staying off until the next server start.
	private static bool Recover()
	{
		if (!Volatile.Read(ref _patched)
			|| Environment.CurrentManagedThreadId != _ownerThreadId
			|| Volatile.Read(ref _failures) > MaxRecoveries)
		{
			return false;
		}

		// Two-step handshake. The first Tick after Disable moves Waiting to Ready and returns
		// false; only a later Tick that finds Ready goes on to Rearm. A Disable in between sets
		// Waiting again and restarts the wait.
		if (Interlocked.CompareExchange(ref _recovery, RecoveryReady, RecoveryWaiting) != RecoveryReady)
		{
			return false;
		}

		try
		{
			Rearm(restart: false, "Server session tracking recovered after a failure.");
		}
		catch (Exception error)
		{
			Disable(error);
		}

		// Rearm sets HooksInstalled on success; if it throws, Disable runs and this returns false.
		return HooksInstalled;
	}

	// Shared reseed for restart and recovery: tracked sessions are closed and announced; when a
	// server is live their connections are re-read against the registry.
	private static void Rearm(bool restart, string detail)
	{
		_recovering = true;
		try
		{
			// After a restart or pending shutdown, or with no running server, the old sessions
			// cannot carry over, so everything is retired. Otherwise only sessions tombstoned
			// during the suspension are retired, and the rest are checked against Bolt's client
			// list.
			if (restart || _shutdown || !BoltNetwork.isRunning || !BoltNetwork.isServer)
			{
				RetireAll();
				Tombstones.Clear();
				_nextRefresh = 0;
			}
			else
			{
				// Pointers are collected first because Retire removes from Current, which cannot
				// change during its own enumeration.
				List<nint>? removed = null;
				foreach (var pointer in Current.Keys)
				{
					if (Tombstones.Contains(pointer))
					{
						(removed ??= new List<nint>()).Add(pointer);
					}
				}

				if (removed is not null)
				{
					foreach (var pointer in removed)
					{
						Retire(pointer);
					}
				}

				RefreshRegistry(ReadClients());
				_nextRefresh = Environment.TickCount64 + 1000;
			}

			Publish();
		}
		finally
		{
			// Cleared in finally, so a throwing Rearm does not leave Enqueue accepting events
			// while tracking is disabled.
			_recovering = false;
		}

		// Tracking becomes active only after the registry has been rebuilt. If the rebuild threw,
		// these lines are skipped and the caller runs Disable.
		Volatile.Write(ref _recovery, RecoveryIdle);
		Volatile.Write(ref _hooksInstalled, true);
		PublishState(ServerSessionHookStatus.Installed, detail);
	}

	/// <summary>
	/// True only while tracking is active, not shut down, and Bolt runs as a server. Otherwise it
	/// discards any leftover state from an earlier run, making it both a check and a cleanup.
	/// </summary>
	private static bool CanObserve()
	{
		if (!HooksInstalled || _shutdown)
		{
			return false;
		}

		if (BoltNetwork.isRunning && BoltNetwork.isServer)
		{
			return true;
		}

		if (Current.Count > 0 || Tombstones.Count > 0 || DisconnectAttempts.Count > 0 || Volatile.Read(ref _sessions).Count > 0)
		{
			// Start and shutdown can advance outside callbacks; abandon the old generation when a
			// later callback observes that the server is no longer the active instance.
			RetireAll();
			Tombstones.Clear();
		}

		return false;
	}

	/// <summary>
	/// Snapshots BoltNetwork.clients into a map from native pointer to observation; a duplicate
	/// pointer keeps the last observation. The IL2CPP enumerator is driven through its non-generic
	/// interface and disposed in finally even when a read throws.
	/// </summary>
	private static Dictionary<nint, Observation> ReadClients()
	{
		var live = new Dictionary<nint, Observation>();
		var enumerator = BoltNetwork.clients.GetEnumerator();
		try
		{
			var castEnumerator = enumerator.Cast<Il2CppSystem.Collections.IEnumerator>();
			while (castEnumerator.MoveNext())
			{
				var connection = enumerator.Current;
				if (connection is not null && !connection.WasCollected)
				{
					var observation = ReadClient(connection);
					live[observation.Pointer] = observation;
				}
			}
		}
		finally
		{
			enumerator.Cast<Il2CppSystem.IDisposable>().Dispose();
		}

		return live;
	}

	/// <summary>
	/// A failed lookup and a registered Steam id of 0 both become null, so only a nonzero id counts
	/// as registration data.
	/// </summary>
	private static Observation ReadClient(BoltConnection connection)
	{
		CSteamID steamId = default;
		ulong? registered = null;
		if (GameServerManager.GetRegisteredClient(connection, ref steamId) && steamId.m_SteamID != 0)
		{
			registered = steamId.m_SteamID;
		}

		return new Observation(connection.Pointer, connection.ConnectionId, registered);
	}

	/// <summary>
	/// Reconciles the registry with a fresh client map. It drops tombstones for unlisted
	/// connections and retires sessions that vanished or whose ConnectionId changed at the same
	/// pointer. It then observes every listed, non-tombstoned connection and publishes only when
	/// membership changed.
	/// </summary>
	private static void RefreshRegistry(Dictionary<nint, Observation> live)
	{
		Tombstones.RemoveWhere(pointer => !live.ContainsKey(pointer));

		List<nint>? removed = null;
		foreach (var pair in Current)
		{
			if (!live.TryGetValue(pair.Key, out var observation) || pair.Value.ConnectionId != observation.ConnectionId)
			{
				(removed ??= new List<nint>()).Add(pair.Key);
			}
		}

		var changed = removed is not null;
		if (removed is not null)
		{
			foreach (var pointer in removed)
			{
				Retire(pointer);
			}
		}

		// The count comparison detects additions; retirements have already set changed.
		var countBefore = Current.Count;
		foreach (var observation in live.Values)
		{
			if (!Tombstones.Contains(observation.Pointer))
			{
				Observe(observation);
			}
		}

		if (changed || Current.Count != countBefore)
		{
			Publish();
		}
	}

	/// <summary>
	/// Either refreshes an existing session's registration, queuing RegistrationChanged when
	/// RefreshRegistration reports a change, or creates the session and queues Opened. It does not
	/// compare ConnectionId, so callers retire mismatched entries first.
	/// </summary>
	private static void Observe(Observation observation)
	{
		if (Current.TryGetValue(observation.Pointer, out var session))
		{
			if (session.RefreshRegistration(observation.RegisteredSteamId))
			{
				Enqueue(EventKind.RegistrationChanged, session);
			}

			return;
		}

		session = new ServerSession(observation.Pointer, observation.ConnectionId, observation.RegisteredSteamId);
		Current.Add(observation.Pointer, session);
		Enqueue(EventKind.Opened, session);
	}

	/// <summary>
	/// Closes one session, forgets its player identity and queues Closed. A pointer not in Current
	/// is ignored, so repeated calls do nothing more.
	/// </summary>
	private static void Retire(nint pointer)
	{
		if (!Current.Remove(pointer, out var session))
		{
			return;
		}

		DisconnectAttempts.Remove(session);
		session.Close();
		ServerWorld.ForgetPlayerIdentity(session);
		Enqueue(EventKind.Closed, session);
	}

	/// <summary>
	/// Closes every session and resets all player identities at once rather than per session. It
	/// also clears disconnect attempts and publishes the empty list.
	/// </summary>
	private static void RetireAll()
	{
		foreach (var session in Current.Values)
		{
			session.Close();
			Enqueue(EventKind.Closed, session);
		}

		Current.Clear();
		ServerWorld.ResetPlayerIdentities();
		DisconnectAttempts.Clear();
		Publish();
	}

	/// <summary>
	/// Builds a new list each time, so a list already handed out through Sessions never changes.
	/// </summary>
	private static void Publish() => Volatile.Write(ref _sessions, new List<ServerSession>(Current.Values).AsReadOnly());

	/// <summary>
	/// Events raised while tracking is disabled are dropped, except during Rearm.
	/// </summary>
	private static void Enqueue(EventKind kind, ServerSession session)
	{
		if (HooksInstalled || _recovering)
		{
			Volatile.Read(ref _pending).Enqueue(new PendingEvent(kind, session));
		}
	}

	/// <summary>
	/// Turns tracking off and clears the public session list, but keeps Current, Tombstones and the
	/// queue so Rearm can reconcile them. Example: with failures at 3, this call makes it 4, which
	/// exceeds MaxRecoveries and selects Suspended instead of Recovering.
	/// </summary>
	private static void Disable(Exception error)
	{
		Volatile.Write(ref _hooksInstalled, false);
		Volatile.Write(ref _sessions, Array.Empty<ServerSession>());
		// Waiting is set even when recovery is exhausted; Recover checks the failure count before
		// the handshake.
		Volatile.Write(ref _recovery, RecoveryWaiting);
		var exhausted = Interlocked.Increment(ref _failures) > MaxRecoveries;
		try
		{
			var type = error.GetType().FullName;
			if (exhausted)
			{
				PublishState(ServerSessionHookStatus.Suspended,
					"Server session tracking failed repeatedly (" + type
					+ ") and resumes at the next server start.");
				if (Interlocked.Exchange(ref _reportedExhaustion, 1) == 0)
				{
					RuntimeEntryPoint.LogSource?.LogWarning(
						"Optional server session tracking failed repeatedly (" + type
						+ ") and stays suspended until the next server start.");
				}

				return;
			}

			PublishState(ServerSessionHookStatus.Recovering,
				"Server session tracking failed (" + type + ") and resumes after a clean frame.");
			if (Interlocked.Exchange(ref _reportedFailure, 1) == 0)
			{
				RuntimeEntryPoint.LogSource?.LogWarning(
					"Optional server session tracking is suspended (" + type
					+ ") and resumes after a clean frame. Later recoverable failures will not be logged.");
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Each status change is stored for State and also registered as the service under ServiceKey.
	/// </summary>
	private static void PublishState(ServerSessionHookStatus status, string detail)
	{
		var state = new ServerSessionState(status, detail);
		Volatile.Write(ref _state, state);
		Modding.SetService(ServiceKey, state);
	}

	// ---- identity / connection / endpoint / signals / roles ----

	/// <summary>
	/// Reads a descriptive identity snapshot for a tracked session on the owning thread.
	/// Returns <see langword="false"/> (never throws) on any mismatch, with the reason in
	/// <paramref name="status"/>.
	/// </summary>
	public static bool TryReadIdentity(
		ServerSession session,
		out ServerIdentitySnapshot? snapshot,
		out IdentityReadStatus status) =>
		TryReadIdentityCore(session, true, out snapshot, out _, out status);

	/// <summary>
	/// Lightweight overload of <see cref="TryReadIdentity(ServerSession, out ServerIdentitySnapshot?, out IdentityReadStatus)"/>
	/// with the same checks, but allocates no snapshot or join-name value — only the game
	/// SteamId on <see cref="IdentityReadStatus.Success"/>.
	/// </summary>
	public static bool TryReadGameSteamId(
		ServerSession session,
		out ulong steamId,
		out IdentityReadStatus status) =>
		TryReadIdentityCore(session, false, out _, out steamId, out status);

	/// <summary>
	/// Validates the call, resolves the live connection, then derives the game Steam id. On a
	/// dedicated server that is the registered client id; otherwise it comes from
	/// MultiplayerUtilities.GetSteamId on the connection. A zero id fails as IdentityUnavailable.
	/// </summary>
	private static bool TryReadIdentityCore(
		ServerSession session,
		bool includeSnapshot,
		out ServerIdentitySnapshot? snapshot,
		out ulong steamId,
		out IdentityReadStatus status)
	{
		snapshot = null;
		steamId = 0;
		if (!HooksInstalled)
		{
			status = IdentityReadStatus.Unavailable;
			return false;
		}

		if (Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			status = IdentityReadStatus.WrongThread;
			return false;
		}

		try
		{
			if (!ServerWorld.IsServerActive)
			{
				status = IdentityReadStatus.NotServer;
				return false;
			}

			var connection = ResolveCurrent(session);
			if (connection is null)
			{
				status = HooksInstalled ? IdentityReadStatus.SessionUnavailable : IdentityReadStatus.Unavailable;
				return false;
			}

			var dedicated = GameServerManager.IsDedicatedServer;
			ulong? registeredSteamId = null;
			CSteamID registeredClient = default;
			if (GameServerManager.GetRegisteredClient(connection, ref registeredClient)
				&& registeredClient.m_SteamID != 0)
			{
				registeredSteamId = registeredClient.m_SteamID;
			}

			var gameSteamId = dedicated
				? registeredSteamId.GetValueOrDefault()
				: MultiplayerUtilities.GetSteamId(connection);
			if (gameSteamId == 0)
			{
				status = IdentityReadStatus.IdentityUnavailable;
				return false;
			}

			// ReadStoredRole runs even when no snapshot is wanted. A mismatched role record
			// therefore throws and makes both public readers return Failed.
			var roleStatus = ReadStoredRole(gameSteamId, out var storedRole);
			var joinName = includeSnapshot ? ReadJoinName(connection) : null;
			// Rechecked after the reads, so success is reported only while tracking is still on
			// and the session still current.
			if (!HooksInstalled || !session.IsCurrent)
			{
				status = HooksInstalled ? IdentityReadStatus.SessionUnavailable : IdentityReadStatus.Unavailable;
				return false;
			}

			if (includeSnapshot)
			{
				snapshot = new ServerIdentitySnapshot(
					session,
					gameSteamId,
					dedicated ? IdentitySource.DedicatedRegistration : IdentitySource.TransportEndpoint,
					registeredSteamId,
					roleStatus,
					storedRole,
					joinName);
			}

			steamId = gameSteamId;
			status = IdentityReadStatus.Success;
			return true;
		}
		catch (Exception error)
		{
			status = IdentityReadStatus.Failed;
			ReportIdentityReadFailure(error);
			return false;
		}
	}

	/// <summary>
	/// Unavailable means the role component or its data is gone, and Missing means no entry exists.
	/// Present returns the role cast from the stored value.
	/// </summary>
	private static RoleDataStatus ReadStoredRole(ulong steamId, out GameRole? role)
	{
		role = null;
		var roles = SingletonBehaviour<MultiplayerPlayerRoles>._instance;
		// !roles uses Unity's object truth test, which is false for a destroyed component even
		// when the managed wrapper still exists.
		if (roles is null || roles.WasCollected || !roles)
		{
			return RoleDataStatus.Unavailable;
		}

		var data = roles._playerRoleData;
		if (data is null || data.WasCollected)
		{
			return RoleDataStatus.Unavailable;
		}

		var hasEntry = data.TryGetData(steamId, out var playerData);
		if (!hasEntry)
		{
			return RoleDataStatus.Missing;
		}

		if (playerData is null || playerData.WasCollected || playerData._playerSteamId != steamId)
		{
			// The stored record must describe the identity we asked about: a mismatch is a broken
			// record, surfaced as an exception for the caller's own status handling below rather
			// than guessed past as "some other role".
			throw new InvalidOperationException("The role record no longer matches the requested identity.");
		}

		role = (GameRole)playerData._playerRole;
		return RoleDataStatus.Present;
	}

	/// <summary>
	/// Prefers the dedicated-server join token's player name, falling back to the coop token. The
	/// trimmed name must be non-empty, at most 128 UTF-8 bytes and plain display text, or null is
	/// returned.
	/// </summary>
	private static string? ReadJoinName(BoltConnection connection)
	{
		var connectToken = connection.ConnectToken;
		if (connectToken is null || connectToken.WasCollected)
		{
			return null;
		}

		var name = connectToken.TryCast<CoopJoinDedicatedServerToken>()?.PlayerName
			?? connectToken.TryCast<CoopConnectToken>()?.PlayerName;
		var trimmed = name?.Trim();
		if (string.IsNullOrEmpty(trimmed) || Encoding.UTF8.GetByteCount(trimmed) > 128)
		{
			return null;
		}

		return IsPlainDisplayText(trimmed) ? trimmed : null;
	}

	// Control, separator and format characters are rejected; a zero-width joiner or non-joiner
	// must sit between visible characters.
	internal static bool IsPlainDisplayText(string text)
	{
		for (var i = 0; i < text.Length; i++)
		{
			var c = text[i];
			// A valid surrogate pair is skipped as one unit; a lone surrogate falls through and is
			// rejected below.
			if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
			{
				i++;
				continue;
			}

			if (char.IsControl(c) || char.IsSurrogate(c))
			{
				return false;
			}

			if (c is '\u200C' or '\u200D')
			{
				if (i == 0 || i + 1 == text.Length || !IsVisible(text[i - 1]) || !IsVisible(text[i + 1]))
				{
					return false;
				}

				continue;
			}

			var category = char.GetUnicodeCategory(c);
			if (category is UnicodeCategory.LineSeparator
				or UnicodeCategory.ParagraphSeparator
				or UnicodeCategory.Format)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Surrogate halves count as visible because their category is Surrogate, not Format, so
	/// joiners inside emoji sequences are accepted.
	/// </summary>
	private static bool IsVisible(char c) => !char.IsWhiteSpace(c) && !char.IsControl(c)
		&& char.GetUnicodeCategory(c) != UnicodeCategory.Format;

	/// <summary>
	/// Logs only the first identity read failure. A failure while logging is swallowed, so the
	/// caller still gets the Failed status.
	/// </summary>
	private static void ReportIdentityReadFailure(Exception error)
	{
		if (Interlocked.Exchange(ref _reportedIdentityReadFailure, 1) != 0)
		{
			return;
		}

		try
		{
			RuntimeEntryPoint.LogSource?.LogWarning(
				"Server identity read failed (" + error.GetType().FullName
				+ "). Further identity read failures will not be logged.");
		}
		catch (Exception)
		{
			// The status result remains the caller-visible failure path.
		}
	}

	/// <summary>
	/// Reads a snapshot of a session's underlying transport connection (ping, byte
	/// rates, remote-frame sync) on its owning thread, after the same live session/connection
	/// revalidation as <see cref="TryReadIdentity"/>. Returns <see langword="false"/> and
	/// no snapshot if the session has closed or anything else invalidates it — not an
	/// exception, mirroring <see cref="TryReadIdentity"/>'s "observation, never a throw" contract.
	/// </summary>
	public static bool TryReadConnection(
		ServerSession session,
		out ConnectionSnapshot? snapshot,
		out ConnectionReadStatus status)
	{
		snapshot = null;
		if (!HooksInstalled)
		{
			status = ConnectionReadStatus.Unavailable;
			return false;
		}

		if (Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			status = ConnectionReadStatus.WrongThread;
			return false;
		}

		try
		{
			if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
			{
				status = ConnectionReadStatus.NotServer;
				return false;
			}

			var connection = ResolveCurrent(session);
			if (connection is null)
			{
				status = HooksInstalled ? ConnectionReadStatus.SessionUnavailable : ConnectionReadStatus.Unavailable;
				return false;
			}

			var udp = connection._udp;
			if (udp is null || udp.WasCollected)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			// All values are read before revalidation, so the snapshot is discarded if the
			// connection or transport changed meanwhile.
			var networkPingMs = udp.NetworkPing;
			var aliasedPingMs = udp.AliasedPing;
			var bytesPerSecondIn = connection.BitsPerSecondIn;
			var bytesPerSecondOut = connection.BitsPerSecondOut;
			var remoteFrameActual = connection._remoteFrameActual;
			var remoteFrameEstimated = connection._remoteFrameEstimated;
			var remoteFrameDiff = connection._remoteFrameDiff;
			var packetsReceived = connection._packetsReceived;
			var localServerFrame = BoltNetwork.frame;
			// Stopwatch timestamp, in Stopwatch ticks, marking when the values were captured.
			var readCompletedAt = Stopwatch.GetTimestamp();

			// A second ResolveCurrent confirms that the same native connection, ConnectionId and
			// transport object are still current after the reads.
			var currentConnection = ResolveCurrent(session);
			if (connection.WasCollected
				|| currentConnection is null
				|| currentConnection.WasCollected
				|| currentConnection.Pointer != connection.Pointer
				|| currentConnection.ConnectionId != session.ConnectionId)
			{
				status = HooksInstalled ? ConnectionReadStatus.SessionUnavailable : ConnectionReadStatus.Unavailable;
				return false;
			}

			var currentUdp = currentConnection._udp;
			if (udp.WasCollected || currentUdp is null || currentUdp.WasCollected || currentUdp.Pointer != udp.Pointer)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			snapshot = new ConnectionSnapshot(
				session,
				networkPingMs,
				aliasedPingMs,
				bytesPerSecondIn,
				bytesPerSecondOut,
				remoteFrameActual,
				remoteFrameEstimated,
				remoteFrameDiff,
				packetsReceived,
				localServerFrame,
				readCompletedAt);
			status = ConnectionReadStatus.Success;
			return true;
		}
		catch (Exception error)
		{
			status = ConnectionReadStatus.Failed;
			ReportConnectionReadFailure(error);
			return false;
		}
	}

	private static void ReportConnectionReadFailure(Exception error)
	{
		if (Interlocked.Exchange(ref _reportedConnectionReadFailure, 1) != 0)
		{
			return;
		}

		try
		{
			RuntimeEntryPoint.LogSource?.LogWarning(
				"Server connection read failed (" + error.GetType().FullName
				+ "). Further connection read failures will not be logged.");
		}
		catch (Exception)
		{
			// Read status remains the caller-visible failure path.
		}
	}

	/// <summary>
	/// Reads a remote-clock sample built from a fresh <see cref="ConnectionSnapshot"/>.
	/// </summary>
	public static bool TryReadRemoteClock(
		ServerSession session,
		out RemoteClockSample? sample,
		out ConnectionReadStatus status)
	{
		sample = null;
		if (!TryReadConnection(session, out var snapshot, out status))
		{
			return false;
		}

		// snapshot is non-null whenever TryReadConnection succeeds.
		sample = new RemoteClockSample(snapshot!);
		return true;
	}

	/// <summary>
	/// Reads the generic endpoint kind of this session's connection on its owning thread.
	/// Returns <see langword="false"/> and no snapshot when the session or its transport
	/// is no longer current.
	/// </summary>
	public static unsafe bool TryReadEndpoint(
		ServerSession session,
		out EndpointSnapshot? snapshot,
		out ConnectionReadStatus status)
	{
		snapshot = null;
		if (!HooksInstalled)
		{
			status = ConnectionReadStatus.Unavailable;
			return false;
		}

		if (Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			status = ConnectionReadStatus.WrongThread;
			return false;
		}

		try
		{
			if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
			{
				status = ConnectionReadStatus.NotServer;
				return false;
			}

			var connection = ResolveCurrent(session);
			if (connection is null)
			{
				status = HooksInstalled ? ConnectionReadStatus.SessionUnavailable : ConnectionReadStatus.Unavailable;
				return false;
			}

			var udp = connection._udp;
			if (udp is null || udp.WasCollected)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			var socket = udp.Socket;
			if (socket is null || socket.WasCollected)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			// Bolt's endpoint field is declared UdpPlatformSocket (abstract), so the actual variant
			// must be resolved before reading fields this library only knows about at runtime.
			var platformSocket = socket.PlatformSocket;
			if (platformSocket is null || platformSocket.WasCollected)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			var endPoint = udp.EndPoint;
			var steamId = endPoint.SteamId.Id;
			var kind = EndpointKind.Unknown;
			ulong? resolvedSteamId = null;
			string? ipEndpointAddressText = null;
			ushort? ipEndpointPort = null;

			// Compares the exact native class of the platform socket, so a subclass of either
			// known socket type falls to Unknown.
			var platformSocketClass = IL2CPP.il2cpp_object_get_class(platformSocket.Pointer);
			if (platformSocketClass == Il2CppClassPointerStore<SteamSocket>.NativeClassPtr)
			{
				kind = EndpointKind.SteamP2P;
				// For Steam P2P, the endpoint's Steam id is also the resolved id.
				resolvedSteamId = steamId;
			}
			else if (platformSocketClass == Il2CppClassPointerStore<DotNetSocket>.NativeClassPtr)
			{
				kind = EndpointKind.IPv4Udp;
				var packed = endPoint.Address.Packed;
				Span<byte> octets = stackalloc byte[4];
				octets[0] = (byte)(packed >> 24);
				octets[1] = (byte)(packed >> 16);
				octets[2] = (byte)(packed >> 8);
				octets[3] = (byte)packed;
				ipEndpointAddressText = new IPAddress(octets).ToString();
				ipEndpointPort = endPoint.Port;
			}

			// The whole chain of connection, transport, socket and platform socket is revalidated
			// by native pointer, and the endpoint Steam id rechecked, before the snapshot is
			// built.
			var currentConnection = ResolveCurrent(session);
			if (connection.WasCollected
				|| currentConnection is null
				|| currentConnection.WasCollected
				|| currentConnection.Pointer != connection.Pointer
				|| currentConnection.ConnectionId != session.ConnectionId)
			{
				status = HooksInstalled ? ConnectionReadStatus.SessionUnavailable : ConnectionReadStatus.Unavailable;
				return false;
			}

			var currentUdp = currentConnection._udp;
			if (udp.WasCollected || currentUdp is null || currentUdp.WasCollected || currentUdp.Pointer != udp.Pointer)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			var currentSocket = currentUdp.Socket;
			if (socket.WasCollected || currentSocket is null || currentSocket.WasCollected || currentSocket.Pointer != socket.Pointer)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			var currentPlatformSocket = currentSocket.PlatformSocket;
			if (platformSocket.WasCollected
				|| currentPlatformSocket is null
				|| currentPlatformSocket.WasCollected
				|| currentPlatformSocket.Pointer != platformSocket.Pointer
				|| currentUdp.EndPoint.SteamId.Id != steamId)
			{
				status = ConnectionReadStatus.TransportUnavailable;
				return false;
			}

			snapshot = new EndpointSnapshot(session, kind, steamId, resolvedSteamId, ipEndpointAddressText, ipEndpointPort);
			status = ConnectionReadStatus.Success;
			return true;
		}
		catch (Exception error)
		{
			status = ConnectionReadStatus.Failed;
			if (Interlocked.Exchange(ref _reportedEndpointReadFailure, 1) == 0)
			{
				try
				{
					RuntimeEntryPoint.LogSource?.LogWarning(
						"Server endpoint read failed (" + error.GetType().FullName
						+ "). Further endpoint failures will not be logged.");
				}
				catch (Exception)
				{
					// Failure status is already published to the caller.
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Captures this session's local client signals (enrollment and mod admission) in one
	/// owner-thread operation.
	/// </summary>
	public static bool TryReadClientSignals(
		ServerSession session,
		out ClientSignalsSnapshot? snapshot,
		out ConnectionReadStatus status)
	{
		snapshot = null;
		if (!HooksInstalled)
		{
			status = ConnectionReadStatus.Unavailable;
			return false;
		}

		if (Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			status = ConnectionReadStatus.WrongThread;
			return false;
		}

		if (session is null)
		{
			status = ConnectionReadStatus.SessionUnavailable;
			return false;
		}

		EnrollmentSnapshot? enrollment = null;
		ModAdmissionSnapshot? modAdmission = null;
		// A session that is no longer current still yields a successful snapshot, with enrollment
		// and mod admission both null. A failed read of either part also leaves that part null.
		if (session.IsCurrent)
		{
			if (ClientEnrollment.TryRead(session, out var readEnrollment) == EnrollmentReadStatus.Success)
			{
				enrollment = readEnrollment;
			}

			if (ModAdmission.TryRead(session, out var readMod) == ModAdmissionReadStatus.Success)
			{
				modAdmission = readMod;
			}
		}

		snapshot = ClientSignals.Capture(session, enrollment, modAdmission);
		status = ConnectionReadStatus.Success;
		return true;
	}

	/// <summary>Cheap monotonic change token for owner-thread controllers; zero when unsafe or no data exists.</summary>
	public static long ReadClientSignalsRevision(ServerSession session)
	{
		// Returns 0 rather than reading when the session is null, tracking is off, or the caller
		// is not the owner thread.
		if (session is null || !HooksInstalled || Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			return 0;
		}

		return ClientSignals.ReadRevision(session);
	}

	/// <summary>
	/// Writes a stored role through the game's role data after re-reading the live identity and
	/// comparing it with <paramref name="expected"/>. Must be called on the owning thread; never
	/// throws.
	/// </summary>
	public static RoleChangeResult SetStoredRole(
		ServerIdentitySnapshot? expected,
		GameRole role)
	{
		// observed and postUpdate are captured by Result, so every return reports whatever was
		// read up to that point.
		ServerIdentitySnapshot? observed = null;
		ServerIdentitySnapshot? postUpdate = null;
		var roleValueMutationEntered = false;

		RoleChangeResult Result(RoleChangeStatus status)
			=> new(status, role, observed, postUpdate);

		if (!HooksInstalled)
		{
			return Result(RoleChangeStatus.Unavailable);
		}

		if (Environment.CurrentManagedThreadId != _ownerThreadId)
		{
			return Result(RoleChangeStatus.WrongThread);
		}

		// A snapshot taken while role data was unavailable cannot serve as a precondition.
		if (expected is null || expected.RoleStatus == RoleDataStatus.Unavailable)
		{
			return Result(RoleChangeStatus.InvalidSnapshot);
		}

		if (!ServerRoles.IsWritableRole(role))
		{
			return Result(RoleChangeStatus.InvalidRole);
		}

		try
		{
			if (!TryReadIdentity(expected.Session, out observed, out var readStatus))
			{
				return Result(RoleChangeReadFailure(readStatus));
			}

			if (observed!.RoleStatus == RoleDataStatus.Unavailable)
			{
				return Result(RoleChangeStatus.RoleDataUnavailable);
			}

			// Compare-then-write: the fresh read must match the caller's snapshot in session, ids,
			// identity source, role status and stored role. Otherwise the caller has to reread and
			// retry.
			if (!SameRoleIdentity(expected, observed)
				|| expected.RoleStatus != observed.RoleStatus
				|| expected.StoredRole != observed.StoredRole)
			{
				return Result(RoleChangeStatus.PreconditionChanged);
			}

			// Writing the role that is already stored is skipped and reported as Unchanged.
			if (observed.RoleStatus == RoleDataStatus.Present && observed.StoredRole == role)
			{
				return Result(RoleChangeStatus.Unchanged);
			}

			var storeStatus = ServerRoles.GetWritableStore(out var roles, out _);
			if (storeStatus == StoredRoleReadStatus.NotServer)
			{
				return Result(RoleChangeStatus.NotServer);
			}

			if (storeStatus != StoredRoleReadStatus.Success)
			{
				return Result(RoleChangeStatus.RoleDataUnavailable);
			}

			// Set just before the write, so any exception from here on reports UpdateUncertain
			// instead of Failed.
			roleValueMutationEntered = true;
			roles.SetRoleValue(observed.GameSteamId, (global::Sons.Multiplayer.PlayerRoles)role);

			// Rereads after the write. Anything other than the same identity now holding the
			// requested role reports UpdateUncertain.
			if (!TryReadIdentity(expected.Session, out postUpdate, out _)
				|| !SameRoleIdentity(observed, postUpdate!)
				|| postUpdate!.RoleStatus != RoleDataStatus.Present
				|| postUpdate.StoredRole != role)
			{
				return Result(RoleChangeStatus.UpdateUncertain);
			}

			return Result(RoleChangeStatus.Updated);
		}
		catch (Exception error)
		{
			ReportRoleChangeFailure(error);
			return Result(roleValueMutationEntered ? RoleChangeStatus.UpdateUncertain : RoleChangeStatus.Failed);
		}
	}

	/// <summary>
	/// Failed and any status without its own case map to RoleChangeStatus.Failed.
	/// </summary>
	private static RoleChangeStatus RoleChangeReadFailure(IdentityReadStatus status) => status switch
	{
		IdentityReadStatus.Unavailable => RoleChangeStatus.Unavailable,
		IdentityReadStatus.WrongThread => RoleChangeStatus.WrongThread,
		IdentityReadStatus.NotServer => RoleChangeStatus.NotServer,
		IdentityReadStatus.SessionUnavailable => RoleChangeStatus.SessionUnavailable,
		IdentityReadStatus.IdentityUnavailable => RoleChangeStatus.IdentityUnavailable,
		_ => RoleChangeStatus.Failed,
	};

	/// <summary>
	/// Role status, stored role and join name are excluded, so only identity is compared.
	/// </summary>
	private static bool SameRoleIdentity(ServerIdentitySnapshot first, ServerIdentitySnapshot second) =>
		ReferenceEquals(first.Session, second.Session)
		&& first.GameSteamId == second.GameSteamId
		&& first.IdentitySource == second.IdentitySource
		&& first.RegisteredSteamId == second.RegisteredSteamId;

	private static void ReportRoleChangeFailure(Exception error)
	{
		if (Interlocked.Exchange(ref _reportedRoleChangeFailure, 1) != 0)
		{
			return;
		}

		try
		{
			RuntimeEntryPoint.LogSource?.LogWarning(
				"Server role change failed (" + error.GetType().FullName
				+ "). Further role change failures will not be logged.");
		}
		catch (Exception)
		{
			// The caller still receives the nonthrowing status result.
		}
	}

	// ---- types --------------------------------------------------------------------------------

	private enum EventKind
	{
		Opened,
		Closed,
		RegistrationChanged,
	}

	/// <summary>
	/// An event waiting in _pending for Tick to dispatch.
	/// </summary>
	private readonly record struct PendingEvent(EventKind Kind, ServerSession Session);
	/// <summary>
	/// One read of a Bolt client: native pointer, ConnectionId, and the registered Steam id or
	/// null.
	/// </summary>
	private readonly record struct Observation(nint Pointer, uint ConnectionId, ulong? RegisteredSteamId);
}
