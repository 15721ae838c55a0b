/*
 * Moves the player movement runtimes of an occupied golf cart from the original Bolt entity to its
 * replacement during a cart migration, or hands them back to the original on cancellation. The
 * outer runtime admits players, checking each occupied player against exactly one runtime and its
 * committed seat key. It then creates a single RuntimeHold, which holds the samplers and motors
 * and yields the authorities already on the original cart. The hold runs in a fixed order:
 * Acquire, then TryRebind, TryPrepareResume and TryResume, or else TryPrepareCancel and TryCancel,
 * and any failed commit quarantines it. CartPlayerCallbackSettlement records pending native exit
 * routines per cart, and every phase waits until none remains for the cart involved.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Ai.Vail;
using Sons.Events;
using Sons.Gameplay;
using UnityEngine;

namespace Dortelio.Sons
{
	public static partial class VehiclePreservation
	{
		public sealed partial class CartPlayerMigrationRuntime : ICartPlayerMigrationLifecycle
		{
			/// <summary>
			/// Asks every authority on the original cart whether it can step aside. Proxy and
			/// passenger authorities are checked through RequireCanYield, and handled notes that at
			/// least one exists. When a driver authority exists, the answer comes only from the
			/// first runtime seated in slot 0 of this cart with a server motor and a server bridge.
			/// If no such runtime is found, the result is false even when the proxy or passengers
			/// were handled. With no driver, the result is handled, so a cart with no authority
			/// gives false.
			/// </summary>
			internal bool CanYieldActiveAuthority(BoltEntity original)
			{
				Binding cart = new Binding(original);
				bool handled = false;
				CartPlayerProxyAuthority proxy = CartPlayerProxyAuthority.Find(cart.Cart);
				if (proxy != null) { proxy.RequireCanYield(_runtimes); handled = true; }
				foreach (CartPlayerPassengerAuthority passenger in CartPlayerPassengerAuthority.ForCart(cart.Cart)) { passenger.RequireCanYield(Find(passenger._player)); handled = true; }
				CartDriverAuthority driver = CartDriverAuthorityHooks.ForMigration(cart.Cart);
				if (driver == null) { return handled; }
				foreach (CartPlayerRuntime runtime in _runtimes)
				{
					// Skips passenger seats, runtimes anchored to another cart, client-side
					// runtimes and runtimes without a server motor.
					if (runtime.OriginalSeat.SeatIndex != 0 || runtime.OriginalSeat.AnchorNetworkId != cart.Id || runtime.ServerMovement == null || !(runtime.Bridge?.IsServer ?? false)) { continue; }
					return runtime.ServerMovement.CanYieldCartMigrationDriver(driver, runtime.Bridge, runtime.OriginalSeat, out _);
				}
				return false;
			}
			/// <summary>
			/// Reports Pending rather than failing outright, so the caller can ask again later. Any
			/// exception, including a failed check, becomes Pending, with its reason in detail.
			/// Admission is refused once a hold exists.
			/// </summary>
			public BoltMigrationAdmission ReadAdmission(BoltEntity original, IReadOnlyList<CartMigrationPlayer> players, out string detail)
			{
				try
				{
					RequirePhase();
					Require(_hold == null && Live(original) && original.isAttached, "This player provider is single-use.");
					CartPlayerCallbackSettlement.RequireSettled(new Binding(original).Cart);
					// The count check, the duplicate set and Find's uniqueness check give a
					// one-to-one match. For example, two players with distinct ids against two
					// runtimes must each find exactly one runtime, so no runtime is left over or
					// shared.
					Require(players.Count == _runtimes.Length, "Every occupied player needs one exact runtime.");
					var seen = new HashSet<ulong>();
					foreach (var player in players)
					{
						Require(seen.Add(player.PlayerNetworkId), "Duplicate occupied player.");
						var runtime = Find(player);
						RequireEndpoint(runtime, player, original.networkId.PackedValue);
						// No migration context exists yet at admission, so the boundary reader
						// gets null and the Admission stage.
						Require(_readBoundary(null, runtime, player, original, CartPlayerRuntimeBoundary.Admission, out detail), detail);
					}
					detail = "Exact occupied player runtimes and parent-owned native boundaries admitted.";
					return BoltMigrationAdmission.Ready;
				}
				catch (Exception exception)
				{
					detail = Failure("Occupied player runtime admission pending", exception);
					return BoltMigrationAdmission.Pending;
				}
			}
			/// <summary>
			/// The hold is stored before Acquire runs, so even a failed acquisition uses up this
			/// provider. After that, ReadAdmission and a second TryAcquire both reject, because
			/// _hold is no longer null.
			/// </summary>
			public bool TryAcquire(CartPlayerMigrationContext context, out ICartPlayerMigrationHold hold, out string detail)
			{
				hold = null;
				try
				{
					RequirePhase();
					Require(context != null && context.Plan.IsValid && _hold == null, "An exact unused occupied-cart plan is required.");
					_hold = new RuntimeHold(this, context);
					hold = _hold;
					_hold.Acquire();
					detail = "Existing player samplers held; original remote rigs remain owned by the cart occupant hold.";
					return true;
				}
				catch (Exception exception)
				{
					detail = Failure("Occupied player runtime acquisition unconfirmed", exception);
					return false;
				}
			}
			/// <summary>
			/// Scans every runtime instead of stopping at the first match, so that a second runtime
			/// with the same player id is detected.
			/// </summary>
			private CartPlayerRuntime Find(CartMigrationPlayer player)
			{
				CartPlayerRuntime found = null;
				foreach (var runtime in _runtimes)
				{
					if (runtime.PlayerNetworkId != player.PlayerNetworkId) { continue; }
					Require(found == null, "Duplicate player runtime binding.");
					found = runtime;
				}
				Require(found != null, "No exact current migrated-player runtime was supplied.");
				return found;
			}
			/// <summary>
			/// Shared precondition for every phase: it must run inside the busy vehicle operation,
			/// on the selected thread, without reentry and outside Unity's fixed physics step.
			/// </summary>
			private static void RequirePhase() => Require(_busy && OnSelectedThread() && !_reentered && !Time.inFixedTimeStep, "Player cart phases run inside the existing vehicle operation, outside native physics.");
			/// <summary>
			/// The retained seat key must match the player exactly: the anchor must be this cart's
			/// id and the seat index the player's slot. The mode byte must be 2 for slot 0 and 3
			/// for any other slot. The transition sequence is kept strictly between 0 and
			/// uint.MaxValue, so ReplacementKey's +1 cannot wrap. For example, 5 becomes 6, while
			/// MaxValue would become 0.
			/// </summary>
			private static void RequireEndpoint(CartPlayerRuntime runtime, CartMigrationPlayer player, ulong cartId)
			{
				PlayerClientMovement.NativeModeKey key = runtime.OriginalSeat;
				Require(runtime.PlayerPlan.IsValid && runtime.PlayerNetworkId == player.PlayerNetworkId && key.AnchorNetworkId == cartId &&
					key.SeatIndex == player.Slot && (byte)key.Mode == (player.Slot == 0 ? (byte)2 : (byte)3) &&
					key.TransitionSequence > 0 && key.TransitionSequence < uint.MaxValue, "The retained player plan and committed physical cart seat differ.");
				if (runtime.Bridge != null)
				{
					PlayerBridge bridge = runtime.Bridge;
					Require(bridge.Plan == runtime.PlayerPlan && bridge.NetworkId == runtime.PlayerNetworkId && bridge.IsGameplayActive && bridge.Peer.IsCurrent &&
						bridge.TryReadCurrentTarget(out var target) && SameEntity(target, player.Entity) && bridge.IsCommittedMovementMode(key) && bridge.CartMigrationBoundaryDrained, "The exact player bridge has an unfinished transition/physics boundary or changed identity.");
					// A server bridge must be on the host with no local action or source sampler
					// and with a server motor. A client bridge needs a local action and a source
					// sampler, and no server motor.
					Require(bridge.IsServer ? BoltNetwork.isServer && player.LocalAction == null && runtime.SourceMovement == null && runtime.ServerMovement != null :
						player.LocalAction != null && runtime.SourceMovement != null && runtime.ServerMovement == null, "The occupied player bridge must bind its existing source sampler or yielded server motor.");
				}
				else { Require(player.LocalAction == null && !BoltNetwork.isServer && runtime.SourceMovement == null && runtime.ServerMovement == null, "Only an authenticated remote observer can omit a player bridge."); }
			}
			/// <summary>
			/// Aggregate hold over all occupied players of one migration. The _prior fields hold
			/// the authorities on the original cart that were yielded during Acquire. Driver,
			/// _proxy and _passengers are the new authorities prepared for the replacement. The
			/// boolean flags gate which phase may run next.
			/// </summary>
			private sealed class RuntimeHold : ICartPlayerMigrationHold
			{
				private readonly CartPlayerMigrationRuntime _owner;
				private readonly List<(CartPlayerRuntime Runtime, CartMigrationPlayer Player)> _players = [];
				private readonly List<CartPlayerPassengerAuthority> _passengers = [];
				private readonly List<CartPlayerPassengerAuthority> _priorPassengers = [];
				private Binding _replacement;
				private BoltMigrationSession _session;
				private bool _acquired, _prepared, _cancelPrepared, _finished, _quarantined, _rebindAttempted;
				internal CartDriverAuthority Driver;
				private CartPlayerProxyAuthority _proxy, _priorProxy;
				public CartPlayerMigrationContext Context { get; }
				/// <summary>
				/// True if the hold itself or any authority it holds is quarantined, or if any held
				/// sampler or motor has been disposed.
				/// </summary>
				internal bool IsQuarantined => _quarantined || Driver?.IsQuarantined == true || _proxy?.IsQuarantined == true || _priorProxy?.IsQuarantined == true || _passengers.Any(passenger => passenger.IsQuarantined) || _priorPassengers.Any(passenger => passenger.IsQuarantined) || _players.Any(entry => entry.Runtime.SourceMovement?.IsDisposed == true || entry.Runtime.ServerMovement?.IsDisposed == true);
				internal RuntimeHold(CartPlayerMigrationRuntime owner, CartPlayerMigrationContext context) { _owner = owner; Context = context; }
				/// <summary>
				/// Validates each player and holds its source sampler or server motor first. Only
				/// then does it yield the proxy and passenger authorities already on the original
				/// cart. _acquired is set after all of that, and RequireHeld then re-checks the
				/// whole state.
				/// </summary>
				internal void Acquire()
				{
					RequirePhase();
					Require(Context.Players.Count == _owner._runtimes.Length, "Player runtime count changed.");
					foreach (var player in Context.Players)
					{
						var runtime = _owner.Find(player);
						RequireEndpoint(runtime, player, Context.Plan.OldNetworkId);
						CartOccupantWriterHooks.RequirePlayerRuntimeHeld(player);
						Require(_owner._readBoundary(Context, runtime, player, Context.OriginalCart, CartPlayerRuntimeBoundary.Held, out var boundary), boundary);
						_players.Add((runtime, player));
						if (runtime.SourceMovement != null) { Require(runtime.SourceMovement.TryHoldCartMigration(Context, player, runtime.Bridge, runtime.OriginalSeat, out var sourceFailure), sourceFailure); }
						if (runtime.ServerMovement != null) { Require(runtime.ServerMovement.TryHoldCartMigration(Context, runtime.Bridge, runtime.OriginalSeat, out var serverFailure), serverFailure); }
					}
					Binding cart = new(Context.OriginalCart);
					_priorProxy = CartPlayerProxyAuthority.Find(cart.Cart);
					_priorProxy?.Yield(Context, _owner._runtimes);
					foreach (var passenger in CartPlayerPassengerAuthority.ForCart(cart.Cart)) { _priorPassengers.Add(passenger); passenger.Yield(Context, _owner.Find(passenger._player)); }
					_acquired = true;
					RequireHeld();
				}
				/// <summary>
				/// Re-validates the live hold. The boundary is read against the replacement once
				/// one is bound, and against the original cart before that. A bound replacement
				/// must also have no pending native exit routine.
				/// </summary>
				private void RequireHeld()
				{
					RequirePhase();
					Require(_acquired && !_finished && !_quarantined, "The occupied player hold is not active.");
					_priorProxy?.RequireYielded(Context, false);
					foreach (var passenger in _priorPassengers) { passenger.RequireYielded(Context, false); }
					foreach (var entry in _players)
					{
						var runtime = entry.Runtime;
						CartOccupantWriterHooks.RequirePlayerRuntimeHeld(entry.Player);
						Require(runtime.Bridge == null || (runtime.Bridge.IsCommittedMovementMode(runtime.OriginalSeat) && runtime.Bridge.CartMigrationBoundaryDrained), "The held player movement key or boundary changed.");
						// _replacement is only set by TryRebind, so before a rebind the original
						// cart is the boundary target.
						Require(_owner._readBoundary(Context, runtime, entry.Player, _replacement?.Entity ?? Context.OriginalCart, CartPlayerRuntimeBoundary.Held, out var boundary), boundary);
						if (runtime.SourceMovement != null) { Require(runtime.SourceMovement.IsCartMigrationHeld(Context), "The source sampler hold was lost."); }
						if (runtime.ServerMovement != null) { Require(runtime.ServerMovement.IsCartMigrationHeld(Context), "The yielded server motor hold was lost."); }
					}
					if (_replacement != null) { CartPlayerCallbackSettlement.RequireSettled(_replacement.Cart); }
				}
				public bool TryValidateHeld(out string detail) { try { RequireHeld(); detail = "Exact occupied player hold remains current."; return true; } catch (Exception exception) { detail = Failure("Occupied player hold rejected", exception); return false; } }
				/// <summary>
				/// The attempt flag is set before any check, so a failed rebind cannot be retried
				/// and also rules out cancellation. Any failure here quarantines the whole hold.
				/// </summary>
				public bool TryRebind(BoltEntity replacement, out string detail)
				{
					try
					{
						RequireHeld(); Require(!_rebindAttempted, "Player replacement preparation is single-use."); _rebindAttempted = true;
						_replacement = new Binding(replacement); _session = _owner._readSession();
						// The session read from the owner must carry this hold's exact plan and
						// role before anything is bound to it.
						Require(_session?.Snapshot?.Plan == Context.Plan && _session.Role == Context.Role, "The current cart session must match this exact prepared plan and role.");
						// The replacement needs a new network id and the planned prefab. It must
						// be owned locally exactly when this side is the Destination role.
						Require(_replacement.Id != Context.Plan.OldNetworkId && _replacement.Prefab == Context.Plan.PrefabId && replacement.isOwner == (Context.Role == BoltMigrationRole.Destination), "The physical replacement does not match this cart plan and role.");
						CartPlayerCallbackSettlement.RequireSettled(_replacement.Cart);
						foreach (var entry in _players)
						{
							var runtime = entry.Runtime;
							var player = entry.Player;
							// The replacement's connected slot must still hold the same seat
							// network id recorded for this player.
							Require(_replacement.CartState.ConnectedSlots.GetValueNetworkId(player.Slot).PackedValue == player.SeatNetworkId, "The replacement physical seat changed its retained player/ghost.");
							PlayerClientMovement.NativeModeKey key = ReplacementKey(runtime);
							if (runtime.SourceMovement != null) { Require(runtime.SourceMovement.TryPrepareCartMigrationRebind(Context, key, _replacement.Cart, out detail), detail); }
							// On the server, the driver in slot 0 gets a driver authority plus
							// migrated input, and server-side passengers each get a passenger
							// authority. A side that does not own the replacement builds one proxy
							// over all players.
							if (player.Slot == 0 && runtime.Bridge?.IsServer == true)
							{
								Require(TryPrepareServerCartDriverAuthority(replacement, player.Entity, runtime.Bridge.Peer, out Driver, out detail), detail);
								Require(TryPrepareMigratedServerCartDriverInput(Driver, runtime.Bridge, Context.Plan, runtime.OriginalSeat, key, out detail), detail);
							}
							else if (runtime.Bridge?.IsServer == true) { _passengers.Add(new(_replacement, player, runtime.Bridge, key)); }
						}
						if (!replacement.isOwner) { _proxy = new(_replacement, Context.Players); }
						RequireHeld(); detail = "Exact retained seat samplers and server/proxy authority prepared without native entry replay."; return true;
					}
					catch (Exception exception) { Quarantine(); detail = Failure("Player cart rebind unconfirmed", exception); return false; }
				}
				/// <summary>
				/// Keeps every field of the original seat key except two: the anchor becomes the
				/// replacement id and the sequence goes up by one. For example, a key on the old id
				/// with sequence 5 becomes the replacement id with sequence 6.
				/// </summary>
				private PlayerClientMovement.NativeModeKey ReplacementKey(CartPlayerRuntime runtime) { var key = runtime.OriginalSeat with { AnchorNetworkId = _replacement.Id, TransitionSequence = runtime.OriginalSeat.TransitionSequence + 1 }; return key; }
				/// <summary>
				/// Has no quarantine on failure, so this step can be retried. The prior authorities
				/// must now report themselves yielded in the later state, and each bridge's
				/// prepared key must equal ReplacementKey.
				/// </summary>
				public bool TryPrepareResume(out string detail)
				{
					try
					{
						RequireHeld(); Require(_replacement != null, "No player cart replacement was bound."); RequireSession();
						_priorProxy?.RequireYielded(Context, true);
						foreach (var passenger in _priorPassengers) { passenger.RequireYielded(Context, true); }
						foreach (var entry in _players)
						{
							Require(_owner._readBoundary(Context, entry.Runtime, entry.Player, _replacement.Entity, CartPlayerRuntimeBoundary.Repaired, out detail), detail);
							if (entry.Runtime.SourceMovement != null) { Require(entry.Runtime.SourceMovement.IsCartMigrationPrepared(Context), "Source seat binding is not prepared."); }
							if (entry.Runtime.ServerMovement != null) { Require(entry.Runtime.ServerMovement.IsCartMigrationPrepared(Context), "The retained server motor or old driver retirement is not prepared."); }
							if (entry.Runtime.Bridge != null) { Require(entry.Runtime.Bridge.TryPrepareCartMigrationRebind(_session, Context, entry.Runtime.OriginalSeat, out var prepared, out detail), detail); Require(prepared == ReplacementKey(entry.Runtime), "The repaired session produced a different seat key."); }
						}
						if (Driver != null) { Require(TryValidatePreparedServerCartDriverAuthority(Driver, out detail), detail); }
						_proxy?.RequirePrepared(); foreach (var passenger in _passengers) { passenger.RequirePrepared(); }
						_prepared = true; detail = "All exact local domains prepared; authenticated peer repair receipt checked."; return true;
					}
					catch (Exception exception) { detail = Failure("Player cart release pending", exception); return false; }
				}
				/// <summary>
				/// Commit order matters. Bridge keys are committed first, then the prior
				/// authorities are retired. Next the driver, proxy and passengers are activated,
				/// and only then are the motors and samplers resumed on the new key.
				/// </summary>
				public bool TryResume(out string detail)
				{
					try
					{
						RequirePhase(); RequireSession();
						// Stock writers must already be gone, meaning no occupants are registered
						// and no writer hold remains on the replacement.
						Require(_prepared && !_finished && !_quarantined && _replacement.Matches() && OccupantsFor(_replacement.Cart) == null && !CartWriterHooks.IsHeld(_replacement.Cart), "Stock cart/occupant writers must release synchronously before player activation.");
						foreach (var entry in _players)
						{
							var runtime = entry.Runtime; PlayerClientMovement.NativeModeKey key = ReplacementKey(runtime);
							if (runtime.Bridge != null) { Require(runtime.Bridge.TryCommitCartMigrationRebind(_session, Context, runtime.OriginalSeat, out var committed, out detail), detail); Require(committed == key, "The cart session committed a different physical seat."); }
							Require(runtime.Bridge == null || runtime.Bridge.IsCommittedMovementMode(key), "Authenticated same-mode rebind did not select this exact replacement seat.");
						}
						_priorProxy?.Retire(Context); foreach (var passenger in _priorPassengers) { passenger.Retire(Context); }
						if (Driver != null) { Require(TryActivatePreparedServerCartDriverAuthority(Driver, out detail), detail); }
						_proxy?.Activate(); foreach (var passenger in _passengers) { passenger.Activate(); }
						foreach (var entry in _players)
						{
							var runtime = entry.Runtime; PlayerClientMovement.NativeModeKey key = ReplacementKey(runtime);
							// Only the slot 0 runtime receives the prepared driver authority when
							// resuming. Other seats pass null.
							if (runtime.ServerMovement != null) { Require(runtime.ServerMovement.TryResumeCartMigration(Context, key, entry.Player.Slot == 0 ? Driver : null, out var serverFailure), serverFailure); }
							if (runtime.SourceMovement != null) { Require(runtime.SourceMovement.TryResumeCartMigration(Context, out var sourceFailure), sourceFailure); }
						}
						_finished = true; detail = "Original player runtimes resumed on the authenticated replacement cart; ingress remains parent-owned."; return true;
					}
					catch (Exception exception) { Quarantine(); detail = Failure("Player cart activation unconfirmed", exception); return false; }
				}
				/// <summary>
				/// Cancellation is only possible before any rebind attempt. The original must still
				/// be live and attached, and still carry the plan's old network id.
				/// </summary>
				public bool TryPrepareCancel(out string detail)
				{
					try
					{
						RequirePhase(); Require(!_finished && !_quarantined && !_rebindAttempted && Live(Context.OriginalCart) && Context.OriginalCart.isAttached && Context.OriginalCart.networkId.PackedValue == Context.Plan.OldNetworkId, "Only the intact original can cancel before replacement preparation.");
						foreach (var entry in _players) { Require(_owner._readBoundary(Context, entry.Runtime, entry.Player, Context.OriginalCart, CartPlayerRuntimeBoundary.Cancel, out detail), detail); Require(entry.Runtime.Bridge == null || entry.Runtime.Bridge.IsCommittedMovementMode(entry.Runtime.OriginalSeat), "Original player key changed before cancellation."); }
						_cancelPrepared = true; detail = "Intact original player runtime cancellation prepared."; return true;
					}
					catch (Exception exception) { detail = Failure("Player cart cancellation rejected", exception); return false; }
				}
				/// <summary>
				/// Undoes Acquire: it releases each sampler and motor hold, then ends the yields of
				/// the prior proxy and passengers.
				/// </summary>
				public bool TryCancel(out string detail)
				{
					try
					{
						RequirePhase(); Require(_cancelPrepared && !_finished && !_quarantined, "Cancellation is not prepared.");
						foreach (var entry in _players) { if (entry.Runtime.SourceMovement != null) { Require(entry.Runtime.SourceMovement.TryCancelCartMigration(Context, out detail), detail); } if (entry.Runtime.ServerMovement != null) { Require(entry.Runtime.ServerMovement.TryCancelCartMigration(Context, out detail), detail); } }
						_priorProxy?.CancelYield(Context); foreach (var passenger in _priorPassengers) { passenger.CancelYield(Context); }
						_finished = true; detail = "Original sampler and yielded server motor retained without seat replay."; return true;
					}
					catch (Exception exception) { Quarantine(); detail = Failure("Player cart cancellation unconfirmed", exception); return false; }
				}
				/// <summary>
				/// The flag is set first so that every later phase check fails. Each part is then
				/// quarantined on its own, and exceptions are swallowed so one failure does not
				/// skip the rest.
				/// </summary>
				public void Quarantine()
				{
					_quarantined = true; try { Driver?.Quarantine("Occupied cart aggregate failed."); } catch (Exception) { }
					try { _proxy?.Quarantine(); } catch (Exception) { }
					try { _priorProxy?.Quarantine(); } catch (Exception) { }
					foreach (var passenger in _priorPassengers) { try { passenger.Quarantine(); } catch (Exception) { } }
					foreach (var passenger in _passengers) { try { passenger.Quarantine(); } catch (Exception) { } }
					foreach (var entry in _players) { try { entry.Runtime.SourceMovement?.QuarantineCartMigration(Context); } catch (Exception) { } try { entry.Runtime.ServerMovement?.QuarantineCartMigration(Context); } catch (Exception) { } }
				}
				/// <summary>
				/// The session must be the very same object the owner reads now, compared by
				/// reference. It must still carry this plan and role, and its new network id must
				/// equal the bound replacement's id.
				/// </summary>
				private void RequireSession() => Require(_session != null && (object)_owner._readSession() == _session && _session.Snapshot?.Plan == Context.Plan && _session.Role == Context.Role && _session.NewNetworkId == _replacement.Id, "The authenticated cart session or replacement identity changed.");
			}
		}
		private static partial class CartPlayerCallbackSettlement
		{
			/// <summary>
			/// Holds the first failure message only, because of ??=. Once it is set, RequireSettled
			/// fails for every cart.
			/// </summary>
			private static string _failure;
			/// <summary>
			/// Records a native delayed rotation-fix routine, keyed by its pointer, so that later
			/// phases can wait for it. Errors are not thrown to the native caller; they are kept in
			/// _failure.
			/// </summary>
			internal static void Observe(GolfCartController cart, Transform target, Il2CppSystem.Collections.IEnumerator routine)
			{
				try
				{
					Require(OnSelectedThread(), "Cart continuation factory left the selected thread.");
					var delayed = routine?.TryCast<GolfCartController._DelayedFixPlayerProxyRotation_d__270>();
					Require(Live(cart) && (target == null || Live(target)) && delayed != null && delayed.__4__this?.Pointer == cart.Pointer && delayed.targetTransform?.Pointer == target?.Pointer,
						"The original cart continuation did not retain its exact native owner and target.");
					// At most 64 routines can be tracked at once, and a routine pointer that is
					// already recorded is rejected.
					Require(PendingExits.Count < 64 && !PendingExits.ContainsKey(delayed.Pointer), "Native cart continuation tracking is full or a factory repeated an existing routine.");
					var passenger = CartPlayerPassengerAuthority.ObserveExit(cart, target, delayed);
					// A routine counts as a passenger exit when a passenger authority claims it,
					// or when the cart's proxy owns the target's passenger projection.
					PendingExits.Add(delayed.Pointer, new Pending(cart, target, delayed) { Passenger = passenger, IsPassenger = passenger != null || (target != null && CartPlayerProxyAuthority.Find(cart)?.OwnsPassengerProjection(target) == true) });
				}
				catch (Exception exception) { _failure ??= exception.Message; }
			}
			/// <summary>
			/// Returns false off the selected thread, for a null routine, or for a routine that was
			/// never recorded.
			/// </summary>
			internal static bool IsPassengerExit(GolfCartController._DelayedFixPlayerProxyRotation_d__270 routine) => OnSelectedThread() && routine != null && PendingExits.TryGetValue(routine.Pointer, out var pending) && pending.IsPassenger;
			/// <summary>
			/// Fails while any recorded routine still belongs to this cart, compared by native
			/// pointer. The message is that routine's own failure when it has one.
			/// </summary>
			internal static void RequireSettled(GolfCartController cart)
			{
				Require(OnSelectedThread() && _failure == null, _failure ?? "Cart callback settlement requires its selected thread.");
				foreach (var pending in PendingExits.Values) { Require(pending.Cart.Pointer != cart.Pointer, pending.Failure ?? "Wait for the original native driver-disconnect continuation to finish."); }
			}
		}
	}
}
