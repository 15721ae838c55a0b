/*
 * Checks, moves and restores golf cart state during vehicle migration. It verifies that a cart and
 * its linked save record are the exact native classes, reserves save handoffs for occupied carts,
 * and acquires or prepares server driver authority. It also collects retained seat occupants and
 * captures, decodes and restores byte snapshots of known cart values. Each public entry point
 * calls Enter, runs Require checks whose failures land in its catch block, and clears _busy in
 * finally. The internal prepare and activate calls instead demand that _busy is already held by an
 * enclosing operation. Once native state may be partly changed, a failure quarantines writers or
 * reports Unconfirmed instead of simply rejecting.
 */
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Save;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    /// <summary>
    /// Chooses the check by whether an occupant map is registered for the cart. With no map it
    /// falls back to the stricter empty-cart check. With a map it checks the linked cart, saver and
    /// native classes itself, and then lets the registered occupants validate the cart.
    /// </summary>
    private static void RequireLifecycleCart(Binding binding)
    {
        // OccupantsFor yields null both for a null cart and for a cart whose native pointer has no
        // entry in OccupiedCartHandoffs.
        var occupants = OccupantsFor(binding.Cart);
        if (occupants is null)
            RequireEmptySaveHandoffCart(binding);
        else
        {
            // Comparing native pointers demands the very saver object the cart links to, not
            // merely one with equal values.
            Require(
                binding.Cart is not null &&
                    Live(binding.Saver) &&
                    binding.Cart._saver?.Pointer == binding.Saver.Pointer,
                "Occupied handoff lost its exact physical cart/saver.");
            RequireExactSaveType<GolfCartController>(binding.Cart);
            RequireExactSaveType<WorldItemSaver>(binding.Saver);
            // Unlike the empty path, LocalConnectionObserved is left out of this mask, because
            // this branch only runs when occupants are registered for the cart.
            Require(
                (Capture(binding).Blockers &
                    (VehiclePreservationBlockers.UnresolvedReference |
                     VehiclePreservationBlockers.LocalConnectionUnavailable |
                     VehiclePreservationBlockers.OpaqueSaveData)) == 0,
                "Occupied handoff has unresolved, opaque or unavailable native state.");
            occupants.RequireCart(binding);
        }
    }

    /// <summary>
    /// Admits only an unoccupied physical cart whose linked saver is the exact object and class
    /// expected. A local connection that is observed or unavailable, opaque save data, or any
    /// reference with a nonzero network id rejects it.
    /// </summary>
    private static void RequireEmptySaveHandoffCart(Binding binding)
    {
        Require(
            binding.Cart is not null && Live(binding.Saver) &&
                binding.Cart._saver?.Pointer == binding.Saver.Pointer,
            "Save handoff supports only a physical GolfCart with its exact linked WorldItemSaver; LogSled construction saves are unsupported.");
        RequireExactSaveType<GolfCartController>(binding.Cart);
        RequireExactSaveType<WorldItemSaver>(binding.Saver);
        var values = Capture(binding);
        // The mask includes LocalConnectionObserved, so a cart with any observed local occupant is
        // refused here even when no other blocker is set.
        Require(
            (values.Blockers &
                (VehiclePreservationBlockers.LocalConnectionObserved |
                 VehiclePreservationBlockers.LocalConnectionUnavailable |
                 VehiclePreservationBlockers.OpaqueSaveData)) == 0,
            "Occupied, unqualified or opaque carts cannot enter a save handoff.");
        // Each captured reference must carry network id 0. A single networked occupant or ghost
        // rejects the whole cart.
        foreach (var reference in values.References)
            Require(
                reference.NetworkId == 0,
                "Connected occupants or ghosts require their own lifecycle preservation.");
    }

    /// <summary>
    /// Turns a native save record into a CartSaveRecord value that is compared for equality after
    /// copying. Absent data is recorded as length -1, with a null version, zero type ids and zero
    /// power. For example, a record with null ItemStateData reads as length -1, version null, types
    /// 0 and 0, and power 0f.
    /// </summary>
    private static CartSaveRecord ReadCartSaveRecord(WorldItemState state)
    {
        RequireExactSaveType<WorldItemState>(state);
        Require(
            !string.IsNullOrEmpty(state.ObjectNameId) && state.State != global::Sons.Inventory.WIState.Destroyed,
            "Unnamed or destroyed save records cannot be reserved.");
        var data = state.ItemStateData;
        // Collected native data is refused before its Length is read.
        Require(data is null || !data.WasCollected, "Save data is unavailable.");
        var length = data is null ? -1 : data.Length;
        // Only null, zero-length or one-entry data passes. Two or more entries are rejected rather
        // than truncated, so no unknown entry is ever dropped from a copy.
        Require(length >= -1 && length <= 1,
            "Only absent, empty or single cart-power save data is supported; opaque entries cannot be dropped.");
        string? version = null;
        var baseType = 0;
        var cartType = 0;
        var power = 0f;
        if (length == 1)
        {
            // data is non-null here, because length 1 can only come from a present array.
            var item = data![0];
            // The single entry must be exactly GolfCartWorldItemStateData. A subclass or any other
            // data type fails before the cast.
            RequireExactSaveType<GolfCartWorldItemStateData>(item);
            var cart = item.Cast<GolfCartWorldItemStateData>();
            version = ((WorldItemStateData)cart).Version;
            // The base-class and cart-class StateDataTypeId are read through separate views and
            // kept apart, so a copy can reproduce both.
            baseType = item.StateDataTypeId;
            cartType = cart.StateDataTypeId;
            power = Finite(cart.Power);
        }
        var position = state.Position;
        var rotation = state.Rotation;
        return new(
            state.ObjectNameId, state.ItemId, state.State, state.RuntimeCreated,
            new(Finite(position.x), Finite(position.y), Finite(position.z)),
            new(Finite(rotation.x), Finite(rotation.y), Finite(rotation.z)),
            length, version, baseType, cartType, power);
    }

    /// <summary>
    /// Copies the record only if the source reads the same before and after the copy is built. A
    /// change in between throws, so no copy is returned.
    /// </summary>
    private static WorldItemState CopyCartSaveRecord(WorldItemState source)
    {
        var snapshot = ReadCartSaveRecord(source);
        var copy = MaterializeCartSaveRecord(snapshot);
        // Record equality covers every field captured by ReadCartSaveRecord, including length,
        // version, both type ids and power.
        Require(ReadCartSaveRecord(source) == snapshot, "Save data changed while copying; no reservation was made.");
        return copy;
    }

    /// <summary>
    /// Builds a fresh native WorldItemState from the snapshot. DataLength -1 gives null data, 0
    /// gives an empty array, and 1 gives one new cart entry.
    /// </summary>
    private static WorldItemState MaterializeCartSaveRecord(CartSaveRecord snapshot)
    {
        var copy = new WorldItemState
        {
            ObjectNameId = snapshot.Name,
            ItemId = snapshot.ItemId,
            State = snapshot.State,
            RuntimeCreated = snapshot.RuntimeCreated,
            Position = (Vector3S)U(snapshot.Position),
            Rotation = (Vector3S)U(snapshot.Rotation)
        };
        // Any negative length leaves ItemStateData null, which matches the -1 that
        // ReadCartSaveRecord produces for absent data.
        if (snapshot.DataLength >= 0)
        {
            var data = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<
                WorldItemStateData>(snapshot.DataLength);
            // A length of 0 keeps the newly allocated empty array, so a copy read back reports 0
            // rather than -1.
            if (snapshot.DataLength == 1)
            {
                var item = new GolfCartWorldItemStateData();
                ((WorldItemStateData)item).Version = snapshot.Version!;
                // Both StateDataTypeId values are written separately, the cart-class one here and
                // the base-class one after Power, so each reads back as captured.
                item.StateDataTypeId = snapshot.CartTypeId;
                item.Power = snapshot.Power;
                ((WorldItemStateData)item).StateDataTypeId = snapshot.BaseTypeId;
                data[0] = item;
            }
            copy.ItemStateData = data;
        }
        else
            copy.ItemStateData = null;
        // Reading the new object back and comparing it with the snapshot catches any setter that
        // changes or drops a value. In that case the copy is not returned.
        Require(ReadCartSaveRecord(copy) == snapshot, "Independent save-record materialization differs.");
        return copy;
    }

    /// <summary>
    /// Requires that the native object's class pointer equals T's registered class exactly.
    /// Subclasses, null objects and collected objects all fail.
    /// </summary>
    private static void RequireExactSaveType<T>(global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase value)
        where T : global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        // Running T's static constructor first makes sure the interop class pointer for T is set
        // up before it is compared.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
        Require(
            value is not null && !value.WasCollected &&
                global::Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(value.Pointer) ==
                    global::Il2CppInterop.Runtime.Il2CppClassPointerStore<T>.NativeClassPtr,
            "Unsupported or unavailable native save/controller class.");
    }

    /// <summary>The value's own static type is the exact class required.</summary>
    private static void RequireExactSaveType<T>(T value)
        where T : global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase =>
        RequireExactSaveType<T>((global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)value);

    /// <summary>
    /// Installs the cart writer hooks; support and warning are handed to CartWriterHooks.Install.
    /// </summary>
    internal static void InstallCartLifecycleHooks(Dortelio.Loader.HarmonySupportSnapshot support, System.Action<string> warning) =>
        CartWriterHooks.Install(support, warning);

    /// <summary>
    /// Delegates candidate discovery to CartWriterHooks; the result and outcome are whatever it
    /// reports.
    /// </summary>
    internal static bool TryGetGolfCartCandidates(out System.Collections.Generic.IReadOnlyList<UnityEngine.Behaviour> carts) =>
        CartWriterHooks.TryGetCandidates(out carts);

    /// <summary>
    /// Starts server-side driving of an idle cart. It must run on the server for the current
    /// authenticated driver. The cart must be owned, unfrozen and enabled, with initialized writer
    /// hooks, no occupant map, no hold, and settled physics.
    /// </summary>
    public static bool TryAcquireServerCartDriverAuthority(
        BoltEntity cart,
        BoltEntity driver,
        ControlPeer? authenticatedDriver,
        out CartDriverAuthority? authority,
        out string detail)
    {
        authority = null;
        // This default detail is what the caller receives when Enter refuses.
        detail = "Server cart authority requires the selected game thread.";
        if (!Enter()) return false;
        try
        {
            RequireContext();
            Require(
                BoltNetwork.isServer && authenticatedDriver?.ServerSession is not null &&
                    authenticatedDriver.IsCurrent,
                "The current authenticated remote-driver connection is required.");
            var binding = new Binding(cart);
            Require(
                binding.Cart is not null && cart.isOwner && !cart.isFrozen &&
                    binding.Cart.enabled,
                "The server must own an active physical cart.");
            CartWriterHooks.RequireInitialized(binding.Cart);
            // Direct acquisition applies only once every migration hold has been released. Held or
            // occupied carts must go through the prepare and activate pair instead.
            Require(
                OccupantsFor(binding.Cart) is null &&
                    !CartWriterHooks.IsHeld(binding.Cart),
                "The cart and occupant migration barrier must finish before motor acquisition.");
            RequireSettledServerCart(binding);
            var created = new CartDriverAuthority(binding, driver, authenticatedDriver);
            // Identity is checked before registration, so a mismatched authority is never added to
            // CartDriverAuthorityHooks.
            created.RequireIdentity();
            CartDriverAuthorityHooks.Add(created);
            // authority is assigned only after registration succeeds. A failure in Start is then
            // quarantined, while a failure before Add leaves authority null and nothing to
            // quarantine.
            authority = created;
            created.Start();
            detail = "Exact server cart motor acquired with neutral input; original player controls and camera are not changed.";
            return true;
        }
        catch (System.Exception exception)
        {
            authority?.Quarantine(exception.Message);
            detail = Failure("Server cart authority rejected or held unconfirmed", exception);
            return false;
        }
        finally
        {
            // Releases the busy flag on every exit path, including the early Enter refusal.
            _busy = false;
        }
    }

    /// <summary>
    /// The controller's stored velocities must be zero. The body must also be kinematic, or
    /// sleeping with zero linear and angular velocity. Unity's Vector3 equality treats differences
    /// with squared magnitude below about 1e-10 as equal, so motion under roughly 1e-5 still counts
    /// as settled.
    /// </summary>
    private static void RequireSettledServerCart(Binding binding)
    {
        Require(
            binding.Cart._rigidBodyVelocity == UnityEngine.Vector3.zero &&
                binding.Cart._rigidbodyPreviousVelocity == UnityEngine.Vector3.zero &&
                (binding.Body.isKinematic ||
                    (binding.Body.IsSleeping() && binding.Body.velocity == UnityEngine.Vector3.zero &&
                        binding.Body.angularVelocity == UnityEngine.Vector3.zero)),
            "Acquire server authority only at the settled cart barrier.");
    }

    /// <summary>
    /// Builds an authority for a held, occupied replacement cart without registering or starting
    /// it. Activation is left to TryActivatePreparedServerCartDriverAuthority after the holds are
    /// released. It does not call Enter, and it leaves _busy alone because the enclosing operation
    /// owns it.
    /// </summary>
    internal static bool TryPrepareServerCartDriverAuthority(
        BoltEntity cart,
        BoltEntity driver,
        ControlPeer peer,
        out CartDriverAuthority? authority,
        out string detail)
    {
        authority = null;
        try
        {
            // Running inside a fixed physics step is refused, as is being called outside the
            // enclosing operation on its selected thread.
            Require(
                _busy && OnSelectedThread() && !_reentered &&
                    !UnityEngine.Time.inFixedTimeStep,
                "Prepared cart authority requires the enclosing vehicle operation on its selected thread.");
            RequireContext();
            Require(
                BoltNetwork.isServer && peer?.ServerSession is not null && peer.IsCurrent,
                "Prepared cart authority requires the authenticated remote driver.");
            var binding = new Binding(cart);
            // These conditions are the reverse of direct acquisition: the cart must still be held
            // and occupied. It also must not already have an acquired authority.
            Require(
                binding.Cart is not null && cart.isOwner &&
                    CartWriterHooks.IsHeld(binding.Cart) &&
                    OccupantsFor(binding.Cart) is not null &&
                    !CartDriverAuthorityHooks.IsAcquired(binding.Cart),
                "Prepare only the exact held, occupied server-owned replacement cart.");
            CartWriterHooks.RequireInitialized(binding.Cart);
            RequireSettledServerCart(binding);
            var created = new CartDriverAuthority(binding, driver, peer);
            created.RequireIdentity();
            // No quarantine is needed on failure, because nothing has been registered or started
            // yet.
            authority = created;
            detail = "Exact server cart motor prepared without releasing writers or changing native policy.";
            return true;
        }
        catch (System.Exception exception)
        {
            detail = Failure("Server cart preparation rejected", exception);
            return false;
        }
    }

    /// <summary>
    /// Completes a prepared authority once the stock cart and occupant holds are gone. The
    /// authority is registered, started and its prepared input committed, in that order.
    /// </summary>
    internal static bool TryActivatePreparedServerCartDriverAuthority(
        CartDriverAuthority authority,
        out string detail)
    {
        var registered = false;
        try
        {
            Require(_busy && OnSelectedThread() && !_reentered && authority is not null &&
                !UnityEngine.Time.inFixedTimeStep,
                "Prepared activation requires the enclosing vehicle release operation.");
            authority.RequirePrepared();
            authority.RequirePreparedInput();
            // The occupant map must already be unregistered and the writer hold released, which is
            // the opposite of what preparation required.
            Require(
                OccupantsFor(authority._binding.Cart) is null &&
                    !CartWriterHooks.IsHeld(authority._binding.Cart),
                "Release and unregister the exact stock cart/occupant holds before motor activation.");
            CartDriverAuthorityHooks.Add(authority);
            // Once registered, a later failure must quarantine the authority, because it is
            // already visible to CartDriverAuthorityHooks.
            registered = true;
            authority.Start();
            authority.CommitPreparedInput();
            detail = "Prepared server cart motor activated synchronously after stock writer release.";
            return true;
        }
        catch (System.Exception exception)
        {
            if (registered) authority.Quarantine(exception.Message);
            detail = Failure("Prepared cart activation rejected or unconfirmed", exception);
            return false;
        }
    }

    /// <summary>
    /// Moves an occupied cart's bindings to a distinct, owned, empty replacement of the same prefab
    /// and reserves the source's save record. The occupant map is registered before the save
    /// handoff is prepared.
    /// </summary>
    public static bool TryPrepareOccupiedCartSaveHandoff(
        BoltEntity source,
        BoltEntity replacement,
        System.Collections.Generic.IReadOnlyList<VehicleOccupantReplacement> replacements,
        out CartSaveHandoff? handoff,
        out string detail)
    {
        handoff = null;
        detail = "Occupied cart preparation requires the selected game thread without reentry.";
        if (!Enter()) return false;
        CartOccupants? occupants = null;
        try
        {
            RequireContext();
            var first = new Binding(source);
            var second = new Binding(replacement);
            Require(
                first.Entity.isOwner && second.Entity.isOwner &&
                    first.Id != second.Id && first.Prefab == second.Prefab &&
                    first.Cart is not null && second.Cart is not null,
                "An occupied cart and a distinct new owned cart of the exact prefab are required.");
            CartWriterHooks.RequireInitialized(first.Cart);
            CartWriterHooks.RequireInitialized(second.Cart);
            // The replacement must itself qualify as an empty save-handoff cart before any
            // occupants are moved onto it.
            RequireEmptySaveHandoffCart(second);
            Require(
                Endnight.Types.SingletonBehaviour<WorldItemManager>.TryGetInstance(out var manager) && Live(manager),
                "The local world-item registry is unavailable.");
            occupants = new CartOccupants(first, second, replacements);
            occupants.Register();
            // handoff is assigned before Prepare runs, so a failure inside Prepare takes the
            // quarantine branch below.
            handoff = new CartSaveHandoff(first, manager);
            handoff.Prepare();
            detail = "Occupied bindings moved to the held replacement; source save reserved. Retire only the source cart, then bind the exact prepared replacement.";
            return true;
        }
        catch (System.Exception exception)
        {
            // Before a handoff exists, undoing the occupant registration is enough. After that,
            // native writers may be partly changed, so they are quarantined and both carts stay
            // held.
            if (handoff is null) occupants?.Unregister();
            else handoff.QuarantineNativeWriters();
            detail = Failure(
                handoff is null ? "Occupied cart preparation rejected" : "Occupied cart preparation unconfirmed; keep both carts held",
                exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Occupant maps are keyed by the controller's native pointer, not by the managed wrapper.
    /// </summary>
    private static CartOccupants? OccupantsFor(GolfCartController? cart)
    {
        return cart is not null && OccupiedCartHandoffs.TryGetValue(cart.Pointer, out var occupants)
            ? occupants : null;
    }

    /// <summary>
    /// Registers an occupant map for a cart from caller-supplied replacement pairs, with no
    /// replacement cart. The participant wraps the same binding and no native state is changed.
    /// </summary>
    public static bool TryCaptureOccupiedCartParticipant(
        BoltEntity original,
        System.Collections.Generic.IReadOnlyList<VehicleOccupantReplacement> replacements,
        out CartOccupiedParticipant? participant,
        out string detail)
    {
        participant = null;
        detail = "Cart participant capture requires the selected game thread without reentry.";
        if (!Enter()) return false;
        CartOccupants? occupants = null;
        try
        {
            RequireContext();
            var values = new Binding(original);
            Require(values.Cart is not null, "A physical GolfCart is required.");
            CartWriterHooks.RequireInitialized(values.Cart);
            occupants = new CartOccupants(values, null, replacements);
            occupants.Register();
            participant = new CartOccupiedParticipant(values);
            detail = "Exact occupant map and retained local references captured without native mutation.";
            return true;
        }
        catch (System.Exception exception)
        {
            // The map is unregistered on any failure, including one thrown while constructing the
            // participant after Register.
            occupants?.Unregister();
            detail = Failure("Mapped cart participant capture rejected", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Arms the occupant writer hooks under the same Enter guard. The detail text tells the caller
    /// to acquire occupant holds on a later frame.
    /// </summary>
    public static bool TryArmOccupiedCartWriterHooks(out string detail)
    {
        detail = "Occupant writer arming requires the selected game thread without reentry.";
        if (!Enter()) return false;
        try
        {
            RequireContext();
            CartOccupantWriterHooks.Arm();
            detail = "Qualified cart action, ghost, Vail, seated local player and IK entries armed passively. Acquire exact occupant holds on a later frame; remote player rigs and native continuations remain separate.";
            return true;
        }
        catch (System.Exception exception)
        {
            detail = Failure("Occupant writer arming rejected", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Holds the source cart and reserves its save record, with occupants taken from the cart's own
    /// seats rather than from a caller list. No replacement cart is involved at this stage.
    /// </summary>
    public static bool TryPrepareOccupiedCartSourceSaveHandoff(
        BoltEntity source,
        out CartSaveHandoff? handoff,
        out string detail)
    {
        handoff = null;
        detail = "Source-only cart preparation requires the selected game thread without reentry.";
        if (!Enter()) return false;
        CartOccupants? occupants = null;
        try
        {
            RequireContext();
            var values = new Binding(source);
            Require(values.Cart is not null && source.isOwner, "The exact physical cart owner is required.");
            CartWriterHooks.RequireInitialized(values.Cart);
            Require(
                Endnight.Types.SingletonBehaviour<WorldItemManager>.TryGetInstance(out var manager) && Live(manager),
                "The local save registry is unavailable.");
            // The occupant pairs come from CaptureRetainedOccupantPairs, so every seated ghost
            // must pass its checks before anything is registered.
            occupants = new CartOccupants(values, null, CaptureRetainedOccupantPairs(values));
            occupants.Register();
            handoff = new CartSaveHandoff(values, manager);
            handoff.Prepare();
            detail = "Source cart/save held and IK parked independently; replacement is not required until binding. External occupant quiescence remains caller-owned.";
            return true;
        }
        catch (System.Exception exception)
        {
            if (handoff is null) occupants?.Unregister();
            else handoff.QuarantineNativeWriters();
            detail = Failure(handoff is null ? "Source-only cart preparation rejected" : "Source preparation unconfirmed; keep held", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Works like the overload that takes replacements, but pairs each occupant with itself through
    /// CaptureRetainedOccupantPairs.
    /// </summary>
    public static bool TryCaptureOccupiedCartParticipant(
        BoltEntity original,
        out CartOccupiedParticipant? participant,
        out string detail)
    {
        participant = null;
        detail = "Cart participant capture requires the selected game thread without reentry.";
        if (!Enter()) return false;
        CartOccupants? occupants = null;
        try
        {
            RequireContext();
            var values = new Binding(original);
            Require(values.Cart is not null, "A physical GolfCart is required.");
            CartWriterHooks.RequireInitialized(values.Cart);
            occupants = new CartOccupants(values, null, CaptureRetainedOccupantPairs(values));
            occupants.Register();
            participant = new CartOccupiedParticipant(values);
            detail = "Exact local occupant handles and cart schema captured without native mutation.";
            return true;
        }
        catch (System.Exception exception)
        {
            occupants?.Unregister();
            detail = Failure("Cart participant capture rejected", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Whether a seated ghost's action machine is the exact native Vail player action. No
    /// qualification of that class is recorded, so every action machine is refused.
    /// </summary>
    private static bool TryQualifyPlayerAction(global::Il2CppSystem.Object? action, out nint pointer, out string detail)
    {
        pointer = action is null || action.WasCollected ? 0 : action.Pointer;
        detail = "No native qualification of the Vail player action is recorded for this game build.";
        return false;
    }

    /// <summary>
    /// Collects the cart's seated occupants as self-pairs. It walks the four connected slots and
    /// skips empty ones. The driver in slot 0 contributes a second entity from its own slot 0. At
    /// most five identities fit: four seats plus the driver's own entry. An empty cart is rejected.
    /// </summary>
    private static VehicleOccupantReplacement[] CaptureRetainedOccupantPairs(Binding binding)
    {
        var pairs = new System.Collections.Generic.List<VehicleOccupantReplacement>();
        var seenGhosts = new System.Collections.Generic.HashSet<ulong>();
        // Resolves one network id to an entity and checks it as a seated ghost: a Vail facade
        // whose action is qualified, and a transform replicator that is the same entity with a
        // nonzero id. Then it records the pair.
        BoltEntity capture(ulong networkId)
        {
            var entity = RequireCartEndpoint(networkId);
            // The count is checked before adding, so the list can never pass five entries.
            Require(pairs.Count < 5, "The local and remote occupant identity set is full.");
            // HashSet.Add returns false for an id already seen, so the same ghost in two seats, or
            // as both seat and driver entry, rejects the capture.
            Require(seenGhosts.Add(networkId), "Duplicate seat identities are unsafe.");
            Require(entity.TryFindState<IVailAnimationFacade>(out var vail), "A seated ghost native owner is missing.");
            Require(
                TryQualifyPlayerAction(vail.ActionMachine, out _, out _),
                "A seated ghost action owner is not the qualified exact Vail rig.");
            Require(
                entity.TryGetComponent<SimulationTransformReplicator>(out var replicator) &&
                    replicator is not null && Live(replicator) &&
                    ReferenceEquals(replicator.TryCast<BoltEntity>(), entity),
                "A seated ghost transform replicator is missing or mismatched.");
            ulong transformId;
            // A disposed replicator is reported as an InvalidOperationException with its own
            // message rather than as the raw disposal exception.
            try { transformId = ((BoltEntity)replicator).networkId.PackedValue; }
            catch (System.ObjectDisposedException) { throw new System.InvalidOperationException("A seated ghost transform replicator was disposed."); }
            Require(
                transformId != 0,
                "A seated ghost transform replicator identity is unavailable.");
            // Only the presence of the concrete VailAnimationFacade matters; the cast result is
            // discarded.
            _ = vail.TryCast<global::Sons.AnimatorHelpers.Vail.VailAnimationFacade>() ?? throw new System.InvalidOperationException("A seated Vail facade is unavailable.");
            // A retained occupant is paired with itself, as ResolveOccupant pairs a named one.
            pairs.Add(new(entity, entity));
            return entity;
        }
        for (var slot = 0; slot < 4; slot++)
        {
            var networkId = binding.CartState.ConnectedSlots.GetValueNetworkId(slot).PackedValue;
            if (networkId == 0) continue;
            var occupant = capture(networkId);
            // For slot 0 the occupant's own IGolfCartState must expose four slots. Its slot 0 id
            // is captured as a further identity.
            if (slot == 0)
            {
                Require(
                    occupant.TryFindState<IGolfCartState>(out var driver) &&
                        driver.ConnectedSlots.Length == 4,
                    "The physical driver slot does not name the exact driver ghost.");
                capture(driver.ConnectedSlots.GetValueNetworkId(0).PackedValue);
            }
        }
        Require(pairs.Count > 0 && pairs.Count <= 5, "At least one exact settled seat occupant is required.");
        return pairs.ToArray();
    }

    /// <summary>
    /// Snapshots a held cart, meaning one that is frozen and inactive. It captures and encodes the
    /// cart data twice and compares the bytes. The snapshot is returned only if both encodings
    /// match, the binding still matches and no reentry occurred.
    /// </summary>
    public static bool TryCaptureGolfCartSnapshot(
        BoltEntity source,
        out GolfCartMigrationSnapshot? snapshot,
        out string detail)
    {
        snapshot = null;
        detail = "GolfCart snapshot capture is unavailable or reentrant.";
        if (!Enter()) return false;
        try
        {
            RequireContext();
            var values = new Binding(source);
            Require(
                values.Cart is not null && source.isFrozen &&
                    !source.gameObject.activeSelf,
                "A held physical GolfCart is required.");
            var data = CaptureCartSnapshotData(values);
            var payload = EncodeCartSnapshot(data);
            // The second capture and byte comparison detect any cart value or seat identity that
            // changed while the first encoding was built.
            Require(
                values.Matches() &&
                    System.MemoryExtensions.SequenceEqual(
                        (System.ReadOnlySpan<byte>)payload,
                        EncodeCartSnapshot(CaptureCartSnapshotData(values))) && !_reentered,
                "Cart state or occupant identities changed during snapshot capture.");
            snapshot = new(payload, values.Id, values.Prefab, data.Seats);
            detail = "Known cart values, fresh transform seeds and stable seat identities captured; no old network/physics history included.";
            return true;
        }
        catch (System.Exception exception)
        {
            detail = Failure("GolfCart snapshot capture rejected", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Validates a received payload against the expected original network id and copies it into a
    /// new snapshot. It does no Enter or game-thread check, so live checks against the cart still
    /// have to follow.
    /// </summary>
    public static bool TryDecodeGolfCartSnapshot(
        System.ReadOnlySpan<byte> payload,
        ulong expectedOriginalNetworkId,
        out GolfCartMigrationSnapshot? snapshot,
        out string detail)
    {
        snapshot = null;
        try
        {
            var data = DecodeCartSnapshot(payload, expectedOriginalNetworkId);
            snapshot = new(
                payload.ToArray(), data.OriginalNetworkId, data.PrefabId, data.Seats);
            detail = "Bounded known-state payload validated; live native and lifecycle preflight is still required.";
            return true;
        }
        catch (System.Exception exception)
        {
            detail = Failure("GolfCart snapshot rejected", exception);
            return false;
        }
    }

    /// <summary>
    /// Writes a snapshot onto a held replacement owned by this peer. The replacement must have the
    /// captured prefab, a network id different from the original, and exactly the captured
    /// occupants already bound. The result is Rejected before any write, Applied after a matching
    /// readback, and Unconfirmed if anything fails once writing has begun.
    /// </summary>
    public static BoltMigrationMutationResult TryRestoreGolfCartSnapshot(
        BoltEntity replacement,
        GolfCartMigrationSnapshot? snapshot,
        out string detail)
    {
        detail = "GolfCart snapshot restoration is unavailable or reentrant.";
        if (!Enter()) return BoltMigrationMutationResult.Rejected;
        var writing = false;
        try
        {
            RequireContext();
            Require(snapshot is not null, "A validated cart snapshot is required.");
            // The snapshot is re-encoded and decoded again, so restoration never trusts values
            // that have not been validated.
            var data = DecodeCartSnapshot(snapshot.Encode(), snapshot.OriginalNetworkId);
            var values = new Binding(replacement);
            Require(
                values.Cart is not null && values.Entity.isOwner &&
                    values.Id != data.OriginalNetworkId &&
                    values.Prefab == data.PrefabId && values.Entity.isFrozen &&
                    !values.Entity.gameObject.activeSelf,
                "Restore requires the held new actual owner of the captured physical-cart prefab.");
            var expected = Capture(values);
            // Audio parameters must have the same length on both carts, because they are written
            // back in place of the replacement's own.
            Require(
                values.CartState.AudioParams.Length == data.AudioParameters.Length,
                "Replacement audio parameter schema differs from the captured cart.");
            Require(
                (expected.Blockers &
                    (VehiclePreservationBlockers.UnresolvedReference |
                     VehiclePreservationBlockers.LocalConnectionUnavailable |
                     VehiclePreservationBlockers.OpaqueSaveData)) == 0,
                "Replacement contains unknown or unavailable native state.");
            ResolveCartSeats(data.Seats);
            // Every one of the four raw slot ids must already equal the captured seat id, so
            // occupants are bound before cart values are written.
            for (var i = 0; i < 4; i++)
                Require(
                    values.CartState.ConnectedSlots.GetValueNetworkId(i).PackedValue ==
                        data.Seats[i].NetworkId,
                    "Bind the exact retained occupants before restoring known cart values.");
            // Seeds are prepared before writing, so a failure while preparing them still counts as
            // Rejected.
            var seeds = PrepareCartNetworkSeeds(values, data.Transforms);
            var writes = new GolfCartValues(
                data.Velocity, data.Steering, data.Power, data.WheelRpms,
                data.AudioParameters, data.Drive);
            Require(values.Matches() && !_reentered,
                "Replacement changed before known-state writes.");
            // From here on the native cart may be partly written, so any failure reports Unconfirmed
            // instead of Rejected and the restore must not be replayed.
            writing = true;
            RestoreCart(values.Cart, values.CartState, writes);
            RestoreBody(values.Body, data.Body);
            RestoreCartNetworkSeeds(values, data.Transforms, seeds);
            Require(values.Matches() && !_reentered,
                "Replacement changed during known-state writes.");
            // Each restored value is read back and compared field by field with the decoded data.
            var actual = Capture(values);
            Require(actual.Body == data.Body &&
                actual.GolfCart.Drive == data.Drive &&
                actual.GolfCart.Velocity == data.Velocity &&
                actual.GolfCart.SteeringWheelRotation == data.Steering &&
                actual.GolfCart.Power == data.Power &&
                Equal(actual.GolfCart.WheelRpms, data.WheelRpms) &&
                Equal(actual.GolfCart.AudioParameters, data.AudioParameters),
                "Cart known-state readback differs.");
            // The seat ids are checked again, so the writes must not have changed any slot.
            for (var i = 0; i < 4; i++)
                Require(values.CartState.ConnectedSlots.GetValueNetworkId(i).PackedValue ==
                    data.Seats[i].NetworkId, "Restored raw seat identity differs.");
            detail = "Known cart/body/seat values restored with fresh authoritative transform storage; save and local occupant lifecycles remain separate.";
            return BoltMigrationMutationResult.Applied;
        }
        catch (System.Exception exception)
        {
            detail = Failure(writing ? "Cart snapshot restoration unconfirmed; do not replay" : "Cart snapshot restoration rejected", exception);
            return writing ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
        }
        finally { _busy = false; }
    }
}
