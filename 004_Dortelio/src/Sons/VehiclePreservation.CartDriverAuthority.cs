/*
 * Provides server-side helpers and a driver lease for a golf cart driven by a remote player, used
 * while the cart is preserved across migration. The static helpers check a native storage layout
 * and return a pointer into a cart's transform storage, encode a transform property's replication
 * settings into bytes, resolve occupant entities and apply seed poses. CartDriverAuthority is
 * built against one settled remote driver and ghost. PrepareReceivedInput stores an entry
 * proposal, and CommitPreparedInput approves it once the motor has started. While active, the
 * lease can yield to a cart preservation transaction, then either retire after the old cart
 * detaches or cancel and re-register itself.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;
using RedLoader;
using TheForest.Utils;
using Bolt;
using UdpKit;
using UnityEngine;
using Endnight.Extensions;
using Sons.Gameplay;
using Sons.Physics;
using Sons.Player;
using Sons.Save;
using Sons.Weapon;
using TheForest;

 namespace Dortelio.Sons;
 
 public static partial class VehiclePreservation
 {
     /// <summary>
     /// Returns a raw pointer to the first of three consecutive storage values for a transform
     /// property. The layout checks run before any pointer arithmetic, so a changed native layout
     /// throws here instead of reading the wrong memory.
     /// </summary>
     private static unsafe byte* CartTransformStorage(GolfCartState state, NetworkProperty_Transform property)
     {
         // Forces NetworkValue's static initializer to run before its native class pointer is
         // read.
         RuntimeHelpers.RunClassConstructor(typeof(NetworkValue).TypeHandle);
         var valueClass = Il2CppClassPointerStore<NetworkValue>.NativeClassPtr;
         // Vector3 and Quaternion must both sit at offset 16 and Object at offset 32. Any other
         // field offset, or a missing field, stops here.
         foreach (var name in new[] { "Vector3", "Quaternion", "Object" })
         {
             var field = IL2CPP.il2cpp_class_get_field_from_name(valueClass, name);
             Require(field != IntPtr.Zero &&
                 (long)IL2CPP.il2cpp_field_get_offset(field) == (name == "Object" ? 32 : 16),
                 "Unsupported cart transform storage layout.");
         }
         // The returned pointer is used for three consecutive slots, so position, rotation and
         // velocity must be numbered 0, 1 and 2.
         Require(NetworkProperty_Transform.POSITION == 0 && NetworkProperty_Transform.ROTATION == 1 &&
             NetworkProperty_Transform.VELOCITY == 2, "Transform storage slot layout changed.");
         var values = state.Storage?.Values;
         // The absolute element index is the state's base offset plus the property's offset,
         // summed as long. For example, offsets 10 and 4 give index 14, and 14 + 2 must be less
         // than the storage length.
         var offset = (long)state.OffsetStorage + property.OffsetStorage;
         Require(state.OffsetStorage >= 0 && property.OffsetStorage >= 0 && values != null &&
             offset + 2 < values.Length, "Cart transform storage is unavailable.");
         // Each element is treated as 24 bytes, with element data starting 32 bytes past the array
         // pointer. Index 14 resolves to Pointer + 32 + 336.
         return (byte*)(values.Pointer + 32 + (nint)(24L * offset));
     }

     /// <summary>
     /// Encodes a transform property's replication settings as bytes in a fixed field order.
     /// Reordering or adding writes changes the output even for identical settings.
     /// </summary>
     private static byte[] CartTransformSchema(NetworkProperty_Transform property, NetworkTransform network)
     {
         // Only a null clamper, or the exact delegate stored at NetworkTransform.__c.__9__14_0
         // (compared by native pointer), is accepted. Any other clamper cannot be expressed in the
         // encoded bytes.
         var clamper = network.Clamper;
         var stockClamper = NetworkTransform.__c.__9__14_0;
         Require(clamper == null || (stockClamper != null && clamper.Pointer == stockClamper.Pointer),
             "Custom cart transform clampers are not transferable.");
         using var stream = new MemoryStream();
         using var writer = new BinaryWriter(stream);

         // A vector setting is written as its strict flag, then the X, Y and Z float settings, all
         // through the enclosing writer.
         void WriteVector(PropertyVectorCompressionSettings value)
         {
             writer.Write(value.StrictComparison);
             WriteFloat(value.X);
             WriteFloat(value.Y);
             WriteFloat(value.Z);
         }

         // A float setting is written as its bit count, then its pack, read and shift values, each
         // passed through Finite.
         void WriteFloat(PropertyFloatCompressionSettings value)
         {
             writer.Write(value._bits);
             writer.Write(Finite(value._pack));
             writer.Write(Finite(value._read));
             writer.Write(Finite(value._shift));
         }

         // Only the clamper's presence is recorded, because the check above already limits which
         // clamper can be present.
         writer.Write(clamper != null);
         writer.Write(property.PositionMask);
         writer.Write(property.RotationMask);
         writer.Write(property.PositionEnabled);
         writer.Write(property.RotationEnabled);
         // Enums are written as their int values, so renumbering an enum changes the bytes.
         writer.Write((int)property.Space);
         writer.Write(property.Interpolation.Enabled);
         writer.Write(Finite(property.Interpolation.SnapMagnitude));
         var extrapolation = property.Extrapolation;
         writer.Write(extrapolation.Enabled);
         writer.Write(extrapolation.MaxFrames);
         writer.Write(Finite(extrapolation.ErrorTolerance));
         writer.Write(Finite(extrapolation.SnapMagnitude));
         writer.Write((int)extrapolation.VelocityMode);
         WriteVector(property.PositionCompression);
         var rotation = property.RotationCompression;
         writer.Write(rotation.QuaternionMode);
         writer.Write(rotation.QuaternionStrictComparison);
         WriteVector(rotation.Euler);
         WriteFloat(rotation.Quaternion);
         return stream.ToArray();
     }

     /// <summary>
     /// Strict options for save JSON. They include fields, reject unknown members, match names
     /// case-sensitively, enforce required constructor parameters and cap nesting at depth 8.
     /// </summary>
     private static readonly JsonSerializerOptions CartSaveJson = new JsonSerializerOptions
     {
         IncludeFields = true,
         MaxDepth = 8,
         PropertyNameCaseInsensitive = false,
         UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
         RespectRequiredConstructorParameters = true,
     };

     /// <summary>
     /// A static map shared by every caller in the process, holding occupant handoff records under
     /// a native-sized key.
     /// </summary>
     private static readonly Dictionary<nint, CartOccupants> OccupiedCartHandoffs =
         new Dictionary<nint, CartOccupants>();

     /// <summary>
     /// Snapshot JSON uses the same strict rules as save JSON but allows nesting up to depth 32.
     /// </summary>
     private static readonly JsonSerializerOptions CartSnapshotJson = new JsonSerializerOptions
     {
         IncludeFields = true,
         MaxDepth = 32,
         PropertyNameCaseInsensitive = false,
         UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
         RespectRequiredConstructorParameters = true,
     };

     /// <summary>
     /// Fixed order: the cart body's transform first, then the four wheels.
     /// </summary>
     private static readonly string[] CartTransformNames =
         { "Transform", "FrontLeftWheel", "FrontRightWheel", "BackLeftWheel", "BackRightWheel" };

     /// <summary>
     /// Checks that an occupant ID is nonzero and unseen, then resolves it to an attached Bolt
     /// entity. HashSet.Add returns false on a repeat, so passing ID 5 twice throws on the second
     /// call. The entity must also report the same packed ID. The pair records the entity as its
     /// own replacement.
     /// </summary>
     private static BoltEntity ResolveOccupant(
         ulong id, HashSet<ulong> ids, List<VehicleOccupantReplacement> pairs)
     {
         Require(id != 0 && ids.Add(id), "An occupant ID is zero, duplicated or unresolved.");
         var entity = BoltNetwork.FindEntity(new NetworkId(id));
         Require(Live(entity) && entity.isAttached && entity.networkId.PackedValue == id,
             "An exact occupant attachment is unavailable.");
         pairs.Add(new VehicleOccupantReplacement(entity, entity));
         return entity;
     }

     private static void ApplySeedPose(Transform node, CartSeedPose pose)
     {
         // A null pose leaves the node untouched.
         if (pose == null)
         {
             return;
         }
         // Position and rotation are set in world space, but scale is set as local scale.
         node.position = U(pose.Position);
         node.rotation = U(pose.Rotation);
         node.localScale = U(pose.Scale);
     }

     public sealed partial class CartDriverAuthority
     {
         /// <summary>
         /// Holds the bridge accepted by PrepareReceivedInput until CommitPreparedInput moves it
         /// into _bridge and clears this field.
         /// </summary>
         internal PlayerBridge _preparedBridge;
         /// <summary>
         /// The entry proposal read at preparation. Later checks require the bridge to still report
         /// this same pending proposal.
         /// </summary>
         private PlayerModeTransitionProposal _entryProposal;
         /// <summary>
         /// Set by RequireReceivedExit and required to stay the pending proposal until
         /// CommitReceivedExit approves it.
         /// </summary>
         private PlayerModeTransitionProposal _exitProposal;
         /// <summary>
         /// When true, prepared input is validated against _migrationExpected and
         /// _migrationReplacement instead of an entry proposal.
         /// </summary>
         internal bool _migrationInput;
         internal PlayerClientMovement.NativeModeKey _migrationExpected;
         internal PlayerClientMovement.NativeModeKey _migrationReplacement;
         /// <summary>
         /// Non-null while this lease has yielded to a preservation transaction. IsBoundTo reports
         /// false during that time.
         /// </summary>
         private CartPlayerMigrationContext _cartMigrationYield;
         /// <summary>
         /// Realtime timestamp of the yield. TryCancelCartMigration uses it to shift the input
         /// clock by the paused time.
         /// </summary>
         private float _cartMigrationYieldAt;
         /// <summary>
         /// True only for a started, unreleased, non-yielded and unfailed lease on this exact
         /// bridge and mode key, where the bridge has also committed that key.
         /// </summary>
         internal bool IsBoundTo(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key)
         {
             return _started && !_released && _cartMigrationYield == null && FailureDetail == null &&
                 ReferenceEquals(_bridge, bridge) && _mode == key && bridge.IsCommittedMovementMode(key);
         }

         /// <summary>
         /// Requires the server-side bridge to belong to this lease's peer and driver ID. The key
         /// must name the golf cart driver mode, seat 0 on this cart, with a nonzero transition
         /// sequence. The bridge's current target must be the driver entity itself, not the ghost.
         /// </summary>
         internal void RequireInputBridge(
             PlayerBridge bridge, PlayerClientMovement.NativeModeKey key)
         {
             Require(bridge != null && bridge.IsServer && bridge.IsGameplayActive &&
                 ReferenceEquals(bridge.Peer, _peer) && bridge.NetworkId == _driverId &&
                 key.Mode == PlayerClientMovement.NativeMode.GolfCartDriver &&
                 key.SeatIndex == 0 && key.AnchorNetworkId == CartNetworkId &&
                 key.TransitionSequence != 0 &&
                 bridge.TryReadCurrentTarget(out var attachedDriver) &&
                 attachedDriver.Pointer == _driver.Pointer,
                 "Driver input must name the exact authenticated player and physical cart seat, not its ghost.");
             // The captured player binding must still validate at activation time, not just at
             // construction.
             Require(ServerWorld.TryValidatePlayerBinding(_playerBinding, out _),
                 "The authenticated player binding changed before input activation.");
         }

         /// <summary>
         /// Runs only before the motor starts. Repeating the call with the same bridge and proposal
         /// has no effect, but a different bridge or proposal throws.
         /// </summary>
         internal void PrepareReceivedInput(PlayerBridge bridge)
         {
             Require(!_started && !_released && _bridge == null && FailureDetail == null,
                 "Input preparation must precede motor activation.");
             var proposal = ReadReceivedDriverEntry(bridge);
             RequireInputBridge(bridge, proposal.Requested);
             RequireIdentity();
             Require(_preparedBridge == null || (ReferenceEquals(_preparedBridge, bridge) &&
                 _entryProposal == proposal), "A prepared driver lease cannot change its received proposal.");
             _preparedBridge = bridge;
             _entryProposal = proposal;
         }

         internal void RequirePreparedInput()
         {
             // Migrated input skips the entry proposal and validates against the migration keys
             // instead.
             if (_migrationInput)
             {
                 // Either the old or the replacement key may be committed at this point, as long
                 // as the bridge's migration boundary is drained.
                 Require(_preparedBridge != null && _preparedBridge.CartMigrationBoundaryDrained &&
                     (_preparedBridge.IsCommittedMovementMode(_migrationExpected) ||
                      _preparedBridge.IsCommittedMovementMode(_migrationReplacement)),
                     "The prepared migrated driver no longer has its drained old or authorized replacement key.");
                 RequireInputBridge(_preparedBridge, _migrationReplacement);
                 return;
             }
             // The stored proposal must still equal the one the bridge currently reports as
             // received.
             Require(_preparedBridge != null && _entryProposal ==
                 ReadReceivedDriverEntry(_preparedBridge), "The prepared driver proposal is no longer pending.");
             RequireInputBridge(_preparedBridge, _entryProposal.Requested);
         }

         /// <summary>
         /// Must run after the motor has started but before any input route is bound. _bridge being
         /// null is what marks "not yet committed".
         /// </summary>
         internal void CommitPreparedInput()
         {
             Require(_preparedBridge != null && _started && !_released && FailureDetail == null &&
                 _bridge == null, "Prepared driver motor must activate before approving its input route.");
             RequirePreparedInput();
             RequireIdentity();
             // On the migration path the replacement key must already be committed elsewhere. On
             // the entry path the proposal is approved here, and the returned detail becomes the
             // failure message.
             if (_migrationInput)
             {
                 Require(_preparedBridge.IsCommittedMovementMode(_migrationReplacement),
                     "The exact cart session must commit its replacement key before motor activation.");
             }
             else
             {
                 Require(_preparedBridge.TryApproveMovementTransition(
                     _entryProposal, out _, out var detail), detail);
             }
             // Moving the bridge into _bridge and clearing _preparedBridge means a later
             // CommitPreparedInput fails its first check.
             _bridge = _preparedBridge;
             _mode = _migrationInput
                 ? _migrationReplacement : _entryProposal.Requested;
             _preparedBridge = null;
             Require(_bridge.IsCommittedMovementMode(_mode),
                 "Approved driver key did not commit.");
             // The input flag is cleared before ApplyInput so the first application starts from no
             // received input.
             _hasInput = false;
             ApplyInput();
         }

         private void RequireReceivedExit()
         {
             // The exit must step from the current key to Ground at the next sequence; for
             // example, sequence 7 requires Ground(8). The uint.MaxValue guard prevents the + 1
             // from wrapping to 0. The plan ID, generation and driver ID must also match.
             Require(_bridge.TryPeekMovementTransitionProposal(out var proposal) &&
                 proposal.Expected == _mode &&
                 _mode.TransitionSequence < uint.MaxValue &&
                 proposal.Requested == PlayerClientMovement.NativeModeKey.Ground(
                     _mode.TransitionSequence + 1) &&
                 proposal.MigrationId == _bridge.Plan.Id &&
                 proposal.Generation == _bridge.Plan.Generation &&
                 proposal.NetworkId == _driverId,
                 "Native driver exit requires the exact received ordered driver-to-ground proposal.");
             _exitProposal = proposal;
         }

         private void RequireExitProposalCurrent()
         {
             // With no committed bridge there is no exit proposal to hold.
             if (_bridge == null)
             {
                 return;
             }
             // The recorded exit must stay the exact pending proposal, and the current mode must
             // stay committed, until native continuation finishes.
             Require(_exitRequested && _exitProposal.RequestSequence != 0 &&
                 _bridge.TryPeekMovementTransitionProposal(out var proposal) &&
                 proposal == _exitProposal && _bridge.IsCommittedMovementMode(_mode),
                 "The exact received exit must remain pending through native continuation completion.");
         }

         private void CommitReceivedExit()
         {
             if (_bridge == null)
             {
                 return;
             }
             // The exit is re-checked immediately before approval so that a stale proposal is
             // never approved.
             RequireExitProposalCurrent();
             Require(_bridge.TryApproveMovementTransition(_exitProposal, out _, out var detail), detail);
         }

         public ulong CartNetworkId { get { return _binding.Id; } }
         public ulong DriverNetworkId { get { return _driverId; } }
         public ulong DriverGhostNetworkId { get { return _ghostId; } }
         public string FailureDetail { get; private set; }
         /// <summary>
         /// True once any failure detail has been recorded.
         /// </summary>
         public bool IsQuarantined { get { return FailureDetail != null; } }

         /// <summary>
         /// Reports whether the lease can yield without throwing. Any failed requirement is caught
         /// and returned through detail with false.
         /// </summary>
         internal bool CanYieldCartMigration(
             PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, out string detail)
         {
             try
             {
                 // Every in-progress callback flag must be clear. There must be no prepared input,
                 // selected input sequence, pending motion or completed step, and no dismount or
                 // exit activity in any stage.
                 Require(_busy && OnSelectedThread() && !_reentered && !Time.inFixedTimeStep &&
                     _cartMigrationYield == null && IsBoundTo(bridge, key) &&
                     ReferenceEquals(CartDriverAuthorityHooks.ForMigration(_binding.Cart), this) &&
                     !_dismounting && !_exitRequested && !_exitObserved && !_exitDispatch &&
                     !_fixed && !_late && !_power && !_visual && !_audio &&
                     !_policyWrite && !_motorWrite && _preparedBridge == null &&
                     _selectedInput.Input.Sequence == 0 && !_stepCompleted &&
                     _pendingState.Motion.InputSequence == 0 && bridge.CartMigrationBoundaryDrained,
                     "The exact active driver lease must drain native simulation, publication and dismount callbacks before migration.");
                 RequireIdentity();
                 RequireSettledServerCart(_binding);
                 CartPlayerCallbackSettlement.RequireSettled(_binding.Cart);
                 detail = "Exact existing driver motor can yield at its completed native boundary.";
                 return true;
             }
             catch (Exception exception)
             {
                 detail = Failure("Driver migration yield pending", exception);
                 return false;
             }
         }

         internal bool TryYieldCartMigration(
             CartPlayerMigrationContext context, PlayerBridge bridge,
             PlayerClientMovement.NativeModeKey key, out string detail)
         {
             // The full yield precondition runs first, so the context checks below only ever apply
             // to a drainable lease.
             if (!CanYieldCartMigration(bridge, key, out detail))
             {
                 return false;
             }
             try
             {
                 Require(context != null && context.Plan.OldNetworkId == CartNetworkId,
                     "Driver yield must retain the exact enclosing cart plan.");
                 var participant = false;
                 // The loop scans every player entry. The driver counts as a participant only if
                 // some slot-0 entry matches both its IDs and both its entities.
                 foreach (var player in context.Players)
                 {
                     participant = participant || (
                         player.Slot == 0 && player.PlayerNetworkId == _driverId &&
                         player.SeatNetworkId == _ghostId && SameEntity(player.Entity, _driver) &&
                         SameEntity(player.DriverGhost, _ghost));
                 }
                 Require(participant,
                     "Driver yield is not a participant of this exact occupied cart context.");
                 // The context and time are recorded before the hook is removed.
                 // IsCartMigrationYielded relies on ForMigration then returning null.
                 _cartMigrationYield = context;
                 _cartMigrationYieldAt = Time.realtimeSinceStartup;
                 CartDriverAuthorityHooks.Remove(this);
                 detail = "Existing driver authority yielded to the exact cart preservation transaction.";
                 return true;
             }
             catch (Exception exception)
             {
                 detail = Failure("Driver migration yield unconfirmed", exception);
                 return false;
             }
         }

         internal bool IsCartMigrationYielded(CartPlayerMigrationContext context)
         {
             // A yielded lease is recognized only for the same context object, on the selected
             // thread, and with no hook registered for the cart.
             return ReferenceEquals(_cartMigrationYield, context) && !_released &&
                 FailureDetail == null && OnSelectedThread() &&
                 CartDriverAuthorityHooks.ForMigration(_binding.Cart) == null;
         }

         internal bool CanRetireCartMigration(CartPlayerMigrationContext context)
         {
             // Retirement waits until the old cart entity is gone or detached.
             return IsCartMigrationYielded(context) && (!Live(_binding.Entity) ||
                 !_binding.Entity.isAttached);
         }

         internal bool TryRetireCartMigration(CartPlayerMigrationContext context, out string detail)
         {
             // This default detail is what callers see when the method returns false.
             detail = "The old driver lease remains retained until its exact physical cart has retired.";
             if (!_busy || _reentered || !CanRetireCartMigration(context))
             {
                 return false;
             }
             CartPlayerCallbackSettlement.RequireSettled(_binding.Cart);
             // Marks the lease released without dismounting. The player and ghost stay attached to
             // whatever now owns them.
             _released = true;
             _cartMigrationYield = null;
             detail = "Old motor lease retired without dismounting the retained player or ghost.";
             return true;
         }

         internal bool TryCancelCartMigration(CartPlayerMigrationContext context, out string detail)
         {
             try
             {
                 // Cancellation needs the original cart restored: no writer hold, no occupant
                 // record, and the driver's key still committed.
                 Require(_busy && !_reentered && IsCartMigrationYielded(context) &&
                     _bridge.IsCommittedMovementMode(_mode) && _bridge.CartMigrationBoundaryDrained &&
                     !CartWriterHooks.IsHeld(_binding.Cart) && OccupantsFor(_binding.Cart) == null,
                     "Restore the exact stock original before returning its yielded driver lease.");
                 RequireIdentity();
                 RequireSettledServerCart(_binding);
                 CartPlayerCallbackSettlement.RequireSettled(_binding.Cart);
                 // Measures how long the lease was yielded. For example, yielding at 100.0 s and
                 // cancelling at 102.5 s gives a pause of 2.5 s.
                 var pause = Time.realtimeSinceStartup - _cartMigrationYieldAt;
                 Require(float.IsFinite(pause) && pause >= 0,
                     "The retained driver input clock cannot be restored.");
                 // The cart body must be non-kinematic again, and the state's simulated transform
                 // must be the cart entity's own transform.
                 Require(!_binding.Body.isKinematic && !_binding.Cart._setToKinematic &&
                     _binding.CartState.Transform.Simulate?.Pointer ==
                         _binding.Entity.transform.Pointer, "The original native driver body and transform policy did not restore.");
                 CartDriverAuthorityHooks.Add(this);
                 // Received input time moves forward by the pause, so input age excludes the
                 // yielded period.
                 if (_hasInput)
                 {
                     _receivedAt += pause;
                 }
                 // The fixed-step time and late-frame marks are reset, so the next callbacks are
                 // not compared with values from before the yield.
                 _fixedTime = float.NaN;
                 _lateFrame = -1;
                 _cartMigrationYield = null;
                 detail = "Same driver lease restored with original input and simulation high-water marks.";
                 return true;
             }
             catch (Exception exception)
             {
                 detail = Failure("Driver migration cancellation unconfirmed", exception);
                 return false;
             }
         }

         /// <summary>
         /// Captured once at construction. The identity checks compare against these fields to
         /// detect replacement.
         /// </summary>
         internal readonly Binding _binding;
         private readonly BoltEntity _driver;
         private readonly BoltEntity _ghost;
         private readonly IPlayerState _driverState;
         private readonly IGolfCartState _ghostState;
         private readonly Transform _driverTransform;
         private readonly ControlPeer _peer;
         private readonly PlayerHandle _playerBinding;
         private readonly ulong _driverId;
         private readonly ulong _ghostId;
         /// <summary>
         /// The native UDP socket pointer at construction. RequireCartIdentity fails if the active
         /// socket differs.
         /// </summary>
         private readonly IntPtr _socket;
         private bool _started;
         private bool _released;
         private bool _motorWrite;
         private bool _late;
         private bool _power;
         private bool _visual;
         private bool _dismounting;
         internal bool _policyWrite;
         internal bool _fixed;
         internal bool _audio;
         private bool _powerLocal;
         private GolfCartGhostController _visualGhost;
         private uint _sequence;
         private bool _hasInput;
         private float _receivedAt;
         private float _throttle;
         private float _steering;
         private float _steeringBefore;
         private float _steeringVelocityBefore;
         private bool _boost = false;
         /// <summary>
         /// A new lease starts braked with boost off until input is applied.
         /// </summary>
         private bool _brake = true;
         private int _lateFrame = -1;
         private float _fixedTime = float.NaN;
         private PlayerBridge _bridge;
         private PlayerClientMovement.NativeModeKey _mode;
         private PlayerClientMovement.NativeInput _selectedInput;
         private PlayerClientMovement.NativeState _pendingState;
         private uint _simulatedSequence;
         private bool _stepCompleted;
         private bool _exitRequested;
         private bool _exitObserved;
         private bool _exitComplete;
         private bool _exitDispatch;
         private GolfCartConnectSlotEvent _exitEvent;
         private bool _exitDispatchEntered;
         internal bool _exitDispatchCompleted;
         private GolfCartController._DelayedFixPlayerProxyRotation_d__270 _exitRoutine;

         /// <summary>
         /// Binds the lease to one attached driver, its authenticated peer and the cart's external
         /// ghost. Any mismatch throws before the lease exists.
         /// </summary>
         internal CartDriverAuthority(Binding binding, BoltEntity driver, ControlPeer peer)
         {
             _binding = binding;
             _driver = driver;
             _peer = peer;
             Require(Live(driver) && driver.isAttached && driver.TryFindState<IPlayerState>(out _driverState),
                 "The exact attached driver player state is required.");
             // The driver ID is read only after the state check has confirmed an attached player,
             // and the peer's captured binding must name that same ID.
             _driverId = driver.networkId.PackedValue;
             Require(ServerWorld.TryCapturePlayerBinding(peer.ServerSession,
                 out _playerBinding, out _) && _playerBinding.NetworkId == _driverId,
                 "The authenticated connection does not own this exact driver player attachment.");
             _ghost = binding.Cart._externalGolfCartGhostEntity;
             // The ghost must be a separate attached entity with golf cart state. The message
             // notes that host-local driving uses its native motor instead.
             Require(Live(_ghost) && _ghost.isAttached && _ghost.Pointer != driver.Pointer &&
                 _ghost.TryFindState<IGolfCartState>(out _ghostState),
                 "A settled remote-driver ghost is required; host-local driving uses its native motor.");
             _ghostId = _ghost.networkId.PackedValue;
             _socket = BoltCore._udpSocket.Pointer;
             _driverTransform = binding.Cart._externalEntityTransforms[0];
             // The projection target may be the driver's transform or any descendant of it.
             Require(Live(_driverTransform) && (_driverTransform.Pointer ==
                 driver.transform.Pointer || _driverTransform.IsChildOf(driver.transform)),
                 "The native driver projection must target the exact retained player hierarchy.");
             // The server must see no local driver, an initialized external driver, a stationary
             // ghost, and no pending or running IK transition, with the cached player state
             // matching this driver.
             Require(binding.Cart._ownedGolfCartGhostEntity == null &&
                 binding.Cart._localPlayerDriverAction == null &&
                 !binding.Cart._isLocalConnectedSlots[0] &&
                 binding.Cart._externalDriverPlayerInitialized &&
                 _ghostState.Velocity == Vector3.zero &&
                 binding.Cart._driverConnectIkCoroutine == null &&
                 binding.Cart._pendingDriverIkTargetsController == null &&
                 Live(binding.Cart._externalDriverIkTargetsController) &&
                 !binding.Cart._externalDriverIkTargetsController.IsSmoothTransitioning() &&
                 binding.Cart._externalDriverPlayerState?.Pointer == _driverState.Pointer,
                 "The server driver cache is not the exact settled remote player.");
         }

         /// <summary>
         /// Confirms that activation has not been attempted and that the binding, identity and
         /// settled cart all still hold.
         /// </summary>
         internal void RequirePrepared()
         {
             Require(!_started && !_released && FailureDetail == null && _binding.Matches(),
                 "Prepared cart motor identity changed or activation was already attempted.");
             RequireIdentity();
             RequireSettledServerCart(_binding);
         }

         /// <summary>
         /// Checks on the selected thread that this is still the server on the same socket, and
         /// that the cart entity is attached, owned and carries the same ID. The entity's
         /// serializer must be the cart state, and the cart's entity and rigidbody must be the
         /// bound ones.
         /// </summary>
         private void RequireCartIdentity()
         {
             var cart = _binding.Cart;
             Require(OnSelectedThread() && BoltNetwork.isServer &&
                 BoltCore._udpSocket?.Pointer == _socket &&
                 Live(_binding.Entity) && _binding.Entity.isAttached && _binding.Entity.isOwner &&
                 _binding.Entity.networkId.PackedValue == _binding.Id &&
                 _binding.Entity._entity?.Serializer?.Pointer == _binding.CartState.Pointer &&
                 Live(cart) && cart.entity?.Pointer == _binding.Entity.Pointer &&
                 Live(_binding.Body) && cart._rigidbody?.Pointer == _binding.Body.Pointer,
                 "The server cart's exact attachment, body or session changed.");
         }
     }
 }
