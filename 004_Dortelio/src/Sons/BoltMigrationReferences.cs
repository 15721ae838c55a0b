/*
 * Captures Bolt network-state value slots on locally owned entities that still hold an old network
 * ID, and later overwrites each captured slot with one replacement entity's ID. Capture either
 * takes an explicit slot list, or scans loaded owned entities for matching root Entity/NetworkId
 * properties and asks a policy to approve each one. Both paths end in TryCaptureSlots, which
 * builds a single-use Repair. A SlotBinding pins each slot, and every read or write goes through a
 * StorageView that first re-proves the native object chain, while RunBinding and EntityBinding pin
 * the session and entities. All entry points share a thread-static busy flag, and a nested call
 * makes the outer operation fail.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Sons;

/// <summary>
/// Repairs Bolt.NetworkValue references from an old network ID to one host
/// replacement.  The repair is an exact enrollment-thread operation.
/// </summary>
public static class BoltMigrationReferences
{
    /// <summary>
    /// Thread-static, so each thread has its own guard. It is set for the duration of any capture
    /// or repair on this thread, and a call that finds it set refuses and marks re-entry.
    /// </summary>
    [ThreadStatic]
    private static bool _busy;

    /// <summary>
    /// Set by a refused nested call, so the outer operation, which cleared it on entry, fails at
    /// its next check. It is reset only when a new outermost operation starts.
    /// </summary>
    [ThreadStatic]
    private static bool _reentered;

    /// <summary>
    /// Entry point for explicit slots. It checks the thread and the re-entry guard, then delegates.
    /// Any exception from binding or native reads becomes a false result, with the exception type
    /// name in detail.
    /// </summary>
    public static bool TryCapture(ulong oldNetworkId, IReadOnlyList<BoltMigrationReferenceSlot> slots,
        out IBoltMigrationReferenceRepair repair, out string detail)
    {
        repair = null;
        // Preset so the thread check below can return false without assigning detail again.
        detail = "Reference capture requires the initialized, selected enrollment game thread.";
        if (!OnSelectedThread()) return false;
        if (_busy) { _reentered = true; detail = "Reference capture cannot re-enter repair."; return false; }
        _busy = true; _reentered = false;
        try { return TryCaptureSlots(oldNetworkId, slots, out repair, out detail); }
        catch (Exception e) { detail = "Reference capture rejected: " + e.GetType().Name + "."; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Shared validation for both capture paths. Callers own the busy flag, so this method does not
    /// test it. Every slot is bound, read and checked for the old ID, and all views are re-read
    /// after the loop, so a change caused during binding is caught before a Repair is built.
    /// </summary>
    private static bool TryCaptureSlots(ulong oldNetworkId, IReadOnlyList<BoltMigrationReferenceSlot> slots,
        out IBoltMigrationReferenceRepair repair, out string detail)
    {
        repair = null;
        // Zero is refused as the old ID. An empty list is accepted and produces a repair that
        // changes nothing.
        if (oldNetworkId == 0 || slots == null) { detail = "A nonzero old ID and an explicit slot list are required."; return false; }
        if (!Supported()) { detail = "Reference repair requires the recognized, Harmony-safe game build."; return false; }
        // Throws on an unexpected native layout, and the caller's catch turns that into a
        // rejection.
        RequireLayout();

        // Snapshots the thread, socket and server/client role now. Every later Matches call
        // compares against this snapshot.
        var run = new RunBinding();
        if (!run.Matches()) { detail = "Bolt is not running in a stable network role."; return false; }

        var seen = new HashSet<BoltMigrationReferenceSlot>();
        var bindings = new List<SlotBinding>();
        var views = new List<StorageView>();
        var backingValues = new HashSet<(nint, int)>();
        int count = slots.Count;
        for (int i = 0; i < count; i++)
        {
            var slot = slots[i];
            // A slot equal to one already processed is skipped rather than rejected, so duplicates
            // in the input do no harm.
            if (!seen.Add(slot)) continue;
            // The holder may not be the entity being replaced, and root property indexes are
            // limited to 0 through 1023.
            if (slot.HolderNetworkId == 0 || slot.HolderNetworkId == oldNetworkId ||
                slot.PropertyIndex < 0 || slot.PropertyIndex >= 1024)
            {
                detail = "A reference slot has an invalid holder or root property index."; return false;
            }
            // Throws if the holder is not a live, locally owned entity, or if the property is not
            // an exact Entity or NetworkId property.
            var binding = SlotBinding.Capture(slot);
            var current = binding.CurrentStorage();
            // Two slots that resolve to the same values array and value index would be written
            // twice, so such aliasing rejects the capture. For example, two property indexes that
            // both compute ValueIndex 7 in the same array collide here.
            if (!current.Matches(oldNetworkId) ||
                !backingValues.Add((current.Values.Pointer, binding.ValueIndex)))
            {
                detail = "A reference slot does not contain the old ID, or aliases another slot.";
                return false;
            }
            bindings.Add(binding); views.Add(current);
        }
        // The input count is compared again in case the list grew or shrank while bindings were
        // captured.
        if (slots.Count != count || !run.Matches() || _reentered)
        { detail = "The reference capture context changed."; return false; }
        foreach (var view in views)
            if (!view.Matches(oldNetworkId) || _reentered)
            { detail = "A reference binding changed during capture."; return false; }
        if (!run.Matches() || _reentered) { detail = "The network role changed during reference capture."; return false; }
        // Only the bindings are kept. Views are rebuilt at repair time because storage can be
        // replaced in between.
        repair = new Repair(oldNetworkId, run, bindings.ToArray());
        detail = bindings.Count == 0
            ? "Captured zero explicit reference slots."
            : "Captured " + bindings.Count + " explicit Bolt reference slots.";
        return true;
    }

    /// <summary>
    /// Captures every exact Bolt.NetworkValue&lt;BoltEntity/NetworkId&gt; alias
    /// for the old ID in loaded, locally owned entities, including inactive ones.
    /// A policy refusal rejects the entire operation.  Holders owned by another
    /// host remain outside this capture domain.
    /// </summary>
    public static bool TryCaptureLoadedReferences(ulong oldNetworkId,
        Func<BoltMigrationReferenceSlot, string, BoltMigrationReferenceKind, bool> policy,
        out IBoltMigrationReferenceRepair repair, out string detail)
    {
        repair = null;
        detail = "Loaded reference capture requires the selected enrollment game thread.";
        if (!OnSelectedThread()) return false;
        // This branch is also reached when a policy callback calls back into this class; the flag
        // set here then makes the outer capture fail.
        if (_busy) { _reentered = true; detail = "Loaded reference capture cannot re-enter capture or repair."; return false; }
        _busy = true; _reentered = false;
        try
        {
            if (oldNetworkId == 0 || policy == null)
            { detail = "A nonzero old ID and an explicit reference policy are required."; return false; }
            if (!Supported()) { detail = "Loaded reference capture requires the recognized, Harmony-safe game build."; return false; }
            RequireLayout();
            var run = new RunBinding();
            if (!run.Matches()) { detail = "Bolt is not running in a stable network role."; return false; }
            // The old entity may already be gone. In that case the stable-context check requires
            // that it stays absent.
            BoltEntity oldUnity = BoltNetwork.FindEntity(new Bolt.NetworkId(oldNetworkId));
            var oldBinding = oldUnity == null ? null : new EntityBinding(oldUnity, oldNetworkId);
            // Re-proves that no nested call happened, that the network run is unchanged, and that
            // the old entity is either still the same binding or still unregistered. It runs
            // around every policy call because the policy can run arbitrary code.
            bool StableCaptureContext()
            { return !_reentered && run.Matches() && (oldBinding == null
                ? BoltNetwork.FindEntity(new Bolt.NetworkId(oldNetworkId)) == null
                : oldBinding.Matches()) && !_reentered; }
            // Throws on any inconsistency found while scanning, and the catch below turns that
            // into a rejection.
            LoadedReference[] references = DiscoverLoadedReferences(oldNetworkId);
            var approved = new List<BoltMigrationReferenceSlot>(references.Length);
            foreach (var loaded in references)
            {
                if (!StableCaptureContext() || !loaded.Matches(oldNetworkId))
                { detail = "The loaded reference capture context changed before policy approval."; return false; }
                // The policy sees the slot, the property name and the kind. A single refusal
                // aborts the whole capture rather than skipping that reference.
                bool allowed = policy(loaded.Binding.Slot, loaded.Name, loaded.Kind);
                if (!StableCaptureContext() || !loaded.Matches(oldNetworkId))
                { detail = "The policy changed or re-entered the loaded reference capture context."; return false; }
                if (!allowed)
                { detail = "The policy did not approve a matching loaded Bolt reference: " + loaded.Binding.Slot + "."; return false; }
                approved.Add(loaded.Binding.Slot);
            }
            // After all approvals, every reference is re-read, so a policy call that changed an
            // earlier reference is caught.
            foreach (var loaded in references)
                if (!loaded.Matches(oldNetworkId))
                { detail = "A loaded reference changed during policy approval."; return false; }
            if (!StableCaptureContext())
            { detail = "The old entity or network run changed during loaded reference capture."; return false; }
            // Approved slots get the same checks as an explicit capture. This works while _busy is
            // set because TryCaptureSlots does not test the flag.
            if (!TryCaptureSlots(oldNetworkId, approved, out IBoltMigrationReferenceRepair slotRepair, out detail))
                return false;
            if (!StableCaptureContext())
            { detail = "The old entity or network run changed during explicit slot validation."; return false; }
            // The cast holds because TryCaptureSlots only produces Repair instances. The
            // LoadedCapture lets the repair rediscover references and refuse if the set has
            // changed.
            repair = new LoadedRepair((Repair)slotRepair, new LoadedCapture(oldNetworkId, references));
            detail = "Captured " + references.Length + " policy-approved loaded Bolt references; " +
                "Unity references are not covered.";
            return true;
        }
        catch (Exception e)
        { detail = "Loaded reference capture rejected: " + e.GetType().Name + ": " + e.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Scans every loaded BoltEntity, including inactive ones returned by FindObjectsOfTypeAll. It
    /// returns one LoadedReference for each root Entity/NetworkId property on a locally owned,
    /// registered entity whose value equals oldId. Any inconsistency throws instead of being
    /// skipped, so callers get all matches or none.
    /// </summary>
    private static unsafe LoadedReference[] DiscoverLoadedReferences(ulong oldId)
    {
        var loaded = UnityEngine.Resources.FindObjectsOfTypeAll<BoltEntity>();
        // More than 4096 loaded entities is treated as a failure rather than scanned partially.
        if (loaded == null || loaded.WasCollected || loaded.Length > 4096)
            throw new InvalidOperationException("Loaded Bolt entity snapshot is unavailable or exceeds 4096 entities.");
        var found = new List<LoadedReference>();
        var ids = new HashSet<ulong>();
        int properties = 0;
        foreach (var unity in loaded)
        {
            // Destroyed, unattached and remotely owned entities are skipped silently, because they
            // are outside the capture domain.
            if (unity == null || unity.WasCollected || !unity || !unity.isAttached || !unity.isOwner) continue;
            ulong holderId = unity.networkId.PackedValue;
            if (holderId == 0 || holderId == oldId) continue;
            // Only the object the registry returns for this ID counts. A second loaded object
            // reporting the same ID but not registered is skipped.
            var registered = BoltNetwork.FindEntity(new Bolt.NetworkId(holderId));
            if (registered == null || registered.WasCollected || !registered ||
                registered.Pointer != unity.Pointer) continue;
            var binding = new EntityBinding(unity, holderId);
            if (!binding.Matches() || !binding.Backing.IsOwner)
                throw new InvalidOperationException("Loaded reference holder changed during discovery.");
            // A holder ID reached twice through registered objects means the snapshot is
            // inconsistent.
            if (!ids.Add(holderId)) throw new InvalidOperationException("Duplicate loaded reference holder.");
            var state = binding.Backing.Serializer?.TryCast<Bolt.NetworkState>();
            if (state == null || state.WasCollected) throw new InvalidOperationException("Loaded reference holder has no state.");
            var meta = state.Meta;
            if (meta == null || meta.WasCollected) throw new InvalidOperationException("Loaded reference holder has no root metadata.");
            var metaProperties = meta.Properties;
            // The 1000000-property budget is summed over all holders. Comparing against the
            // remaining budget avoids overflow: with 999990 already counted, a holder with 20
            // properties exceeds the remaining 10 and throws.
            if (metaProperties == null || metaProperties.WasCollected || metaProperties.Length > 1_000_000 - properties)
                throw new InvalidOperationException("Root properties are unavailable or exceed the 1000000 property budget.");
            properties += metaProperties.Length;
            int typeId = meta.TypeId.Value;
            for (int index = 0; index < metaProperties.Length; index++)
            {
                // Descriptor i starts at the array pointer plus 32 plus 32 times i, and the
                // property pointer sits 24 bytes into it. For index 3 this reads at the array
                // pointer plus 152.
                nint descriptor = *(nint*)((byte*)((nint)((byte*)metaProperties.Pointer + 32) + (nint)(32L * index)) + 24);
                if (descriptor == IntPtr.Zero) throw new InvalidOperationException("Missing loaded root property descriptor.");
                // Only the exact Entity and NetworkId property classes are examined; every other
                // property is skipped before binding.
                if (!IsReferenceClass(Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(descriptor))) continue;
                var slotBinding = SlotBinding.Capture(new BoltMigrationReferenceSlot(holderId, typeId, index));
                var storage = slotBinding.CurrentStorage();
                // A fresh binding whose storage chain already fails its own checks means the state
                // changed under the scan.
                if (!slotBinding.MatchesStorage(storage))
                    throw new InvalidOperationException("Loaded reference storage changed during discovery.");
                if (storage.Matches(oldId)) found.Add(new LoadedReference(slotBinding));
            }
            // After the property loop, re-checks that the holder, its state, meta and property
            // table are the ones read at the start, and that no nested call occurred.
            if (!binding.Matches() || !SamePointer(state.Entity, binding.Backing.Pointer) ||
                !SamePointer(state.Meta, meta.Pointer) || !SamePointer(meta.Properties, metaProperties.Pointer) ||
                _reentered)
            {
                throw new InvalidOperationException("Loaded reference metadata changed during discovery.");
            }
        }
        // Keeps the managed array alive until the scan has finished.
        GC.KeepAlive(loaded);
        return found.ToArray();
    }

    /// <summary>
    /// Snapshot of one discovered match: the binding, plus the property name and kind that the
    /// policy was shown.
    /// </summary>
    private sealed class LoadedReference
    {
        internal readonly SlotBinding Binding;
        internal readonly string Name;
        internal readonly BoltMigrationReferenceKind Kind;
        internal LoadedReference(SlotBinding binding) { Binding = binding; Name = binding.PropertyName; Kind = binding.Kind; }
        /// <summary>
        /// True only while the slot still holds oldId and the name and kind are unchanged since the
        /// policy saw them.
        /// </summary>
        internal bool Matches(ulong oldId)
        { return Binding.CurrentStorage().Matches(oldId) &&
                 string.Equals(Binding.PropertyName, Name, StringComparison.Ordinal) &&
                 Binding.Kind == Kind; }
    }

    /// <summary>
    /// Remembers the discovered set, so a repair can rerun discovery and require the same
    /// membership.
    /// </summary>
    private sealed class LoadedCapture
    {
        private readonly ulong _oldId;
        private readonly LoadedReference[] _references;
        internal LoadedCapture(ulong oldId, LoadedReference[] references) { _oldId = oldId; _references = references; }
        /// <summary>
        /// Reruns the full discovery and compares the two results as sets. The counts must be
        /// equal, the new result must have no duplicate slots, and each captured slot must be found
        /// exactly once and still match.
        /// </summary>
        internal bool MatchesCurrent()
        {
            var current = DiscoverLoadedReferences(_oldId);
            if (current.Length != _references.Length || _reentered) return false;
            var remaining = new HashSet<BoltMigrationReferenceSlot>();
            foreach (var loaded in current)
                if (!remaining.Add(loaded.Binding.Slot)) return false;
            foreach (var loaded in _references)
            {
                if (!remaining.Remove(loaded.Binding.Slot) || !loaded.Matches(_oldId) || _reentered) return false;
            }
            return remaining.Count == 0 && !_reentered;
        }
    }

    /// <summary>
    /// Routes the public repair call through the shared repair with the LoadedCapture attached, so
    /// membership is re-proven first.
    /// </summary>
    private sealed class LoadedRepair : IBoltMigrationReferenceRepair
    {
        private readonly Repair _repair;
        private readonly LoadedCapture _capture;
        internal LoadedRepair(Repair repair, LoadedCapture capture) { _repair = repair; _capture = capture; }
        public BoltMigrationMutationResult TryRepair(BoltEntity replacement, out string detail)
        { return _repair.TryRepair(replacement, _capture, out detail); }
    }

    /// <summary>
    /// Single-use repair over the captured bindings. The first TryRepair call consumes it and
    /// records the replacement's identity and the result. Later calls with the same native
    /// replacement and ID get the recorded result back, and every other call is rejected.
    /// </summary>
    private sealed class Repair : IBoltMigrationReferenceRepair
    {
        private readonly ulong _oldId;
        private readonly RunBinding _run;
        private readonly SlotBinding[] _slots;
        /// <summary>
        /// The capture thread; repair must run on this same thread.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private bool _used;
        private bool _hasIdentity;
        private nint _replacementPointer;
        private ulong _replacementId;
        private BoltMigrationMutationResult _result;
        private string _detail;

        internal Repair(ulong oldId, RunBinding run, SlotBinding[] slots)
        { _oldId = oldId; _run = run; _slots = slots; }

        public BoltMigrationMutationResult TryRepair(BoltEntity replacement, out string detail)
        { return TryRepair(replacement, null, out detail); }

        /// <summary>
        /// Writes one slot at a time, with checks of the run, the replacement binding and the slot
        /// before and after each write. Rejected means nothing was written. Unconfirmed means at
        /// least one slot may already hold the new ID, and no rollback is made.
        /// </summary>
        internal BoltMigrationMutationResult TryRepair(BoltEntity replacement, LoadedCapture loaded, out string detail)
        {
            detail = "Reference repair requires its captured enrollment game thread.";
            // The thread checks come before the busy guard, so a call from another thread neither
            // sets _reentered nor consumes the repair.
            if (Environment.CurrentManagedThreadId != _thread || !OnSelectedThread()) return BoltMigrationMutationResult.Rejected;
            if (_busy) { _reentered = true; detail = "Reference repair cannot re-enter capture or repair."; return BoltMigrationMutationResult.Rejected; }
            _busy = true; _reentered = false;
            bool replacementWritten = false;
            // Read before _used is set, so the catch block knows whether this call took the cached
            // path.
            bool second = _used;
            StorageView[] views = null;
            EntityBinding replacementBinding = null;
            try
            {
                if (second)
                {
                    // Identity is compared by native pointer and packed ID, so a different wrapper
                    // around the same native entity still gets the cached result.
                    if (_hasIdentity && Supported() && replacement != null && !replacement.WasCollected &&
                        replacement.Pointer == _replacementPointer && replacement.networkId.PackedValue == _replacementId &&
                        !_reentered)
                    { detail = _detail; return _result; }
                    detail = "This repair was already consumed by another replacement or unavailable identity.";
                    return BoltMigrationMutationResult.Rejected;
                }
                // Marked consumed before any check, so even a rejected first attempt cannot be
                // retried with another replacement.
                _used = true;
                if (!_run.Matches() || replacement == null || replacement.WasCollected || !replacement || !replacement.isAttached)
                    return Finish(BoltMigrationMutationResult.Rejected, "The replacement or captured network run is unavailable.", out detail);
                // Identity is recorded before the ID checks, so a replacement rejected for its ID
                // gets the same rejection on later calls.
                _replacementPointer = replacement.Pointer;
                _replacementId = replacement.networkId.PackedValue;
                _hasIdentity = true;
                if (_replacementId == 0 || _replacementId == _oldId)
                    return Finish(BoltMigrationMutationResult.Rejected, "The replacement must have a different nonzero network ID.", out detail);
                replacementBinding = new EntityBinding(replacement, _replacementId);
                if (!replacementBinding.Matches())
                    return Finish(BoltMigrationMutationResult.Rejected, "The replacement is not its exact live registry binding.", out detail);
                // Only repairs from a loaded capture rerun discovery here; explicit captures skip
                // this step.
                if (loaded != null && !loaded.MatchesCurrent())
                    return Finish(BoltMigrationMutationResult.Rejected,
                        "Loaded reference membership or a captured native holder changed before repair.", out detail);
                // Views are rebuilt because storage objects may differ from those seen at capture,
                // and aliasing is checked again against the current values arrays.
                views = new StorageView[_slots.Length];
                var backingValues = new HashSet<(nint, int)>();
                for (int i = 0; i < _slots.Length; i++)
                {
                    views[i] = _slots[i].CurrentStorage();
                    if (!views[i].Matches(_oldId) ||
                        !backingValues.Add((views[i].Values.Pointer, _slots[i].ValueIndex)))
                        return Finish(BoltMigrationMutationResult.Rejected, "A registered reference diverged or its storage binding changed.", out detail);
                }
                if (!_run.Matches() || !replacementBinding.Matches() || _reentered)
                    return Finish(BoltMigrationMutationResult.Rejected, "The replacement or network role changed before repair.", out detail);
                foreach (var view in views)
                    if (!view.Matches(_oldId) || _reentered)
                        return Finish(BoltMigrationMutationResult.Rejected, "A registered reference changed before repair.", out detail);
                foreach (var view in views)
                {
                    if (!_run.Matches() || !replacementBinding.Matches() ||
                        !view.Matches(_oldId) || _reentered)
                        return Finish(replacementWritten ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected,
                            "A binding changed before a reference write; repair stopped.", out detail);
                    // Set before the write, so an exception inside Write or afterwards reports
                    // Unconfirmed rather than Rejected.
                    replacementWritten = true;
                    view.Write(_replacementId);
                    // Reads the value back to confirm the write landed in the still-bound slot.
                    if (!_run.Matches() || !replacementBinding.Matches() || !view.Matches(_replacementId) || _reentered)
                        return Finish(BoltMigrationMutationResult.Unconfirmed,
                            "A binding changed after a reference write; no rollback attempted.", out detail);
                    // Marks the root property as changed in its storage, and the IsSet check below
                    // confirms the flag took.
                    view.Storage.PropertyChanged(view.Binding.Slot.PropertyIndex);
                    if (!_run.Matches() || !replacementBinding.Matches() || !view.Matches(_replacementId) ||
                        !view.Storage.IsSet(view.Binding.Slot.PropertyIndex) || _reentered)
                        return Finish(BoltMigrationMutationResult.Unconfirmed,
                            "Reference notification could not be confirmed; repair stopped.", out detail);
                }
                // Final pass over all slots, because a later write or notification could have
                // disturbed an earlier slot.
                foreach (var view in views)
                    if (!view.Matches(_replacementId) || !view.Storage.IsSet(view.Binding.Slot.PropertyIndex) || _reentered)
                        return Finish(BoltMigrationMutationResult.Unconfirmed,
                            "A repaired reference changed before completion.", out detail);
                if (!_run.Matches() || !replacementBinding.Matches() || _reentered)
                    return Finish(replacementWritten ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected,
                        "The replacement or network role changed before completion.", out detail);
                // Unchanged only when there were no slots. Any written slot yields Applied, though
                // Unity-side references are not touched.
                return Finish(views.Length == 0 ? BoltMigrationMutationResult.Unchanged : BoltMigrationMutationResult.Applied,
                    views.Length == 0 ? "No explicit reference slots were registered." :
                        "Registered Bolt references repaired; Unity cached references and parenting are not covered.", out detail);
            }
            catch (Exception e)
            {
                detail = "Reference repair stopped: " + e.GetType().Name + ".";
                // A failure on the cached path returns Rejected without overwriting the recorded
                // first result.
                return second ? BoltMigrationMutationResult.Rejected : Finish(
                    replacementWritten ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected,
                    detail, out detail);
            }
            finally { _busy = false; GC.KeepAlive(views); GC.KeepAlive(replacementBinding); GC.KeepAlive(this); }
        }

        /// <summary>
        /// Records the result and message for later calls with the same replacement, then returns
        /// the result.
        /// </summary>
        private BoltMigrationMutationResult Finish(BoltMigrationMutationResult result, string message, out string detail)
        {
            _result = result; _detail = detail = message;
            return result;
        }
    }

    /// <summary>
    /// True only when reading enrollment for a null peer reports PeerUnavailable; every other
    /// status counts as not being on the selected thread.
    /// </summary>
    private static bool OnSelectedThread()
    {
        var state = ClientEnrollment.TryRead((ControlPeer)null!, out _);
        return state == EnrollmentReadStatus.PeerUnavailable;
    }

    /// <summary>
    /// Requires Harmony state to report patching as safe and the game build to be recognized. It is
    /// checked again inside every RunBinding.Matches.
    /// </summary>
    private static bool Supported()
    {
        var harmony = Dortelio.Loader.HarmonySupport.CreateState();
        return harmony != null && harmony.SafeForHarmonyPatches && Dortelio.Loader.GameBuild.IsRecognized;
    }

    /// <summary>
    /// Throws unless NetworkValue has a field named NetworkId at offset 16. It also runs the static
    /// constructors of both property wrapper types, so their native class pointers are set before
    /// IsReferenceClass compares against them.
    /// </summary>
    private static void RequireLayout()
    {
        BoltProperties.RequireLayout();
        nint field = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_field_from_name(
            Il2CppInterop.Runtime.Il2CppClassPointerStore<Bolt.NetworkValue>.NativeClassPtr, "NetworkId");
        if (field == IntPtr.Zero || Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_offset(field) != 16)
            throw new InvalidOperationException("Unsupported NetworkValue.NetworkId layout.");
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Bolt.NetworkProperty_Entity).TypeHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Bolt.NetworkProperty_NetworkId).TypeHandle);
    }

    /// <summary>
    /// Uses an exact class comparison, so subclasses of either property type are not accepted.
    /// </summary>
    private static bool IsReferenceClass(nint type)
    {
        return type != IntPtr.Zero &&
            (type == Il2CppInterop.Runtime.Il2CppClassPointerStore<Bolt.NetworkProperty_Entity>.NativeClassPtr ||
             type == Il2CppInterop.Runtime.Il2CppClassPointerStore<Bolt.NetworkProperty_NetworkId>.NativeClassPtr);
    }

    /// <summary>
    /// False for null; otherwise compares the native pointer.
    /// </summary>
    private static bool SamePointer(Il2CppObjectBase current, nint expected)
    {
        return current is not null && current.Pointer == expected;
    }

    /// <summary>
    /// Snapshot of the current thread, UDP socket and server/client flags. Matches fails if any of
    /// these changes, if Bolt stops running, if neither role was set at capture, or if the socket
    /// is shut down or replaced.
    /// </summary>
    private sealed class RunBinding
    {
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private readonly UdpKit.UdpSocket _socket = BoltCore._udpSocket;
        private readonly bool _server = BoltNetwork.isServer;
        private readonly bool _client = BoltNetwork.isClient;
        internal bool Matches() { return Environment.CurrentManagedThreadId == _thread && OnSelectedThread() && Supported() &&
            BoltNetwork.isRunning && (_server || _client) && BoltNetwork.isServer == _server &&
            BoltNetwork.isClient == _client && _socket != null && !_socket.WasCollected &&
            _socket.State != UdpKit.UdpSocketState.Shutdown && SamePointer(BoltCore._udpSocket, _socket.Pointer); }
    }

    /// <summary>
    /// Pins a BoltEntity to its Bolt.Entity backing and its registry ID. The constructor throws for
    /// a missing or unattached entity.
    /// </summary>
    private sealed class EntityBinding
    {
        internal readonly BoltEntity UnityEntity;
        internal readonly Bolt.Entity Backing;
        private readonly ulong _id;
        private readonly bool _owner, _control;
        private readonly nint _serializer;
        private readonly ConnectionBinding _source, _controller;
        internal EntityBinding(BoltEntity entity, ulong id)
        {
            UnityEntity = entity; _id = id;
            if (entity == null || entity.WasCollected || !entity || !entity.isAttached)
                throw new InvalidOperationException("Missing live attached entity.");
            Backing = entity._entity;
            if (Backing == null || Backing.WasCollected) throw new InvalidOperationException("Missing entity backing.");
            _owner = Backing.IsOwner; _control = Backing.HasControl;
            _serializer = Backing.Serializer?.Pointer ?? IntPtr.Zero;
            _source = new ConnectionBinding(Backing.Source);
            _controller = new ConnectionBinding(Backing.Controller);
        }
        /// <summary>
        /// Re-proves the registry lookup, the two-way pointers between wrapper and backing, and the
        /// ID on both sides. Ownership, control, serializer, source and controller must be
        /// unchanged, and an owned entity must have no source connection.
        /// </summary>
        internal bool Matches()
        {
            var registry = BoltNetwork.FindEntity(new Bolt.NetworkId(_id));
            return registry != null && !registry.WasCollected && registry && registry.Pointer == UnityEntity.Pointer &&
                !UnityEntity.WasCollected && UnityEntity && UnityEntity.isAttached &&
                !Backing.WasCollected && Backing.IsAttached && SamePointer(UnityEntity._entity, Backing.Pointer) &&
                SamePointer(Backing.UnityObject, UnityEntity.Pointer) && UnityEntity.networkId.PackedValue == _id &&
                Backing.NetworkId.PackedValue == _id && UnityEntity.isOwner == _owner &&
                Backing.IsOwner == _owner && Backing.HasControl == _control && (Backing.Serializer?.Pointer ?? IntPtr.Zero) == _serializer &&
                (Backing.Source?.Pointer ?? IntPtr.Zero) == _source.Pointer &&
                (Backing.Controller?.Pointer ?? IntPtr.Zero) == _controller.Pointer &&
                (!_owner || _source.Pointer == IntPtr.Zero) && _source.Matches() && _controller.Matches();
        }
    }

    /// <summary>
    /// Pins one root property of a holder's network state: the state, its meta and property table,
    /// the root object list, the owning object and the property itself. It also keeps their native
    /// classes and their storage and property offsets, so any drift makes Matches false.
    /// </summary>
    private sealed unsafe class SlotBinding
    {
        internal readonly BoltMigrationReferenceSlot Slot;
        /// <summary>
        /// Index into the storage values array: the object's storage offset plus the property's,
        /// checked for overflow. With object offset 5 and property offset 2, the value lives at
        /// index 7.
        /// </summary>
        internal readonly int ValueIndex;
        private readonly EntityBinding _holder;
        private readonly Bolt.NetworkState _state;
        private readonly Bolt.NetworkObj_Meta _meta;
        private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Bolt.NetworkPropertyInfo> _properties;
        private readonly Il2CppSystem.Collections.Generic.List<Bolt.NetworkObj> _objects;
        private readonly Bolt.NetworkProperty _property;
        private readonly Bolt.NetworkObj _object;
        private readonly Bolt.NetworkObj_Meta _objectMeta, _propertyMeta;
        private readonly nint _stateClass, _metaClass, _objectClass, _propertyClass;
        private readonly int _objectIndex, _objectStorage, _objectProperties, _objectObjects;
        private readonly int _propertyStorage, _propertyProperties;

        internal string PropertyName { get { return _property.PropertyName; } }
        /// <summary>
        /// Any class other than the Entity property class is reported as NetworkId; Matches already
        /// restricts the class to these two.
        /// </summary>
        internal BoltMigrationReferenceKind Kind
        {
            get
            {
                return _propertyClass == Il2CppInterop.Runtime.Il2CppClassPointerStore<Bolt.NetworkProperty_Entity>.NativeClassPtr
                    ? BoltMigrationReferenceKind.Entity : BoltMigrationReferenceKind.NetworkId;
            }
        }

        private SlotBinding(BoltMigrationReferenceSlot slot, EntityBinding holder, Bolt.NetworkState state,
            Bolt.NetworkObj_Meta meta, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Bolt.NetworkPropertyInfo> properties,
            Il2CppSystem.Collections.Generic.List<Bolt.NetworkObj> objects, int objectIndex, Bolt.NetworkProperty property, Bolt.NetworkObj obj)
        {
            Slot = slot; _holder = holder; _state = state; _meta = meta; _properties = properties;
            _objects = objects; _objectIndex = objectIndex; _property = property;
            _object = obj; _objectMeta = obj.Meta; _propertyMeta = property.PropertyMeta;
            _stateClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(state.Pointer);
            _metaClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(meta.Pointer);
            _objectClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(obj.Pointer);
            _propertyClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(property.Pointer);
            _objectStorage = obj.OffsetStorage; _objectProperties = obj.OffsetProperties;
            _objectObjects = obj.OffsetObjects; _propertyStorage = property.OffsetStorage;
            _propertyProperties = property.OffsetProperties;
            ValueIndex = checked(_objectStorage + _propertyStorage);
        }

        /// <summary>
        /// Resolves a slot by its registry ID and requires a locally owned holder whose state type
        /// ID equals the slot's. It then reads the root property descriptor to find the object
        /// index and the property, and throws on any mismatch.
        /// </summary>
        internal static SlotBinding Capture(BoltMigrationReferenceSlot slot)
        {
            var holder = new EntityBinding(BoltNetwork.FindEntity(new Bolt.NetworkId(slot.HolderNetworkId)), slot.HolderNetworkId);
            if (!holder.Matches() || !holder.Backing.IsOwner) throw new InvalidOperationException("Reference holder is not locally owned.");
            var state = holder.Backing.Serializer?.TryCast<Bolt.NetworkState>();
            if (state == null || state.WasCollected) throw new InvalidOperationException("Missing holder state.");
            var meta = state.Meta;
            if (meta == null || meta.WasCollected || meta.TypeId.Value != slot.StateTypeId)
                throw new InvalidOperationException("Holder state type changed.");
            var properties = meta.Properties; var objects = state.RootObjects;
            // The unsigned cast makes a negative index fail the same bounds check as one that is
            // too large.
            if (properties == null || properties.WasCollected || objects == null || objects.WasCollected ||
                (uint)slot.PropertyIndex >= (uint)properties.Length)
                throw new InvalidOperationException("Missing root property metadata.");
            nint metaBase = (nint)((byte*)properties.Pointer + 32);
            nint property = metaBase + (nint)(32L * slot.PropertyIndex);
            // Within a descriptor, the object index is the int at offset 16 and the property
            // pointer is at offset 24. Descriptor 2 starts at the array pointer plus 96.
            int objectIndex = *(int*)((byte*)property + 16);
            nint pointer = *(nint*)((byte*)property + 24);
            if (pointer == IntPtr.Zero || (uint)objectIndex >= (uint)objects.Count)
                throw new InvalidOperationException("Invalid root property descriptor.");
            // Wraps the native pointer through the interop object pool.
            var p = Il2CppInterop.Runtime.Runtime.Il2CppObjectPool.Get<Bolt.NetworkProperty>(pointer);
            var o = objects[objectIndex];
            if (p == null || p.WasCollected || o == null || o.WasCollected ||
                !IsReferenceClass(Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(p.Pointer)))
                throw new InvalidOperationException("Only exact Entity and NetworkId properties are supported.");
            return new SlotBinding(slot, holder, state, meta, properties, objects, objectIndex, p, o);
        }

        /// <summary>
        /// Walks the chain from holder to property and compares each link with its captured
        /// pointer, class and offset. The object's property offset plus the property's own must
        /// equal the slot index, for example 4 plus 2 for index 6, and the sum is widened to long
        /// so it cannot overflow. The descriptor must still hold the same object index and property
        /// pointer.
        /// </summary>
        private bool Matches()
        {
            if (!_holder.Matches() || !_holder.Backing.IsOwner || _state.WasCollected ||
                !SamePointer(_state.Entity, _holder.Backing.Pointer) || !SamePointer(_holder.Backing.Serializer, _state.Pointer) ||
                Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(_state.Pointer) != _stateClass || _meta.WasCollected ||
                !SamePointer(_state.Meta, _meta.Pointer) || Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(_meta.Pointer) != _metaClass ||
                _meta.TypeId.Value != Slot.StateTypeId || _properties.WasCollected || !SamePointer(_meta.Properties, _properties.Pointer) ||
                (uint)Slot.PropertyIndex >= (uint)_properties.Length || _objects.WasCollected ||
                !SamePointer(_state.RootObjects, _objects.Pointer) || (uint)_objectIndex >= (uint)_objects.Count ||
                _object.WasCollected || !SamePointer(_objects[_objectIndex], _object.Pointer) ||
                Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(_object.Pointer) != _objectClass ||
                !SamePointer(_object.RootState, _state.Pointer) || !MatchesMeta(_object.Meta, _objectMeta) ||
                _property.WasCollected || !MatchesMeta(_property.PropertyMeta, _propertyMeta) ||
                Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(_property.Pointer) != _propertyClass ||
                !IsReferenceClass(_propertyClass) || _object.OffsetStorage != _objectStorage ||
                _object.OffsetProperties != _objectProperties || _object.OffsetObjects != _objectObjects ||
                _property.OffsetStorage != _propertyStorage || _property.OffsetProperties != _propertyProperties ||
                _objectStorage < 0 || _propertyStorage < 0 || _objectProperties < 0 || _propertyProperties < 0 ||
                (long)_objectProperties + _propertyProperties != Slot.PropertyIndex)
                return false;
            nint descriptor = (nint)((byte*)_properties.Pointer + 32) + (nint)(32L * Slot.PropertyIndex);
            return *(int*)((byte*)descriptor + 16) == _objectIndex && *(nint*)((byte*)descriptor + 24) == _property.Pointer;
        }

        /// <summary>
        /// Throws instead of returning false, so the capture paths fail through their catch blocks.
        /// </summary>
        internal StorageView CurrentStorage()
        {
            if (!Matches()) throw new InvalidOperationException("Reference holder binding changed.");
            return new StorageView(this, _state.Frames, _state.Storage);
        }

        /// <summary>
        /// Confirms the view's storage is still the state's current storage, the object's storage
        /// and the head of the frame list, and that it links back to that list. The frame number
        /// must be unchanged, the values array the same, and ValueIndex inside that array.
        /// </summary>
        internal bool MatchesStorage(StorageView view)
        {
            return Matches() && !view.Frames.WasCollected && SamePointer(_state.Frames, view.Frames.Pointer) &&
                !view.Storage.WasCollected && SamePointer(_state.Storage, view.Storage.Pointer) &&
                SamePointer(_object.Storage, view.Storage.Pointer) &&
                SamePointer(view.Frames.first, view.Storage.Pointer) &&
                SamePointer(view.Storage._IBoltListNode_list_k__BackingField, view.Frames.Pointer) &&
                view.Storage.Frame == view.Frame && !view.Values.WasCollected && SamePointer(view.Storage.Values, view.Values.Pointer) &&
                (uint)ValueIndex < (uint)view.Values.Length;
        }

        /// <summary>
        /// A null captured meta requires the current meta to be null as well.
        /// </summary>
        private static bool MatchesMeta(Bolt.NetworkObj_Meta current, Bolt.NetworkObj_Meta captured)
        {
            return captured == null ? current == null : !captured.WasCollected && current != null &&
                !current.WasCollected && current.Pointer == captured.Pointer;
        }
    }

    /// <summary>
    /// Captures the storage, its frame list, its values array and its frame number at one moment,
    /// so later checks can detect a replacement.
    /// </summary>
    private sealed unsafe class StorageView
    {
        internal readonly SlotBinding Binding;
        internal readonly BoltDoubleList<Bolt.NetworkStorage> Frames;
        internal readonly Bolt.NetworkStorage Storage;
        internal readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Bolt.NetworkValue> Values;
        internal readonly int Frame;

        internal StorageView(SlotBinding binding, BoltDoubleList<Bolt.NetworkStorage> frames, Bolt.NetworkStorage storage)
        {
            Binding = binding; Frames = frames; Storage = storage;
            if (frames == null || frames.WasCollected || storage == null || storage.WasCollected)
                throw new InvalidOperationException("Missing current owner storage.");
            Values = storage.Values; Frame = storage.Frame;
            if (Values == null || Values.WasCollected) throw new InvalidOperationException("Missing reference values.");
        }

        /// <summary>
        /// Re-validates the binding and storage before reading. It compares the 64-bit value at the
        /// array pointer plus 32 plus 24 times ValueIndex with expected, reinterpreted bit for bit
        /// as long. ValueIndex 7 reads at the array pointer plus 200.
        /// </summary>
        internal bool Matches(ulong expected)
        {
            if (!Binding.MatchesStorage(this))
                return false;
            bool matches = *(long*)((nint)((byte*)Values.Pointer + 32) + (nint)(24L * Binding.ValueIndex)) == unchecked((long)expected);
            GC.KeepAlive(this);
            return matches;
        }

        /// <summary>
        /// Performs no checks of its own; callers run Matches before and after each write.
        /// </summary>
        internal void Write(ulong id)
        {
            *(long*)((nint)((byte*)Values.Pointer + 32) + (nint)(24L * Binding.ValueIndex)) = unchecked((long)id);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Pins a connection together with its UDP transport, socket and connection ID. A null
    /// connection always matches. Otherwise the transport must still be connected, point back to
    /// the connection, carry the same ID, and use the socket BoltCore currently holds.
    /// </summary>
    private readonly struct ConnectionBinding
    {
        private readonly BoltConnection _connection;
        private readonly UdpKit.UdpConnection _transport;
        private readonly UdpKit.UdpSocket _socket;
        private readonly uint _id;
        internal nint Pointer => _connection == null ? IntPtr.Zero : _connection.Pointer;
        internal ConnectionBinding(BoltConnection connection)
        {
            _connection = connection;
            _transport = connection == null ? null : connection._udp;
            _socket = _transport == null ? null : _transport.Socket;
            _id = connection == null ? 0 : connection.ConnectionId;
        }
        internal bool Matches()
        {
            return _connection == null || (!_connection.WasCollected && _connection.ConnectionId == _id &&
                _transport != null && !_transport.WasCollected &&
                SamePointer(_connection._udp, _transport.Pointer) && _transport.ConnectionId == _id &&
                _transport.State == UdpKit.UdpConnectionState.Connected &&
                SamePointer(_transport.UserToken, _connection.Pointer) && _socket != null &&
                !_socket.WasCollected && _socket.State != UdpKit.UdpSocketState.Shutdown &&
                SamePointer(_transport.Socket, _socket.Pointer) && SamePointer(BoltCore._udpSocket, _socket.Pointer));
        }
    }
}
