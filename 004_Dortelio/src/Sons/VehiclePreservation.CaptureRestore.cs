/*
 * Takes a snapshot of a bound vehicle, either a golf cart or a mobile log sled, as value records,
 * compares snapshots, and writes values back into the live rigidbody, cart and sled objects.
 * Capture reads through a Binding and throws InvalidOperationException on any missing object,
 * nonfinite number or array length out of bounds. While reading, it gathers a blocker flag set for
 * conditions it saw but did not record. The restore helpers write in a set order, and
 * ValidateRestoreShape throws on a mismatched snapshot before anything is written. Entry points
 * share the _busy/_reentered guard taken by Enter and release _busy in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bolt;
using Endnight.Types;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using Sons.Ai.Vail;
using Sons.Areas;
using Sons.Crafting.Structures;
using Sons.Gameplay;
using Sons.Inventory;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    /// <summary>
    /// Builds a VehicleValues snapshot. Binding.Matches is checked before and after reading, so a
    /// snapshot taken while the attachment changed is rejected. The blocker set always starts with
    /// seven flags. It then gains flags for opaque save data and unresolved references, plus
    /// connection or storage flags that depend on the vehicle kind.
    /// </summary>
    private static VehicleValues Capture(Binding binding)
    {
        Require(binding.Matches(), "Vehicle attachment changed.");
        var blockers = VehiclePreservationBlockers.WriterQuiescence |
            VehiclePreservationBlockers.NetworkTransformHistory |
            VehiclePreservationBlockers.SaveRegistryHandoff |
            VehiclePreservationBlockers.InboundReferences |
            VehiclePreservationBlockers.OccupantLifecycle |
            VehiclePreservationBlockers.LocalControllerLifecycle |
            VehiclePreservationBlockers.NativePhysicsHistory;
        var save = CaptureSave(binding.Saver);
        // The null-conditional compared with true treats a vehicle with no saver, where
        // CaptureSave returns null, as having no opaque data.
        if (save?.HasOpaqueData == true) blockers |= VehiclePreservationBlockers.OpaqueSaveData;
        VehicleNetworkPose[] poses;
        VehicleReference[] references;
        GolfCartValues cart = null;
        LogSledValues sled = null;
        int? structureId = null;
        // A non-null Cart selects the golf cart branch. Any other binding is read as a sled
        // through SledState, Mobile and Sled.
        if (binding.Cart != null)
        {
            GolfCartState state = binding.CartState;
            // CartConnections also assumes exactly four slots for every per-slot array it
            // inspects.
            Require(state.ConnectedSlots.Length == 4, "GolfCart requires exactly four raw connected slots.");
            references = ReadReferences(state.ConnectedSlots);
            // Pose order is the body, then front-left, front-right, back-left and back-right
            // wheels. Same compares poses by index, so this order must stay fixed.
            poses = [Pose(state.Transform), Pose(state.FrontLeftWheel), Pose(state.FrontRightWheel),
                Pose(state.BackLeftWheel), Pose(state.BackRightWheel)];
            // Count bounds the length before allocation. Each parameter then passes Finite, so a
            // single NaN aborts the whole capture.
            var audio = new float[Count(state.AudioParams.Length)];
            for (var i = 0; i < audio.Length; i++) audio[i] = Finite(state.AudioParams[i]);
            // Wheel RPMs are stored as FL, FR, BL, BR, which matches indices 0 to 3 in
            // RestoreCart.
            cart = new GolfCartValues(V(state.Velocity), Finite(state.SteeringWheelRotation),
                Finite(state.Power), [Finite(state.FrontLeftWheelRpm), Finite(state.FrontRightWheelRpm),
                    Finite(state.BackLeftWheelRpm), Finite(state.BackRightRpm)], audio,
                CaptureDrive(binding.Cart));
            // Connection state is only inspected, not stored. Its outcome appears only as a
            // blocker flag.
            blockers |= CartConnections(binding.Cart);
        }
        else
        {
            ScrewStructureWithStorageMobileState state = binding.SledState;
            var supporting = ReadReferences(state.SupportingScrewStructures);
            // Slot 0 holds the translation controller's id and slots 1..n hold the supporting
            // structures. For example, 3 supporting structures give 4 references.
            references = new VehicleReference[supporting.Length + 1];
            references[0] = Reference(state.GetTranslationControllerNetworkIdValue().PackedValue);
            Array.Copy(supporting, 0, references, 1, supporting.Length);
            poses = [Pose(state.Transform)];
            var buffer = new Vector3[Count(state.VectorBuffer.Length)];
            for (var i = 0; i < buffer.Length; i++) buffer[i] = V(state.VectorBuffer[i]);
            var slots = new VehicleStorageSlot[Count(state.StorageSlots.Length)];
            for (var i = 0; i < slots.Length; i++)
            {
                StoredItemsData stored = state.StorageSlots[i];
                // Every slot must have a live data object with an item-instance array. If any slot
                // lacks one, the whole capture throws instead of skipping it.
                Require(stored != null && !stored.WasCollected && stored.ItemInstances != null, "Storage slot/token array unavailable.");
                var capacity = Count(stored.ItemInstances.Length);
                var opaque = false;
                // A slot is opaque when any instance entry is non-null. The instances themselves
                // are not stored; only the array length is kept, as the token capacity.
                for (var j = 0; j < capacity; j++) opaque |= stored.ItemInstances[j] != null;
                slots[i] = new VehicleStorageSlot(stored.ItemId, stored.Count, stored.AreUnique, capacity, opaque);
                // Unique slots are flagged even when they hold no instances, because restore
                // writes only the item id, count and unique flag.
                if (opaque || stored.AreUnique) blockers |= VehiclePreservationBlockers.OpaqueStorageToken;
            }
            var available = new int[Count(state.SlotAvailability.Length)];
            for (var i = 0; i < available.Length; i++) available[i] = state.SlotAvailability[i];
            sled = new LogSledValues(state.GoldPlated, state.ElectricityConnectorNum, state.IsActiveState, buffer, slots, available);
            structureId = binding.Mobile._Sons_Crafting_Structures_IScrewStructureSaveID_SaveId_k__BackingField;
            // This flag is set for every sled, whatever its storage contents.
            blockers |= VehiclePreservationBlockers.StorageInstancesAndCallbacks;
            // Any sign of a local player connection, or a live translation controller transform,
            // adds a blocker. The capture itself still succeeds.
            if (binding.Sled._isLocalPlayerConnected || binding.Sled._isDisconnectingPlayer ||
                Present(binding.Sled._localPlayerController) ||
                Present(binding.Sled._disconnectedCallback) ||
                Present(binding.Sled._currentIkTargetsController) ||
                Present(binding.Sled._currentBoltPlayerSetup) ||
                Present(binding.Sled._playerCollidersInstance) ||
                Present(binding.Mobile._translationControllerTransform))
                blockers |= VehiclePreservationBlockers.LocalConnectionObserved;
        }
        // Id 0 marks an empty reference and is skipped. Any nonzero id that Reference could not
        // match to a live, attached entity adds UnresolvedReference.
        foreach (var reference in references) if (reference.NetworkId != 0 && !reference.IsResolved)
            blockers |= VehiclePreservationBlockers.UnresolvedReference;
        // The second check catches a binding that changed while the reads above were running.
        Require(binding.Matches(), "Vehicle attachment changed during capture.");
        return new VehicleValues(binding.Id, binding.Prefab, binding.StateType, CaptureBody(binding.Body),
            save, structureId, poses, references, blockers, cart, sled);
    }

    /// <summary>
    /// Returns LocalConnectionUnavailable if any of the seven per-slot arrays is null or not
    /// exactly four long. It returns LocalConnectionObserved if any driver, ghost or per-slot field
    /// is set, and None otherwise. Present tests only the wrapper for null, so a collected object
    /// still counts as observed.
    /// </summary>
    private static VehiclePreservationBlockers CartConnections(GolfCartController cart)
    {
        var local = cart._isLocalConnectedSlots;
        var localActors = cart._localConnectedActors;
        var localActions = cart._localConnectedActions;
        var previous = cart._previousProcessedConnectedSlots;
        var transforms = cart._externalEntityTransforms;
        var animators = cart._externalPlayerAnimators;
        var actors = cart._externalVailActors;
        if (local == null || localActors == null || localActions == null || previous == null ||
            transforms == null || animators == null || actors == null ||
            local.Length != 4 || localActors.Length != 4 || localActions.Length != 4 || previous.Length != 4 ||
            transforms.Length != 4 || animators.Length != 4 || actors.Length != 4)
            return VehiclePreservationBlockers.LocalConnectionUnavailable;
        // Only _externalDriverPlayerInitialized is a plain bool here. Every other term is a
        // non-null test on a driver, IK or ghost object.
        var observed = Present(cart._localPlayerDriverAction) || Present(cart._pendingDriverIkTargetsController) ||
            Present(cart._currentDriverIkTargetsController) || Present(cart._driverConnectIkCoroutine) ||
            Present(cart._ownedGolfCartGhost) || Present(cart._ownedGolfCartGhostController) ||
            Present(cart._ownedGolfCartGhostEntity) || Present(cart._externalGolfCartGhostState) ||
            Present(cart._externalGolfCartGhostController) || Present(cart._externalGolfCartGhostEntity) ||
            Present(cart._externalGolfCartGhostTransform) || cart._externalDriverPlayerInitialized ||
            Present(cart._externalDriverPlayerState) || Present(cart._externalDriverIkTargetsController) ||
            Present(cart._externalDriverPlayerSmoothScript);
        // For each slot, a true local flag or any non-null slot object marks the cart as observed.
        for (var i = 0; i < 4; i++)
            observed |= local[i] || Present(localActors[i]) || Present(localActions[i]) ||
                Present(previous[i]) || Present(transforms[i]) ||
                Present(animators[i]) || Present(actors[i]);
        return observed ? VehiclePreservationBlockers.LocalConnectionObserved : VehiclePreservationBlockers.None;
    }

    /// <summary>
    /// Returns null when there is no saver. Otherwise it requires a live saver that is not pending
    /// self-destruction, and an uncollected state whose State value is not 1. It then sorts the
    /// item-state data entries into cart power or opaque data.
    /// </summary>
    private static VehicleSaveIdentity CaptureSave(WorldItemSaver saver)
    {
        if (saver == null) return null;
        Require(Live(saver) && !saver._selfDestructFromState, "Save component is unavailable or pending destruction.");
        WorldItemState state = saver._itemState;
        Require(state != null && !state.WasCollected, "World item save state is unavailable.");
        Require(state.State != 1, "World item save state is marked destroyed.");
        float? cartPower = null;
        var opaque = false;
        Il2CppReferenceArray<WorldItemStateData> data = state.ItemStateData;
        if (data != null)
        {
            // Runs the wrapper type's static constructor so its interop class pointer is
            // initialised before NativeClassPtr is compared below.
            RuntimeHelpers.RunClassConstructor(typeof(GolfCartWorldItemStateData).TypeHandle);
            // The return value is discarded; the call only enforces the length bound.
            Count(data.Length);
            // Only the first entry whose native class is exactly the cart data class supplies
            // power; every other entry sets opaque. For example, [cart, cart] gives power from the
            // first and opaque true, and [null] gives no power and opaque true.
            foreach (WorldItemStateData entry in data)
                if (entry == null || entry.WasCollected) opaque = true;
                else if (IL2CPP.il2cpp_object_get_class(entry.Pointer) ==
                    Il2CppClassPointerStore<GolfCartWorldItemStateData>.NativeClassPtr && !cartPower.HasValue)
                    cartPower = Finite(entry.Cast<GolfCartWorldItemStateData>().Power);
                else opaque = true;
        }
        // Position and rotation are each checked component by component. Rotation is kept as three
        // components, the form the save state holds it in.
        return new VehicleSaveIdentity(state.ObjectNameId, state.ItemId,
            state.State, state.RuntimeCreated,
            saver._saveActive, saver._ignorePosition, saver._ignoreRotation,
            new Vector3(Finite(state.Position.x), Finite(state.Position.y), Finite(state.Position.z)),
            new Vector3(Finite(state.Rotation.x), Finite(state.Rotation.y), Finite(state.Rotation.z)),
            cartPower, opaque);
    }

    /// <summary>
    /// Fails on a null or collected network transform rather than returning a default pose.
    /// </summary>
    private static VehicleNetworkPose Pose(NetworkTransform transform)
    {
        Require(transform != null && !transform.WasCollected, "Network transform unavailable.");
        return new VehicleNetworkPose(V(transform.Position), Q(transform.Rotation));
    }

    /// <summary>
    /// Reads every packed network id in order, so index positions in the result match the native
    /// array.
    /// </summary>
    private static VehicleReference[] ReadReferences(NetworkArray_Entity array)
    {
        Require(array != null && !array.WasCollected, "Reference array unavailable.");
        var result = new VehicleReference[Count(array.Length)];
        for (var i = 0; i < result.Length; i++) result[i] = Reference(array.GetValueNetworkId(i).PackedValue);
        return result;
    }

    /// <summary>
    /// A reference counts as resolved only when Bolt finds an entity that is live, attached and
    /// still carries the same packed id. Id 0 skips the lookup and is unresolved.
    /// </summary>
    private static VehicleReference Reference(ulong id)
    {
        if (id == 0) return new VehicleReference(0, false);
        BoltEntity entity = BoltNetwork.FindEntity(new NetworkId(id));
        return new VehicleReference(id, Live(entity) && entity.isAttached && entity.networkId.PackedValue == id);
    }

    /// <summary>
    /// A nested call while busy sets _reentered and fails. A call from the wrong thread fails
    /// without touching either flag. Every caller that gets true must clear _busy in a finally
    /// block.
    /// </summary>
    private static bool Enter()
    {
        if (_busy) { _reentered = true; return false; }
        if (!OnSelectedThread()) return false;
        _busy = true;
        _reentered = false;
        return true;
    }

    /// <summary>
    /// True exactly when TryRead with a null peer reports PeerUnavailable; any other status,
    /// success included, gives false.
    /// </summary>
    private static bool OnSelectedThread() =>
        ClientEnrollment.TryRead((ControlPeer)null, out _) == EnrollmentReadStatus.PeerUnavailable;

    /// <summary>
    /// Requires the selected thread, a recognised build, and a Harmony state that reports patching
    /// as safe; a null state counts as unsafe. It also requires a running Bolt session that is
    /// exactly one of server or client, because ^ binds tighter than &amp;&amp;.
    /// </summary>
    private static bool ContextAvailable() =>
        OnSelectedThread() && GameBuild.IsRecognized &&
        (HarmonySupport.CreateState()?.SafeForHarmonyPatches ?? false) && BoltNetwork.isRunning &&
        BoltNetwork.isServer ^ BoltNetwork.isClient;

    private static void RequireContext() => Require(ContextAvailable(),
        "Unrecognized build or unavailable selected Bolt game thread.");

    /// <summary>
    /// Checks the wrapper, the interop collection flag and Unity's bool conversion, which is false
    /// for a destroyed native object.
    /// </summary>
    private static bool Live(UnityEngine.Object obj) => obj != null && !obj.WasCollected && obj;
    private static bool Present(Il2CppObjectBase obj) => obj != null;
    /// <summary>
    /// Both entities must be live and attached, with the same native pointer and the same packed
    /// id; matching ids alone do not count.
    /// </summary>
    private static bool SameEntity(BoltEntity a, BoltEntity b) => Live(a) && Live(b) && a.isAttached && b.isAttached &&
        a.Pointer == b.Pointer && a.networkId.PackedValue == b.networkId.PackedValue;
    /// <summary>
    /// Accepts 0 through MaximumArrayLength inclusive and returns the value unchanged, so it can
    /// wrap an allocation length directly.
    /// </summary>
    private static int Count(int count)
    {
        Require(count >= 0 && count <= MaximumArrayLength, "Array length outside the supported bound; no truncation permitted.");
        return count;
    }
    private static void Require(bool valid, string message)
    {
        if (!valid) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Messages from Require are passed through as written. Any other exception shows only its type
    /// name, for example "Cart save handoff rejected: NullReferenceException.".
    /// </summary>
    private static string Failure(string prefix, Exception error) => prefix + ": " +
        (error is InvalidOperationException ? error.Message : error.GetType().Name + ".");
    /// <summary>
    /// Throws on NaN or infinity; every captured float goes through this check.
    /// </summary>
    private static float Finite(float value) { Require(float.IsFinite(value), "Nonfinite vehicle value."); return value; }
    /// <summary>
    /// V and Q convert Unity values to System.Numerics and check each component. The U overloads
    /// convert back without checks, because the stored values were already checked on capture.
    /// </summary>
    private static Vector3 V(UnityEngine.Vector3 value) => new(Finite(value.x), Finite(value.y), Finite(value.z));
    private static Quaternion Q(UnityEngine.Quaternion value) => new(Finite(value.x), Finite(value.y), Finite(value.z), Finite(value.w));
    private static UnityEngine.Vector3 U(Vector3 value) => new(value.X, value.Y, value.Z);
    private static UnityEngine.Quaternion U(Quaternion value) => new(value.X, value.Y, value.Z, value.W);
    /// <summary>
    /// Element-wise comparison using the default comparer; a length difference returns false before
    /// any element is compared.
    /// </summary>
    private static bool Equal<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++) if (!EqualityComparer<T>.Default.Equals(a[i], b[i])) return false;
        return true;
    }
    /// <summary>
    /// Full equality covers the writable state plus identity, save record, structure id, blockers,
    /// poses and references.
    /// </summary>
    private static bool Same(VehicleValues a, VehicleValues b)
    {
        if (!SameWritable(a, b) || a.NetworkId != b.NetworkId || a.PrefabId != b.PrefabId ||
            a.StateTypeId != b.StateTypeId || a.WorldItemSave != b.WorldItemSave ||
            a.StructureSaveId != b.StructureSaveId || a.Blockers != b.Blockers ||
            !Equal(a.NetworkPoses, b.NetworkPoses)) return false;
        return Equal(a.References, b.References);
    }
    /// <summary>
    /// Compares only the values restore writes. If both snapshots have cart values, those decide.
    /// Otherwise both must have sled values, so a cart compared with a sled is never equal.
    /// </summary>
    private static bool SameWritable(VehicleValues a, VehicleValues b)
    {
        if (a.Body != b.Body) return false;
        if (a.GolfCart != null && b.GolfCart != null)
        {
            var x = a.GolfCart; var y = b.GolfCart;
            return x.Velocity == y.Velocity && x.Power == y.Power && x.SteeringWheelRotation == y.SteeringWheelRotation &&
                x.Drive == y.Drive && Equal(x.WheelRpms, y.WheelRpms) && Equal(x.AudioParameters, y.AudioParameters);
        }
        if (a.LogSled == null || b.LogSled == null) return false;
        var p = a.LogSled; var q = b.LogSled;
        return p.GoldPlated == q.GoldPlated && p.ElectricityConnectorNum == q.ElectricityConnectorNum &&
            p.IsActiveState == q.IsActiveState && Equal(p.VectorBuffer, q.VectorBuffer) &&
            Equal(p.StorageSlots, q.StorageSlots) && Equal(p.SlotAvailability, q.SlotAvailability);
    }
    /// <summary>
    /// Every float passes Finite. Enums and layer masks are kept as ints, and the sleeping state
    /// comes from IsSleeping at capture time.
    /// </summary>
    private static VehicleBodyValues CaptureBody(Rigidbody body) => new(V(body.position), Q(body.rotation), V(body.velocity),
        V(body.angularVelocity), Finite(body.mass), Finite(body.drag), Finite(body.angularDrag), body.useGravity,
        body.isKinematic, body.detectCollisions, (int)body.constraints, (int)body.collisionDetectionMode,
        (int)body.interpolation, body.automaticCenterOfMass, V(body.centerOfMass), body.automaticInertiaTensor,
        V(body.inertiaTensor), Q(body.inertiaTensorRotation), Finite(body.maxDepenetrationVelocity),
        Finite(body.sleepThreshold), Finite(body.maxAngularVelocity), Finite(body.maxLinearVelocity),
        body.solverIterations, body.solverVelocityIterations, body.includeLayers.value, body.excludeLayers.value,
        body.IsSleeping());

    /// <summary>
    /// Writes every property while collisions are off, detection is discrete and the body is
    /// non-kinematic. The captured kinematic flag, detection mode and collision flag are applied
    /// only after the pose and velocities. This lets velocities be set on a body that will end up
    /// kinematic.
    /// </summary>
    private static void RestoreBody(Rigidbody body, VehicleBodyValues value)
    {
        body.detectCollisions = false;
        body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        body.isKinematic = false;
        body.mass = value.Mass;
        body.drag = value.Drag;
        body.angularDrag = value.AngularDrag;
        body.useGravity = value.UseGravity;
        body.constraints = (RigidbodyConstraints)value.Constraints;
        body.interpolation = (RigidbodyInterpolation)value.Interpolation;
        // The centre of mass is written with automatic mode off, then the captured automatic flag
        // is applied over it.
        body.automaticCenterOfMass = false;
        body.centerOfMass = U(value.CenterOfMass);
        body.automaticCenterOfMass = value.AutomaticCenterOfMass;
        // Same pattern as the centre of mass: the explicit tensor and its rotation are written
        // first, then the captured automatic flag.
        body.automaticInertiaTensor = false;
        body.inertiaTensor = U(value.InertiaTensor);
        body.inertiaTensorRotation = U(value.InertiaTensorRotation);
        body.automaticInertiaTensor = value.AutomaticInertiaTensor;
        body.maxDepenetrationVelocity = value.MaxDepenetrationVelocity;
        body.sleepThreshold = value.SleepThreshold;
        body.maxAngularVelocity = value.MaxAngularVelocity;
        body.maxLinearVelocity = value.MaxLinearVelocity;
        body.solverIterations = value.SolverIterations;
        body.solverVelocityIterations = value.SolverVelocityIterations;
        body.includeLayers = new LayerMask { value = value.IncludeLayers };
        body.excludeLayers = new LayerMask { value = value.ExcludeLayers };
        // The pose is set after the mass and inertia properties, so it lands on a body that is
        // already configured.
        body.position = U(value.Position);
        body.rotation = U(value.Rotation);
        body.velocity = U(value.Velocity);
        body.angularVelocity = U(value.AngularVelocity);
        body.isKinematic = value.IsKinematic;
        body.collisionDetectionMode = (CollisionDetectionMode)value.CollisionDetectionMode;
        body.detectCollisions = value.DetectCollisions;
        // Applied last, after the velocity writes, so the captured sleep or wake state is the
        // final one.
        if (value.IsSleeping) body.Sleep(); else body.WakeUp();
    }

    /// <summary>
    /// Booleans are copied as they are. Floats and vectors pass Finite, and the wheel groups are
    /// kept in FL, FR, rear-left, rear-right order, the same order RestoreCart uses.
    /// </summary>
    private static GolfCartDriveValues CaptureDrive(GolfCartController cart) => new(Finite(cart._currentPower),
        cart._boostInput, cart._handBrakeInput, Finite(cart._accelerationFactor), Finite(cart._accelerationFactorGoal),
        Finite(cart._accelerationFactorVel), Finite(cart._engineLoadFactor), Finite(cart._engineLoadFactorSmoothed),
        Finite(cart._brakeTorque), Finite(cart._brakingFactor), Finite(cart._maxWheelRpm), Finite(cart._steeringAngle),
        Finite(cart._steeringFactor), Finite(cart._steeringFactorGoal), Finite(cart._steeringFactorVel),
        V(cart._rigidBodyVelocity), V(cart._rigidbodyPreviousVelocity), Finite(cart._rigidBodyVelocitySqrMagnitude),
        new GolfCartWheelValues(Finite(cart._frontLeftFinalTorque), Finite(cart._frontLeftWheelRpm),
            Finite(cart._frontLeftWheelRpmAbs), Finite(cart._frontLeftWheelTraction), Finite(cart._frontLeftWheelTractionApplied)),
        new GolfCartWheelValues(Finite(cart._frontRightFinalTorque), Finite(cart._frontRightWheelRpm),
            Finite(cart._frontRightWheelRpmAbs), Finite(cart._frontRightWheelTraction), Finite(cart._frontRightWheelTractionApplied)),
        new GolfCartWheelValues(Finite(cart._rearLeftFinalTorque), Finite(cart._rearLeftWheelRpm),
            Finite(cart._rearLeftWheelRpmAbs), Finite(cart._rearLeftWheelTraction), Finite(cart._rearLeftWheelTractionApplied)),
        new GolfCartWheelValues(Finite(cart._rearRightFinalTorque), Finite(cart._rearRightWheelRpm),
            Finite(cart._rearRightWheelRpmAbs), Finite(cart._rearRightWheelTraction), Finite(cart._rearRightWheelTractionApplied)));

    /// <summary>
    /// Writes the network state first and then the controller's private drive fields. Audio length
    /// is checked again because AudioParams is written by index.
    /// </summary>
    private static void RestoreCart(GolfCartController cart, GolfCartState state, GolfCartValues value)
    {
        Require(state.AudioParams.Length == value.AudioParameters.Count, "Cart audio schema changed.");
        state.Velocity = U(value.Velocity);
        state.SteeringWheelRotation = value.SteeringWheelRotation;
        state.Power = value.Power;
        state.FrontLeftWheelRpm = value.WheelRpms[0];
        state.FrontRightWheelRpm = value.WheelRpms[1];
        state.BackLeftWheelRpm = value.WheelRpms[2];
        state.BackRightRpm = value.WheelRpms[3];
        for (var i = 0; i < value.AudioParameters.Count; i++) state.AudioParams[i] = value.AudioParameters[i];
        GolfCartDriveValues drive = value.Drive;
        cart._currentPower = drive.CurrentPower; cart._boostInput = drive.BoostInput; cart._handBrakeInput = drive.HandBrakeInput;
        cart._accelerationFactor = drive.Acceleration; cart._accelerationFactorGoal = drive.AccelerationGoal;
        cart._accelerationFactorVel = drive.AccelerationVelocity; cart._engineLoadFactor = drive.EngineLoad;
        cart._engineLoadFactorSmoothed = drive.SmoothedEngineLoad; cart._brakeTorque = drive.BrakeTorque; cart._brakingFactor = drive.BrakingFactor;
        cart._maxWheelRpm = drive.MaxWheelRpm; cart._steeringAngle = drive.SteeringAngle; cart._steeringFactor = drive.Steering;
        cart._steeringFactorGoal = drive.SteeringGoal; cart._steeringFactorVel = drive.SteeringVelocity;
        cart._rigidBodyVelocity = U(drive.BodyVelocity); cart._rigidbodyPreviousVelocity = U(drive.PreviousBodyVelocity);
        cart._rigidBodyVelocitySqrMagnitude = drive.BodyVelocitySquared;
        cart._frontLeftFinalTorque = drive.FrontLeft.FinalTorque; cart._frontLeftWheelRpm = drive.FrontLeft.Rpm;
        cart._frontLeftWheelRpmAbs = drive.FrontLeft.AbsoluteRpm; cart._frontLeftWheelTraction = drive.FrontLeft.Traction;
        cart._frontLeftWheelTractionApplied = drive.FrontLeft.AppliedTraction;
        cart._frontRightFinalTorque = drive.FrontRight.FinalTorque; cart._frontRightWheelRpm = drive.FrontRight.Rpm;
        cart._frontRightWheelRpmAbs = drive.FrontRight.AbsoluteRpm; cart._frontRightWheelTraction = drive.FrontRight.Traction;
        cart._frontRightWheelTractionApplied = drive.FrontRight.AppliedTraction;
        cart._rearLeftFinalTorque = drive.BackLeft.FinalTorque; cart._rearLeftWheelRpm = drive.BackLeft.Rpm;
        cart._rearLeftWheelRpmAbs = drive.BackLeft.AbsoluteRpm; cart._rearLeftWheelTraction = drive.BackLeft.Traction;
        cart._rearLeftWheelTractionApplied = drive.BackLeft.AppliedTraction;
        cart._rearRightFinalTorque = drive.BackRight.FinalTorque; cart._rearRightWheelRpm = drive.BackRight.Rpm;
        cart._rearRightWheelRpmAbs = drive.BackRight.AbsoluteRpm; cart._rearRightWheelTraction = drive.BackRight.Traction;
        cart._rearRightWheelTractionApplied = drive.BackRight.AppliedTraction;
    }

    /// <summary>
    /// Throws on any mismatch and writes nothing. For carts, only the audio length is compared. For
    /// sleds, buffer, slot and availability lengths must match. Each slot must also be free of
    /// unique flags and tokens in both the snapshot and live state, with equal capacity.
    /// </summary>
    private static void ValidateRestoreShape(Binding binding, VehicleValues values)
    {
        if (binding.Cart != null)
        {
            Require(binding.CartState.AudioParams.Length == values.GolfCart.AudioParameters.Count, "Cart audio schema changed.");
            return;
        }
        ScrewStructureWithStorageMobileState state = binding.SledState;
        LogSledValues sled = values.LogSled;
        Require(state.VectorBuffer.Length == sled.VectorBuffer.Count && state.StorageSlots.Length == sled.StorageSlots.Count &&
            state.SlotAvailability.Length == sled.SlotAvailability.Count, "Mobile storage schema changed.");
        for (var i = 0; i < sled.StorageSlots.Count; i++)
        {
            StoredItemsData stored = state.StorageSlots[i];
            VehicleStorageSlot slot = sled.StorageSlots[i];
            // For example, a snapshot slot with capacity 4 fails if the live array now has 5
            // entries, or if either side is marked unique.
            Require(!slot.AreUnique && !slot.HasOpaqueToken && !stored.AreUnique && stored.ItemInstances.Length == slot.TokenCapacity,
                "Unique/opaque storage requires an item-instance adapter.");
            // Any token already present live would be left alongside restored counts, so it fails
            // here instead.
            for (var j = 0; j < stored.ItemInstances.Length; j++) Require(stored.ItemInstances[j] == null,
                "A storage token appeared before restoration.");
        }
    }

    /// <summary>
    /// Relies on a passed ValidateRestoreShape for index ranges and slots without tokens; only item
    /// id, count and unique flag are written for each slot.
    /// </summary>
    private static void RestoreSled(ScrewStructureWithStorageMobileState state, LogSledValues value)
    {
        state.GoldPlated = value.GoldPlated; state.ElectricityConnectorNum = value.ElectricityConnectorNum;
        state.IsActiveState = value.IsActiveState;
        for (var i = 0; i < value.VectorBuffer.Count; i++) state.VectorBuffer[i] = U(value.VectorBuffer[i]);
        for (var i = 0; i < value.StorageSlots.Count; i++)
        {
            StoredItemsData stored = state.StorageSlots[i];
            VehicleStorageSlot slot = value.StorageSlots[i];
            stored.ItemId = slot.ItemId; stored.Count = slot.Count; stored.AreUnique = slot.AreUnique;
        }
        for (var i = 0; i < value.SlotAvailability.Count; i++) state.SlotAvailability[i] = value.SlotAvailability[i];
    }

    /// <summary>
    /// Prepares a cart for a local save handoff under the shared guard. It checks the context and
    /// cart, fetches a live world-item manager, and calls Prepare. A failure after the handoff
    /// object exists quarantines its native writers and tells the caller not to retry.
    /// </summary>
    public static bool TryPrepareCartSaveHandoff(BoltEntity source, out CartSaveHandoff handoff, out string detail)
    {
        handoff = null;
        // This default detail is reported only when Enter refuses the call.
        detail = "Cart save handoff requires the selected game thread without reentry.";
        // The early return sits outside the try block, so a refused nested call does not clear the
        // outer call's _busy flag.
        if (!Enter()) return false;
        try
        {
            RequireContext();
            var binding = new Binding(source);
            RequireEmptySaveHandoffCart(binding);
            Require(SingletonBehaviour<WorldItemManager>.TryGetInstance(out WorldItemManager manager) && Live(manager), "The local world-item registry is unavailable.");
            handoff = new CartSaveHandoff(binding, manager);
            handoff.Prepare();
            detail = "Native cart writers suspended and local save record reserved. Cross-peer migration is not authorized.";
            return true;
        }
        catch (Exception error)
        {
            // Handoff stays null if the failure came before or during construction, so nothing is
            // quarantined.
            handoff?.QuarantineNativeWriters();
            detail = Failure(handoff == null ? "Cart save handoff rejected" : "Cart save handoff unconfirmed; do not retry", error);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Adds a check to the lifecycle checks: the Bolt entity must be frozen and its GameObject
    /// inactive in the hierarchy.
    /// </summary>
    private static void RequireSaveHandoffCart(Binding binding)
    {
        RequireLifecycleCart(binding);
        Require(binding.Entity.isFrozen && !binding.Entity.gameObject.activeInHierarchy,
            "Save handoff requires inactive/frozen vehicles with suspended native writers.");
    }
}
