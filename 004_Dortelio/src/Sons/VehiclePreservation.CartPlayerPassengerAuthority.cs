/*
 * Controls a golf cart's native passenger handling for server-owned passenger seats.
 * CartPlayerPassengerAuthority instances sit in a copy-on-write static registry, `_active`, which
 * Before/After hooks around cart methods match by native pointer. Before runs Begin ahead of the
 * cart's LastUpdate to pick the newest seat input. After runs Complete to commit that input and
 * publish a cart-local motion state. Any failure quarantines the authority and makes the cart body
 * kinematic. CartPlayerCallbackSettlement gates the cart's delayed proxy-rotation coroutine the
 * same way, and an authority must be activated before registration and can be yielded to a
 * migration, then retired or restored.
 */
using static Dortelio.Sons.VehiclePreservation;

namespace Dortelio.Sons;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Crest;
using BepInEx.Unity.IL2CPP.Utils;
using SonsSdk;
using Endnight.Extensions;
using global::Sons.Ai.Vail;
using global::Sons.Animation.Mae;
using global::Sons.Atmosphere;
using global::Sons.Construction;
using global::Sons.Environment;
using global::Sons.Events;
using global::Sons.Gameplay;
using global::Sons.Gameplay.GameSetup;
using global::Sons.Gui;
using global::Sons.Input;
using global::Sons.Interfaces;
using global::Sons.Multiplayer;
using global::Sons.Physics;
using global::Sons.Save;
using global::Sons.Settings;
using global::Sons.Weapon;
using global::Sons.Wind;
using PathologicalGames;
using RedLoader;
using SonsSdk.Attributes;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
public static partial class VehiclePreservation {
private static partial class CartPlayerCallbackSettlement {
/// <summary>
/// Keyed by the native pointer of the coroutine instance, so the lookup works across managed
/// wrappers of the same routine.
/// </summary>
private static readonly Dictionary<nint, Pending> PendingExits = new();

/// <summary>
/// Failure keeps the first failure message; once it is set, Before refuses every later step of this
/// routine.
/// </summary>
private sealed record Pending(GolfCartController Cart, Transform? Target, GolfCartController._DelayedFixPlayerProxyRotation_d__270 Routine) {
internal string? Failure;
internal CartPlayerPassengerAuthority? Passenger;
internal bool IsPassenger;
}

/// <summary>
/// Returning false asks the hook not to run this native coroutine step. Routines without an entry
/// pass through untouched. A recorded one runs only if its cart and target are still live and are
/// the same native objects, the passenger accepts it, and no stock writer hold or occupant claim is
/// active on the cart.
/// </summary>
internal static bool Before(GolfCartController._DelayedFixPlayerProxyRotation_d__270 routine) {
if (!OnSelectedThread()) { if (_failure == null) _failure = "Cart continuation moved off its selected thread."; return false; }
if (!PendingExits.TryGetValue(routine.Pointer, out var pending)) return true;
if (pending.Failure != null) return false;
// A null recorded target needs the routine's target to be null too, because both pointer lookups
// then yield null.
if (!Live(pending.Cart) || pending.Target != null && !Live(pending.Target) || routine.__4__this?.Pointer != pending.Cart.Pointer || routine.targetTransform?.Pointer != pending.Target?.Pointer) {
pending.Failure = "Native cart continuation owner/target changed.";
pending.Passenger?.Quarantine();
return false;
}
// A throw from the passenger's check is kept as this entry's failure instead of escaping into the
// native coroutine driver.
try { pending.Passenger?.RequireContinuation(routine); }
catch (Exception exception) { pending.Failure = exception.Message; pending.Passenger?.Quarantine(); return false; }
return !CartWriterHooks.IsHeld(pending.Cart) && OccupantsFor(pending.Cart) == null;
}

/// <summary>
/// The entry is dropped only when a step ran, reported no further steps and raised no error. A
/// skipped or failed step leaves it in place, so later Before calls keep refusing or checking it.
/// </summary>
internal static void After(GolfCartController._DelayedFixPlayerProxyRotation_d__270 routine, bool ran, bool more, Exception? error) {
if (!OnSelectedThread()) { if (_failure == null) _failure = "Cart continuation completion left its thread."; return; }
if (!PendingExits.TryGetValue(routine.Pointer, out var pending)) return;
pending.Passenger?.CompleteContinuation(ran, more, error);
// `??=` keeps any earlier failure message rather than replacing it with the native error.
if (error != null) pending.Failure ??= "Original native cart continuation failed: " + error.Message;
else if (ran && !more) PendingExits.Remove(routine.Pointer);
}
}
private sealed partial class CartPlayerPassengerAuthority {
private readonly Binding _binding;
internal readonly CartMigrationPlayer _player;
private readonly PlayerBridge _bridge;
private readonly PlayerClientMovement.NativeModeKey _key;
private PlayerClientMovement.NativeInput _selected;
private PlayerClientMovement.NativeState _pending;
/// <summary>
/// Sequence of the last input committed as simulated. Begin accepts only inputs newer than this, so
/// a repeated ticket is never simulated twice.
/// </summary>
private uint _simulated;
private bool _started;
private bool _inside;
internal bool IsQuarantined => _quarantined;
/// <summary>
/// Time.frameCount of the last Begin. Starting at -1 lets the first LastUpdate through, and
/// CancelYield resets it for the same reason.
/// </summary>
private int _frame = -1;
private bool _quarantined;
private CartPlayerMigrationContext? _migrationYield;
internal bool _exitRequested, _exitDispatchCompleted, _exitComplete;
internal PlayerModeTransitionProposal? _exitProposal;
private GolfCartConnectSlotEvent? _exitEvent;
private GolfCartController._DelayedFixPlayerProxyRotation_d__270? _exitRoutine;
private bool _exitDispatchEntered, _retired;

internal CartPlayerPassengerAuthority(Binding binding, CartMigrationPlayer player, PlayerBridge bridge, PlayerClientMovement.NativeModeKey key) {
_binding = binding; _player = player; _bridge = bridge; _key = key; RequireIdentity(false);
}

/// <summary>
/// Checks that the server passenger, its seat slot (1 through 3 only), the cart's external
/// transform for that slot and the bridge all still refer to one another. With committed set, it
/// also requires the bridge to have committed this seat's movement mode.
/// </summary>
private void RequireIdentity(bool committed) {
Require(OnSelectedThread() && !_quarantined && _binding.Matches() && _binding.Entity.isOwner && 
_player.Slot is >= 1 and <= 3 && _player.DriverGhost == null && _player.LocalAction == null &&
_bridge.IsServer && _bridge.IsGameplayActive && _bridge.Peer.IsCurrent && _bridge.NetworkId == _player.PlayerNetworkId &&
_bridge.TryReadCurrentTarget(out var current) && SameEntity(current, _player.Entity) &&
_binding.CartState.ConnectedSlots.GetValueNetworkId(_player.Slot).PackedValue == _player.PlayerNetworkId &&
Live(_player.Projection) && _binding.Cart._externalEntityTransforms[_player.Slot]?.Pointer == _player.Projection!.Pointer &&
(!committed || _bridge.IsCommittedMovementMode(_key)),
"The exact server passenger, physical seat, native projection or bridge changed.");
}

internal void RequirePrepared() {
CartPassengerExitHooks.Arm();
// CartPassengerExitHooks.Arm runs even if this check throws.
Require(!_started && _bridge.CartMigrationBoundaryDrained, "Passenger activation was attempted or has pending native input.");
RequireIdentity(false);
}

internal void Activate() {
RequirePrepared(); RequireIdentity(true);
// Registration happens last, so a failed check leaves the registry untouched and `_started` false.
Require(!CartWriterHooks.IsHeld(_binding.Cart) && OccupantsFor(_binding.Cart) == null, "Stock cart holds must release before passenger acknowledgement starts.");
Register(); _started = true;
}

/// <summary>
/// Copy-on-write: a new array is built and published with Volatile.Write, so readers iterating the
/// old array never see a partial change. The registry holds at most 192 entries and one authority
/// per bridge.
/// </summary>
private void Register() {
var active = Volatile.Read(ref _active);
Require(active.Length < 192, "The bounded passenger authority registry is full.");
foreach (var existing in active) Require(!ReferenceEquals(existing._bridge, _bridge), "The passenger bridge already has a seat authority.");
var copy = new CartPlayerPassengerAuthority[active.Length + 1];
Array.Copy(active, copy, active.Length);
copy[copy.Length - 1] = this;
Volatile.Write(ref _active, copy);
}

private void Unregister() {
var active = Volatile.Read(ref _active);
var index = Array.IndexOf(active, this);
Require(index >= 0, "The exact passenger authority registration was lost.");
// For example, with four entries and index 1, entry 0 is copied first and then entries 2 and 3
// shift into slots 1 and 2.
var copy = new CartPlayerPassengerAuthority[active.Length - 1];
Array.Copy(active, 0, copy, 0, index);
Array.Copy(active, index + 1, copy, index, copy.Length - index);
Volatile.Write(ref _active, copy);
}

internal static CartPlayerPassengerAuthority[] ForCart(Component cart) => Array.FindAll(Volatile.Read(ref _active), authority => ReferenceEquals(authority._binding.Cart, cart));

internal void RequireCanYield(CartPlayerRuntime? runtime) {
RequireIdentity(true);
// Migration may take over only when nothing is in flight: no projection under way, no selected
// input, no unsent motion state and no exit. The migration runtime must also have yielded exactly
// this seat's native mode.
Require(_started && !_retired && _migrationYield == null && !_inside && !_exitRequested && _selected.Input.Sequence == 0 && _pending.Motion.Sequence == 0 && runtime != null && ReferenceEquals(runtime.Bridge, _bridge) &&
runtime.OriginalSeat == _key && runtime.ServerMovement?.YieldedNativeMode == _key && runtime.ServerMovement.IsActive &&
_bridge.CartMigrationBoundaryDrained && Find(_bridge) == this,
"The exact passenger projection, input publication and native exit must drain before migration.");
CartPlayerCallbackSettlement.RequireSettled(_binding.Cart);
}

internal void Yield(CartPlayerMigrationContext context, CartPlayerRuntime runtime) {
RequireCanYield(runtime);
Require(context.Plan.OldNetworkId == _binding.Id, "Passenger yield changed its cart plan.");
// Removing the authority from the registry stops the LastUpdate hooks from driving this seat while
// the migration owns it.
_migrationYield = context; Unregister();
}

/// <summary>
/// With retiring set, the cart entity must also be gone or detached before the yield can end in
/// retirement.
/// </summary>
internal void RequireYielded(CartPlayerMigrationContext context, bool retiring) => Require(OnSelectedThread() && !_quarantined && !_retired && ReferenceEquals(_migrationYield, context) &&
    Find(_bridge) == null && !_inside && !_exitRequested && _selected.Input.Sequence == 0 && _pending.Motion.Sequence == 0 &&
    (!retiring || !Live(_binding.Entity) || !_binding.Entity.isAttached),
    "The original passenger policy must remain yielded until its exact cart retires.");

internal void Retire(CartPlayerMigrationContext context) {
RequireYielded(context, true);
_retired = true;
_migrationYield = null;
}

internal void CancelYield(CartPlayerMigrationContext context) {
RequireYielded(context, false);
RequireIdentity(true);
Require(_bridge.CartMigrationBoundaryDrained && !CartWriterHooks.IsHeld(_binding.Cart) && OccupantsFor(_binding.Cart) == null,
"Restore the original stock occupant writers before its passenger route.");
// The frame is reset so Begin runs again on the next LastUpdate instead of being skipped as
// already seen this frame.
Register(); _frame = -1; _migrationYield = null;
}

/// <summary>
/// Does nothing after retirement. Otherwise the quarantine flag is permanent: Begin returns at
/// once, and Before then refuses the cart's LastUpdate.
/// </summary>
internal void Quarantine() {
if (_retired) return;
_quarantined = true;
if (OnSelectedThread() && Live(_binding.Body)) {
// A yielded authority is registered again so the hooks can find it and keep blocking the cart, but
// only while no stock writer holds the cart and no other authority holds the bridge.
if (_migrationYield != null && !CartWriterHooks.IsHeld(_binding.Cart) && Find(_bridge) == null) Register();
_binding.Body.isKinematic = true;
}
}

internal static bool IsAcquired(Component? component) {
foreach (var authority in Volatile.Read(ref _active)) if (component?.Pointer == authority._binding.Cart.Pointer) return true;
return false;
}

/// <summary>
/// Runs at most once per frame. It retries any motion state still unsent after a full window, then
/// takes the bridge's next input only if both peek and read return a sequence newer than the last
/// simulated one.
/// </summary>
private void Begin() {
if (_quarantined) return;
if (_exitRequested) { RequireExiting(); return; }
RequireIdentity(true); Require(!_inside, "Reentrant native passenger projection.");
if (_frame == Time.frameCount) return;
_frame = Time.frameCount; _inside = true; Publish();
if (_bridge.TryPeekCurrentNativeInput(out var next) && next.Input.Sequence > _simulated && _bridge.TryReadCurrentNativeInput(out var selected) && selected.Input.Sequence > _simulated) {
Require(selected.Key == _key, "Passenger input selected a different physical seat."); _selected = selected;
}
}

/// <summary>
/// After a successful LastUpdate, this commits the selected input ticket and records it as
/// simulated. Only when the seat has settled does it build the next motion state, with sequence
/// LastSentStateSequence + 1, the projection's position and rotation relative to the cart, and zero
/// velocity.
/// </summary>
private void Complete(bool ran, Exception? error) {
if (!_inside) return; _inside = false;
if (_quarantined || !ran || error != null) { Quarantine(); return; }
RequireIdentity(true);
if (_selected.Input.Sequence == 0) return;
var selected = _selected;
Require(_bridge.TryCommitSimulatedNativeInput(_key, selected.Input.Sequence), "Completed native passenger projection lost its selected input ticket.");
_simulated = selected.Input.Sequence; _selected = default; _pending = default;
if (!selected.SeatSettled) return;
// Blocks the +1 from wrapping to zero, because a zero sequence means no pending state to Publish.
var sequence = _bridge.LastSentStateSequence; Require(sequence != uint.MaxValue, "Passenger state sequence exhausted.");
var cart = _binding.Entity.transform;
var local = new PlayerMotionState(_bridge.Plan.Id, _bridge.Plan.Generation, _player.PlayerNetworkId, sequence + 1, selected.Input.Sequence,
    cart.InverseTransformPoint(_player.Projection!.position), Quaternion.Inverse(cart.rotation) * _player.Projection.rotation, Vector3.zero, PlayerMotionFlags.None) { MovementTransitionSequence = _key.TransitionSequence };
_pending = new(_key, local); Publish();
}

private void Publish() {
if (_pending.Motion.Sequence == 0) return;
var result = _bridge.SendNativeState(_pending);
// Queued clears the pending state. WindowFull keeps it so Begin can retry it next frame, and any
// other result throws.
Require(result == DatagramSendResult.Queued || result == DatagramSendResult.WindowFull, "Passenger projection publication failed: " + result);
if (result == DatagramSendResult.Queued) _pending = default;
}

/// <summary>
/// Only LastUpdate is gated. For each authority on this cart, a throw from Begin quarantines it,
/// and a quarantined authority stops the native LastUpdate from running.
/// </summary>
internal static bool Before(Component? component, string method) {
if (method != "LastUpdate") return true;
foreach (var authority in Volatile.Read(ref _active)) if (component?.Pointer == authority._binding.Cart.Pointer) {
    try { authority.Begin(); } catch { authority.Quarantine(); return false; }
    if (authority._quarantined) return false;
}
return true;
}

internal static void After(Component? component, string method, bool ran, Exception? error) {
// An error from any hooked method quarantines every authority on that cart, including one about to
// be completed below.
if (ran && error != null) foreach (var authority in Volatile.Read(ref _active)) if (component?.Pointer == authority._binding.Cart.Pointer) authority.Quarantine();
// After a successful OnDestroy, all authorities bound to the destroyed cart are removed from the
// registry in one write, with no per-entry Unregister check. When none match, the array is left as
// it is.
if (method == "OnDestroy" && ran && error == null && OnSelectedThread()) {
var cart = Volatile.Read(ref _active);
var retained = 0;
foreach (var authority in cart) if (component?.Pointer != authority._binding.Cart.Pointer) retained++;
if (retained == cart.Length) return;
var survivors = new CartPlayerPassengerAuthority[retained];
var count = 0;
foreach (var authority in cart) if (component?.Pointer != authority._binding.Cart.Pointer) survivors[count++] = authority;
Volatile.Write(ref _active, survivors);
return;
}
if (method != "LastUpdate") return;
foreach (var authority in Volatile.Read(ref _active)) if (component?.Pointer == authority._binding.Cart.Pointer) {
    // A throw from Complete is turned into quarantine so it does not propagate out of the native
    // hook.
    try { authority.Complete(ran, error); } catch { authority.Quarantine(); }
}
}

internal static CartPlayerPassengerAuthority? Find(PlayerBridge bridge) {
foreach (var authority in Volatile.Read(ref _active))
if (ReferenceEquals(authority._bridge, bridge)) return authority;
return null;
}

/// <summary>
/// A null cart is compared as pointer 0.
/// </summary>
internal static CartPlayerPassengerAuthority? ForSeat(GolfCartController? cart, int slot) {
foreach (var authority in Volatile.Read(ref _active)) if (authority._binding.Cart.Pointer == (cart?.Pointer ?? 0) && authority._player.Slot == slot)
return authority;
return null;
}

/// <summary>
/// Returns the first non-quarantined authority on this cart that has a recorded exit event.
/// </summary>
internal static CartPlayerPassengerAuthority? DispatchFor(GolfCartController? cart) {
foreach (var authority in Volatile.Read(ref _active)) if (authority._binding.Cart.Pointer == (cart?.Pointer ?? 0) && authority._exitEvent != null && !authority._quarantined)
    return authority;
return null;
}
}
}
