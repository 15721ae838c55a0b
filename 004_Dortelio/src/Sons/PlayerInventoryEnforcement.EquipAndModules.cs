/*
 * Runs one source-side equip transaction from request to settlement, and keeps retained item
 * modules from changing natively except through narrow, single-use permissions. An EquipHeld frame
 * is checked against the retained source item, captured and applied through an EquipmentTransfer,
 * then polled by PumpEquip until a full readback lets it send EquipApplied. A matching
 * EquipCommitted frame from the host then lets PumpEquip apply the authoritative result and send
 * EquipSettled. _lastReply, _sourceEquipFrame and the awaiting/committed/executing flags carry the
 * transaction between these calls, and _lastReply is resent for duplicate frames. Prefix hooks on
 * perishable and volume modules consult ModulePaused and static writer fields, so only
 * AdvancePerishable, ProjectPerishable or a matching intake debit can write to a retained module.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using RedLoader;
using Sons.Items.Core;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryEnforcement : IDisposable
    {
        /// <summary>
        /// Returns false only when the frame is neither EquipCommitted nor EquipHeld, so the caller
        /// can offer it to other handlers. Every equip frame returns true, including frames that
        /// are dropped without any reply.
        /// </summary>
        private bool ReceiveSourceEquip(in PlayerInventoryFrame frame)
        {
            if (frame.Kind == PlayerInventoryMessage.EquipCommitted)
            {
                // An exact duplicate after Settled is a lost acknowledgement;
                // replaying the final frame is harmless.
                if (_lastReply.Kind == PlayerInventoryMessage.EquipSettled)
                {
                    // Copying the frame and giving it the last reply's Kind means equality holds
                    // only when every other field matches the settled reply.
                    var stale = frame;
                    stale.Kind = _lastReply.Kind;
                    if (stale == _lastReply)
                    {
                        Send(_lastReply, repeat: true);
                        return true;
                    }
                }
                // A commit is taken only after readback has sent EquipApplied. Equality with Kind
                // swapped requires the host to return exactly the frame this side applied, and
                // PumpEquip then runs at once to finish the transaction.
                if (!IsFaulted && IsArmed && _sourceEquipAwaitingCommit)
                {
                    var committed = frame;
                    committed.Kind = _sourceEquipFrame.Kind;
                    if (committed == _sourceEquipFrame)
                    {
                        _sourceEquipCommitted = true;
                        PumpEquip();
                    }
                }
                return true;
            }
            if (frame.Kind != PlayerInventoryMessage.EquipHeld)
                return false;
            // A repeat of the request already in flight gets the last reply again only once it is
            // EquipApplied. While the equip is still executing, the last reply is EquipUnconfirmed
            // and is not resent.
            if (SourceEquipPending && frame == _sourceEquipFrame)
            {
                if (_sourceEquipAwaitingCommit)
                    Send(_lastReply, repeat: true);
                return true;
            }
            // A request whose transaction already ended as Stowed, GrantHeld, EquipSettled or
            // EquipRejected is answered again with that final reply, provided every field except
            // Kind matches.
            var lastKind = _lastReply.Kind;
            if (lastKind is PlayerInventoryMessage.Stowed
                    or PlayerInventoryMessage.GrantHeld
                    or PlayerInventoryMessage.EquipSettled
                    or PlayerInventoryMessage.EquipRejected)
            {
                var settled = frame;
                settled.Kind = _lastReply.Kind;
                if (settled == _lastReply)
                {
                    Send(_lastReply, repeat: true);
                    return true;
                }
            }
            // A busy, faulted, unarmed or frozen state, or a transaction number not strictly above
            // the last one received, drops the frame without a reply. For example, _lastReceived 7
            // drops transactions 7 and lower.
            if (IsFaulted || !IsArmed || _intakePending || _hasIncomingGrant ||
                SourceStowPending || SourceEquipPending ||
                frame.Transaction <= _lastReceived ||
                InventoryFrozen)
                return true;
            // Clears _requestingEquip when this frame answers the native equip request raised
            // here. Key, item, slot, fingerprint and options must all match, but the transaction
            // number is not compared.
            if (_requestingEquip && frame.Key == _nativeEquipRequest.Key &&
                frame.ItemId == _nativeEquipRequest.ItemId &&
                frame.BeforeQuantity == _nativeEquipRequest.BeforeQuantity &&
                frame.ModuleFingerprint == _nativeEquipRequest.ModuleFingerprint &&
                frame.EquipmentOptions == _nativeEquipRequest.EquipmentOptions)
                _requestingEquip = false;
            // The transaction is recorded before anything native runs, so a replay of the same
            // number hits the check above. _lastReply starts as EquipUnconfirmed, so any resend or
            // failure before readback reports the outcome as unconfirmed.
            _lastReceived = frame.Transaction;
            _sourceEquipFrame = frame;
            _lastReply = frame with { Kind = PlayerInventoryMessage.EquipUnconfirmed };
            _nativeEquipReserved = true;
            _sourceEquipExecuting = true;
            _started = Stopwatch.GetTimestamp();
            // On success no reply is sent yet; PumpEquip sends EquipApplied once readback confirms
            // the move.
            if (StartEquip(frame, out var untouched, out var detail))
                return true;
            // untouched means native inventory is known to be as it was, so the request is
            // rejected with a receipt that has Applied false and the guard stays healthy.
            // Otherwise the state may have changed, so the guard faults and the reply stays
            // EquipUnconfirmed.
            if (untouched)
            {
                _nativeEquip = null;
                _nativeEquipReserved = _sourceEquipExecuting = false;
                _lastReply = frame with { Kind = PlayerInventoryMessage.EquipRejected };
                Detail = detail;
                LastCompletedTransaction = frame.Transaction;
                LastReceipt = new PlayerInventoryReceipt(
                    frame.Transaction,
                    frame.Key,
                    frame.ItemId,
                    1,
                    IsGrant: false,
                    Applied: false)
                { IsEquipmentEquip = true };
                RefreshEquipmentIntent();
            }
            else
            {
                Fail(detail);
            }
            Send(_lastReply, repeat: true);
            return true;
        }

        /// <summary>
        /// Given to TryReserve as its callback, so it is checked again later, not just at
        /// reservation time. It stays true only while this guard is on its thread, armed, not
        /// frozen and in active gameplay, and while _nativeEquip still names the key and
        /// transaction of the pending stow, or failing that, the pending equip.
        /// </summary>
        private bool NativeEquipReservationCurrent()
        {
            if (!OnThread || IsDisposed || IsFaulted || !IsArmed ||
                !(SourceEquipPending || SourceStowPending) || InventoryFrozen ||
                !(_bridge?.IsGameplayActive ?? false) || _guard != this || _nativeEquip == null)
                return false;
            var key = SourceStowPending ? _sourceStowFrame.Key : _sourceEquipFrame.Key;
            var transaction = SourceStowPending
                ? _sourceStowFrame.Transaction
                : _sourceEquipFrame.Transaction;
            return _nativeEquip.Key == key && _nativeEquip.Transaction == transaction && Current();
        }

        /// <summary>
        /// Does nothing while a writer hook is active (_writerDepth not zero). The reference is
        /// cleared only when callbacks detach, so a failed detach leaves the transfer to be retired
        /// on a later call.
        /// </summary>
        private void RetireNativeEquipment()
        {
            if (_nativeEquip == null || _writerDepth != 0)
                return;
            _nativeEquip.TryCancelBeforeApply();
            _nativeEquip.Readback(out _);
            if (_nativeEquip.TryDetachCallbacks(out _))
                _nativeEquip = null;
        }

        /// <summary>
        /// untouched is true only where the failure provably left native state alone. If the first
        /// Unchanged check fails, or an exception is thrown, untouched stays false and the caller
        /// faults.
        /// </summary>
        private bool StartEquip(in PlayerInventoryFrame frame, out bool untouched, out string detail)
        {
            untouched = false;
            detail = "Native equip preflight did not match the retained source.";
            try
            {
                if (!Unchanged())
                    return false;
                SourceItem source = null;
                foreach (var item in _sourceItems)
                    if (item.Entry.Key == frame.Key)
                    {
                        source = item;
                        break;
                    }
                // Preflight demands exactly one stowed, live instance with the frame's item id, a
                // native slot readable from frame.BeforeQuantity, zero EquipmentOptions, a
                // baseline that matches the instance, and a module hash equal to the frame's
                // fingerprint. Any mismatch rejects before native work.
                if (source == null || source.Quantity != 1 || !Stowed(source.Entry) ||
                    source.Entry.ItemId != frame.ItemId || source.Instance == null ||
                    source.Instance.WasCollected ||
                    !TryReadNativeEquipSlot(
                        source.Instance, frame.BeforeQuantity, out var nativeSlot) ||
                    frame.EquipmentOptions != 0 ||
                    !PlayerInventoryBaseline.MatchesInstance(source.Entry, source.Instance) ||
                    PlayerInventoryWire.HashModules(source.Entry.Modules) != frame.ModuleFingerprint)
                {
                    untouched = true;
                    return false;
                }
                // The stored index is kept for PumpEquip's readback check. A negative result means
                // the instance is missing from the current snapshot, so the request is rejected.
                _sourceEquipStoredIndex = FindStoredEntry(
                    _currentSnapshot, source.Entry.ItemId, source.Instance);
                if (_sourceEquipStoredIndex < 0)
                {
                    untouched = true;
                    return false;
                }
                // Capture, admission, listener binding and reservation run in that order, and each
                // must succeed. On failure, the result counts as untouched only if nothing was
                // captured or the cancel succeeded, and the inventory still matches.
                if (!EquipmentTransfer.TryCapture(
                        _bridge,
                        _inventory,
                        source.Instance,
                        frame.Key,
                        source.Entry.Modules,
                        out _nativeEquip,
                        out detail) ||
                    !_nativeEquip.TryAdmit(EquipmentTransfer.Operation.EquipStored, out detail) ||
                    !RetainEquipListener() ||
                    !_nativeEquip.TryReserve(
                        frame, _baseline.Fingerprint, NativeEquipReservationCurrent, out detail))
                {
                    // This is evaluated left to right: when _nativeEquip is null, no cancel is
                    // attempted and only Unchanged decides.
                    untouched = (_nativeEquip == null || _nativeEquip.TryCancelBeforeApply()) &&
                        Unchanged();
                    return false;
                }
                if (_nativeEquip.TryApply(out detail))
                    return true;
                // A failed apply is treated as clean only if the transfer can still be cancelled
                // before apply and the inventory is unchanged.
                untouched = _nativeEquip.TryCancelBeforeApply() && Unchanged();
                return false;
            }
            catch (Exception ex)
            {
                // The exception message is prefixed as unconfirmed, and untouched has not been set
                // true on this path, so ReceiveSourceEquip faults.
                detail = "Native equip dispatch is unconfirmed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Works in two phases across repeated calls. While executing, it polls the transfer until
        /// ReadBack, rewrites the source item as equipped and sends EquipApplied. Once a commit has
        /// been received and replicated equipment matches, it applies the authoritative result and
        /// sends EquipSettled.
        /// </summary>
        private void PumpEquip()
        {
            if (!SourceEquipPending || _nativeEquip == null)
                return;
            if (_sourceEquipExecuting)
            {
                var result = _nativeEquip.Readback(out var detail);
                // Unconfirmed ends the transaction as a fault. Any other stage except ReadBack
                // means the transfer is still running, so the method returns and polls again on a
                // later call.
                if (result == EquipmentTransfer.Stage.Unconfirmed)
                {
                    Fail(detail);
                    Send(_lastReply, repeat: true);
                    return;
                }
                if (result != EquipmentTransfer.Stage.ReadBack)
                    return;
                var key = _sourceEquipFrame.Key;
                var index = _sourceItems.FindIndex(item => item.Entry.Key == key);
                if (index < 0)
                {
                    Fail("Reserved equip instance is no longer tracked.");
                    Send(_lastReply, repeat: true);
                    return;
                }
                var source = _sourceItems[index];
                // Require one complete native readback: the instance is
                // detached from every live source and has kept its retained
                // custody, and all other counted storage remains unchanged.
                var after = _currentSnapshot.CaptureAfterHeldEquip(source.Entry.ItemId);
                // _sourceEquipStoredIndex comes from StartEquip. The check must see the instance
                // leave exactly that stored entry and arrive in the slot given by BeforeQuantity.
                if (_sourceEquipStoredIndex < 0 || !_currentSnapshot.ConfirmsHeldEquip(
                        after, _sourceEquipFrame.BeforeQuantity,
                        _sourceEquipStoredIndex, source.Instance))
                {
                    Fail("Full native inventory readback disagrees with the exact equip relocation.");
                    Send(_lastReply, repeat: true);
                    return;
                }
                // The tracked entry is rebuilt with quantity 1 and EquipmentSlot taken from
                // BeforeQuantity. Equip frames carry the slot in that field, as
                // TryReadNativeEquipSlot also reads it.
                _sourceItems[index] = new SourceItem(
                    new PlayerInventoryBaseline.Entry
                    {
                        Key = source.Entry.Key,
                        ItemId = source.Entry.ItemId,
                        Quantity = 1,
                        Modules = source.Entry.Modules,
                        ModuleState = source.Entry.ModuleState,
                        EquipmentSlot = _sourceEquipFrame.BeforeQuantity
                    },
                    source.Instance);
                // The snapshot moves to the post-equip capture, and _started is reset so commit
                // waiting is timed from readback.
                _currentSnapshot = after;
                _sourceEquipExecuting = false;
                _sourceEquipAwaitingCommit = true;
                _sourceEquipCommitted = false;
                _started = Stopwatch.GetTimestamp();
                _lastReply = _sourceEquipFrame with
                {
                    Kind = PlayerInventoryMessage.EquipApplied
                };
                Send(_lastReply, repeat: true);
            }
            // Complete only after the host has committed the returned frame.
            // The exact-frame admission above is the commit boundary.
            if (!_sourceEquipCommitted || !_currentSnapshot.ReplicatedEquipmentMatches())
                return;
            // Any native change between readback and the host's commit faults instead of settling.
            if (!Unchanged())
            {
                Fail(
                    "Native equip changed before server publication could be confirmed.");
                Send(_lastReply, repeat: true);
                return;
            }
            var completion = _sourceEquipFrame with
            {
                Kind = PlayerInventoryMessage.EquipCommitted
            };
            // A failed authoritative apply that leaves the transfer in ReadBack is retried on a
            // later pump. Any other state faults.
            if (!_nativeEquip.TryApplyAuthoritativeResult(completion, out var completionDetail))
            {
                if (_nativeEquip.State == EquipmentTransfer.Stage.ReadBack)
                    return;
                Fail(completionDetail);
                Send(_lastReply, repeat: true);
                return;
            }
            // All reservation flags and the transfer are cleared before the settled reply is
            // recorded. A later duplicate EquipCommitted or EquipHeld is then answered by the
            // replay checks in ReceiveSourceEquip.
            _sourceEquipAwaitingCommit = _sourceEquipCommitted = _nativeEquipReserved = false;
            _nativeEquip = null;
            _lastReply = _sourceEquipFrame with
            {
                Kind = PlayerInventoryMessage.EquipSettled
            };
            LastCompletedTransaction = _sourceEquipFrame.Transaction;
            LastReceipt = new PlayerInventoryReceipt(
                _sourceEquipFrame.Transaction,
                _sourceEquipFrame.Key,
                _sourceEquipFrame.ItemId,
                1,
                IsGrant: false,
                Applied: true)
            { IsEquipmentEquip = true };
            RefreshEquipmentIntent();
            Detail = "Native equip completed after exact coroutine termination, " +
                "custody readback and server publication.";
            Send(_lastReply, repeat: true);
        }

        /// <summary>
        /// Forwards held-item initialization to the active transfer only while a source equip is
        /// pending on this thread. Other initializations pass through ignored.
        /// </summary>
        private void ObserveEquipInitialized(
            GameObject held,
            global::Sons.Player.InventoryProps.PropDefinition definition,
            global::Sons.Inventory.ItemInstance instance)
        {
            if (!OnThread || IsDisposed || IsFaulted || !SourceEquipPending || _nativeEquip == null)
                return;
            _nativeEquip.ObserveHeldInitialized(_equipProps, held, definition, instance);
        }

        /// <summary>
        /// Cached delegate instance, so that ReleaseEquipListener removes the very object that was
        /// combined in.
        /// </summary>
        Il2CppSystem.Action<GameObject, global::Sons.Player.InventoryProps.PropDefinition,
            global::Sons.Inventory.ItemInstance> _equipListener;

        /// <summary>
        /// Adds ObserveEquipInitialized to the live inventory props once, keeping any other
        /// subscriber. A props object other than the one already bound refuses.
        /// </summary>
        private bool RetainEquipListener()
        {
            // Unity's implicit bool also rejects destroyed objects that are not yet collected.
            var props = _inventory?._InventoryProps_k__BackingField;
            if (props == null || props.WasCollected || !props) return false;
            // Once bound, only the same native props object, compared by pointer, counts as
            // success; nothing is added a second time.
            if (_equipProps != null) return _equipProps.Pointer == props.Pointer;
            _equipListener ??= new Action<GameObject, global::Sons.Player.InventoryProps.PropDefinition,
                global::Sons.Inventory.ItemInstance>(ObserveEquipInitialized);
            var current = props.OnHeldItemInitialized;
            // Delegate.Combine keeps existing subscribers, and the result is cast back to the
            // typed Il2Cpp action.
            props.OnHeldItemInitialized = current == null ? _equipListener :
                Il2CppSystem.Delegate.Combine(current, _equipListener).Cast<Il2CppSystem.Action<GameObject,
                    global::Sons.Player.InventoryProps.PropDefinition, global::Sons.Inventory.ItemInstance>>();
            _equipProps = props;
            return true;
        }

        /// <summary>
        /// Removes the same delegate instance RetainEquipListener added; Remove yields null when
        /// it was the last subscriber.
        /// </summary>
        private void ReleaseEquipListener()
        {
            // _equipProps is cleared first, so a later RetainEquipListener rebinds even when the
            // old props object has been collected and removal is skipped.
            var props = _equipProps;
            _equipProps = null;
            if (props == null || props.WasCollected || _equipListener == null) return;
            var current = props.OnHeldItemInitialized;
            props.OnHeldItemInitialized = current == null ? null : Il2CppSystem.Delegate.Remove(current, _equipListener)
                ?.Cast<Il2CppSystem.Action<GameObject, global::Sons.Player.InventoryProps.PropDefinition,
                    global::Sons.Inventory.ItemInstance>>();
        }

        /// <summary>
        /// True only while server authority is present and at least one module is held.
        /// </summary>
        private bool HoldsDetachedModules =>
            _authority != null && _pausedModules.Count != 0;

        // True while this guard holds the native zero-load gate.
        public bool IsNativeGuardHeld =>
            ReferenceEquals(_guard, this) && _load == SaveLifecycle.State.BeforeLoadCount;

        /// <summary>
        /// Every module must be one of the known types, and perishable or volume modules must
        /// already be instantiated. Modules are stored by native pointer, and TryAdd ignores
        /// repeats. A throw partway leaves earlier modules retained.
        /// </summary>
        internal void RetainPausedModules(global::Sons.Inventory.ItemInstance item)
        {
            if (item == null)
                return;
            if (item.WasCollected || item._modules == null || item._modules.WasCollected)
                throw new InvalidOperationException(
                    "Cannot retain an unavailable native module list.");
            var modules = item._modules.GetEnumerator();
            while (modules.MoveNext())
            {
                var module = modules.Current;
                RequireKnownModule(module);
                var klass = IL2CPP.il2cpp_object_get_class(module.Pointer);
                if ((klass == Il2CppClassPointerStore<
                            global::Sons.Inventory.PerishableItemInstanceModule>.NativeClassPtr ||
                        klass == Il2CppClassPointerStore<
                            global::Sons.Inventory.VolumeContainerItemInstanceModule>
                            .NativeClassPtr) && !module._isInstantiated)
                    throw new InvalidOperationException(
                        "Passive inventory modules must finish native initialization before capture.");
                _pausedModules.TryAdd(module.Pointer, module);
            }
            if (_authority != null)
            {
                // Unregistering happens in a second pass, so no module is taken off the updater
                // unless the whole list passed the checks above.
                modules = item._modules.GetEnumerator();
                while (modules.MoveNext())
                    UnregisterDetachedModule(modules.Current);
            }
        }

        // Capture the updater singleton and its native OnUpdate event so a
        // later event reassignment is observable.
        private void CaptureDetachedUpdater()
        {
            _detachedUpdater = global::Sons.Inventory.ItemInstanceModuleUpdater._instance;
            if (_detachedUpdater == null ||
                _detachedUpdater.WasCollected ||
                !_detachedUpdater ||
                !global::Sons.Inventory.ItemInstanceModuleUpdater.HasInstance ||
                _detachedUpdater.OnUpdate == null)
                throw new InvalidOperationException(
                    "Detached module updater is unavailable.");
            // Storing the event's native pointer lets UnregisterDetachedModule detect that
            // OnUpdate was replaced.
            _detachedUpdateEvent = _detachedUpdater.OnUpdate.Pointer;
        }

        private void UnregisterDetachedModule(global::Sons.Inventory.ItemInstanceModule module)
        {
            if (_authority == null || module == null || module.WasCollected)
                throw new InvalidOperationException(
                    "Only retained detached server modules may be unregistered.");
            // Unregistration runs at most once per module pointer until ReleaseDetachedModule
            // clears the record.
            if (_unregisteredModules.Contains(module.Pointer))
                return;
            // The live updater singleton and its OnUpdate pointer must still be the ones captured.
            // Otherwise the module stays paused and the caller receives the exception.
            if (_detachedUpdater == null ||
                _detachedUpdater.WasCollected ||
                !_detachedUpdater ||
                global::Sons.Inventory.ItemInstanceModuleUpdater._instance?.Pointer !=
                    _detachedUpdater.Pointer ||
                !global::Sons.Inventory.ItemInstanceModuleUpdater.HasInstance ||
                _detachedUpdater.OnUpdate?.Pointer != _detachedUpdateEvent)
                throw new InvalidOperationException(
                    "Detached module updater changed before listener removal; suppression retained.");
            // Reflection is resolved on each call, so a changed signature throws here before
            // anything is recorded as unregistered.
            UnregisterNativeModule(module, QualifyModuleUnregister());
            _unregisteredModules.Add(module.Pointer);
        }

        /// <summary>
        /// The native call that takes one module's listener off the updater event. Gap: the first
        /// commit keeps no name, address or hash pin for it, so it is found and checked by its
        /// managed signature only.
        /// </summary>
        private static System.Reflection.MethodInfo QualifyModuleUnregister()
        {
            // Looks up the parameterless overload, and rejects a static method or one that returns
            // a value.
            var method = HarmonyLib.AccessTools.Method(typeof(global::Sons.Inventory.ItemInstanceModule),
                nameof(global::Sons.Inventory.ItemInstanceModule.UnregisterFromUpdater), Type.EmptyTypes);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMethodException("Native module unregister boundary is absent or its signature differs.");
            return method;
        }

        /// <summary>
        /// Invokes the instance method with no arguments; exceptions from the native call surface
        /// as reflection exceptions.
        /// </summary>
        private static void UnregisterNativeModule(global::Sons.Inventory.ItemInstanceModule module,
            System.Reflection.MethodInfo unregister) => unregister.Invoke(module, null);

        /// <summary>
        /// Only the owning thread may release, and only while authority exists. A null item is a
        /// no-op, but an unavailable module list throws.
        /// </summary>
        internal void ReleaseDetachedModules(global::Sons.Inventory.ItemInstance item)
        {
            if (!OnThread || _authority == null)
                throw new InvalidOperationException(
                    "Release detached server modules only on their owning game thread.");
            if (item == null)
                return;
            if (item.WasCollected || item._modules == null || item._modules.WasCollected)
                throw new InvalidOperationException(
                    "Detached module list became unavailable before release.");
            var modules = item._modules.GetEnumerator();
            while (modules.MoveNext())
                ReleaseDetachedModule(modules.Current);
        }

        /// <summary>
        /// Modules that were never retained are skipped. Unregistration runs before the sets are
        /// updated, so a throw leaves the module paused and guarded.
        /// </summary>
        private void ReleaseDetachedModule(global::Sons.Inventory.ItemInstanceModule module)
        {
            if (module == null || module.WasCollected)
                throw new InvalidOperationException(
                    "Detached module became unavailable before release.");
            if (!_pausedModules.ContainsKey(module.Pointer))
                return;
            UnregisterDetachedModule(module);
            _pausedModules.Remove(module.Pointer);
            _unregisteredModules.Remove(module.Pointer);
        }

        /// <summary>
        /// Iterates over a copy because ReleaseDetachedModule removes entries. Every module is
        /// attempted, and the first error message is kept.
        /// </summary>
        private void ReleaseAllDetachedModules()
        {
            if (_authority == null)
                return;
            string failed = null;
            foreach (var module in new List<global::Sons.Inventory.ItemInstanceModule>(
                         _pausedModules.Values))
                try
                {
                    ReleaseDetachedModule(module);
                }
                catch (Exception ex)
                {
                    failed ??= ex.Message;
                }
            // On any failure, the updater references are kept so later retries still check against
            // the same updater and event. They are cleared only after a complete release.
            if (failed != null)
            {
                Detail = "Detached module cleanup is incomplete; unresolved modules remain guarded: " +
                    failed;
                Fail(Detail);
            }
            else
            {
                _detachedUpdater = null;
                _detachedUpdateEvent = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Every module is validated before any is instantiated, so an unknown type aborts before
        /// native initialization starts.
        /// </summary>
        internal static void InitializeGrantModules(global::Sons.Inventory.ItemInstance item)
        {
            if (item == null || item.WasCollected || item._modules == null)
                throw new InvalidOperationException("New grant modules are unavailable.");
            var modules = item._modules.GetEnumerator();
            while (modules.MoveNext())
                RequireKnownModule(modules.Current);
            modules = item._modules.GetEnumerator();
            while (modules.MoveNext())
                modules.Current.Instantiate();
        }

        /// <summary>
        /// Compares the exact native class pointer against ten allowed module classes. A type
        /// outside this list, including a derived class, throws.
        /// </summary>
        private static void RequireKnownModule(global::Sons.Inventory.ItemInstanceModule module)
        {
            if (module == null || module.WasCollected)
                throw new InvalidOperationException("Native module unavailable.");
            var klass = IL2CPP.il2cpp_object_get_class(module.Pointer);
            if (klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.RangedWeaponItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.PerishableItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.DismemberedLimbItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.ItemPlatingItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.VisualVariantItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.ArrowUpgradeItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.BloodRevealItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.GPSLocatorItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.StructureElementItemInstanceModule>.NativeClassPtr &&
                klass != Il2CppClassPointerStore<
                        global::Sons.Inventory.VolumeContainerItemInstanceModule>
                        .NativeClassPtr)
                throw new InvalidOperationException(
                    "Unknown module timing cannot participate in a stable inventory capture.");
        }

        /// <summary>
        /// Retention counts only while authority exists or the load state is BeforeLoadCount, and
        /// only if the stored module is still alive.
        /// </summary>
        private bool RetainsModule(global::Sons.Inventory.ItemInstanceModule module) =>
            (_authority != null || _load == SaveLifecycle.State.BeforeLoadCount) &&
            module != null && !module.WasCollected &&
            _pausedModules.TryGetValue(module.Pointer, out var retained) &&
            !retained.WasCollected;

        /// <summary>
        /// The current guard is checked first, then every active guard that holds authority.
        /// </summary>
        private static bool ModulePaused(global::Sons.Inventory.ItemInstanceModule module)
        {
            if (_guard?.RetainsModule(module) == true)
                return true;
            foreach (var guard in Active)
                if (guard._authority != null && guard.RetainsModule(module))
                    return true;
            return false;
        }

        /// <summary>
        /// Prefix for perishable updates: returning true runs the native body. For a paused module,
        /// it is allowed once, only for the writer AdvancePerishable registered, and only at
        /// exactly one writer level above the recorded depth, meaning the first nested hook entry.
        /// </summary>
        private static bool BeforePerishableUpdate(
            global::Sons.Inventory.PerishableItemInstanceModule __instance, bool __runOriginal,
            out bool __state)
        {
            EnterWriter(out __state);
            if (!ModulePaused(__instance))
                return true;
            if (__runOriginal && __state && _perishableUpdating && !_perishableUpdateEntered &&
                __instance.Pointer == _perishableWriter &&
                _writerDepth == _perishableDepth + 1)
            {
                _perishableUpdateEntered = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// In update mode SetState is reached inside Update, so the expected depth is recorded
        /// depth plus 2 and the update must already have entered. Under projection it is plus 1.
        /// Each permission is consumed once.
        /// </summary>
        private static bool BeforePerishableState(
            global::Sons.Inventory.PerishableItemInstanceModule __instance, bool __runOriginal,
            out bool __state)
        {
            EnterWriter(out __state);
            if (!ModulePaused(__instance))
                return true;
            if (__runOriginal && __state && !_perishableStateEntered &&
                __instance.Pointer == _perishableWriter &&
                _writerDepth == _perishableDepth + (_perishableUpdating ? 2 : 1) &&
                (!_perishableUpdating || _perishableUpdateEntered))
            {
                _perishableStateEntered = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any other perishable mutation runs only for modules that are not paused.
        /// </summary>
        private static bool BlockPerishableMutation(
            global::Sons.Inventory.PerishableItemInstanceModule __instance, out bool __state)
        {
            EnterWriter(out __state);
            return !ModulePaused(__instance);
        }

        /// <summary>
        /// Returns null when the list is unavailable. It throws on an unknown module or on a second
        /// perishable module, so at most one is ever returned.
        /// </summary>
        internal static global::Sons.Inventory.PerishableItemInstanceModule FindPerishable(
            global::Sons.Inventory.ItemInstance item)
        {
            if (item == null || item.WasCollected || item._modules == null ||
                item._modules.WasCollected)
                return null;
            global::Sons.Inventory.PerishableItemInstanceModule perishable = null;
            var modules = item._modules.GetEnumerator();
            while (modules.MoveNext())
            {
                var module = modules.Current;
                RequireKnownModule(module);
                if (IL2CPP.il2cpp_object_get_class(module.Pointer) ==
                    Il2CppClassPointerStore<
                        global::Sons.Inventory.PerishableItemInstanceModule>.NativeClassPtr)
                {
                    if (perishable != null)
                        throw new InvalidOperationException(
                            "Duplicate perishable modules cannot be advanced.");
                    perishable = module.Cast<global::Sons.Inventory.PerishableItemInstanceModule>();
                }
            }
            return perishable;
        }

        internal static void AdvancePerishable(
            global::Sons.Inventory.PerishableItemInstanceModule module)
        {
            // Calls through the base type's Update, so the native dispatch reaches the patched
            // update hook. That hook must flag entry, or the update counts as not permitted.
            BeginPerishableWriter(module, update: true);
            try
            {
                ((global::Sons.Inventory.ItemInstanceModule)module).Update();
                if (!_perishableUpdateEntered)
                    throw new InvalidOperationException(
                        "Native decay did not consume its exact update permission.");
            }
            finally
            {
                // Clearing the writer in finally closes the permission even if Update throws, so
                // later hooks on this module refuse again.
                _perishableWriter = IntPtr.Zero;
                _perishableUpdating = false;
            }
        }

        internal static void ProjectPerishable(
            global::Sons.Inventory.PerishableItemInstanceModule module, in PlayerInventoryFrame frame)
        {
            // Rejects NaN or infinite timers and state numbers not defined in
            // PerishableItemData.State before anything is written.
            if (!float.IsFinite(frame.PerishableRemaining) ||
                !Enum.IsDefined(
                    typeof(PerishableItemData.State), frame.PerishableState))
                throw new InvalidOperationException(
                    "Perishable projection contains an unknown state or nonfinite timer.");
            BeginPerishableWriter(module, update: false);
            try
            {
                // SetState runs only when the state differs. For example, if the current state
                // equals frame.PerishableState, only the timer and pause flag are written
                // directly.
                if ((int)module._currentState != frame.PerishableState)
                {
                    module.SetState(
                        (PerishableItemData.State)frame.PerishableState,
                        frame.PerishableRemaining, true);
                    if (!_perishableStateEntered)
                        throw new InvalidOperationException(
                            "Perishable state writer was not admitted.");
                }
                module._remainingSecondsUntilDecay = frame.PerishableRemaining;
                module._PauseDecay_k__BackingField = frame.PauseDecay;
                // Reads the fields back, so exact float and flag equality with the frame is
                // required or the projection throws.
                if ((int)module._currentState != frame.PerishableState ||
                    module._remainingSecondsUntilDecay != frame.PerishableRemaining ||
                    module._PauseDecay_k__BackingField != frame.PauseDecay)
                    throw new InvalidOperationException(
                        "Perishable projection did not preserve exact native values.");
            }
            finally
            {
                _perishableWriter = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Allows only one writer at a time, on the hook thread, for an instantiated paused module,
        /// and not while the current guard that holds it is frozen. The current writer depth is
        /// recorded as the base for the nesting checks in the prefixes.
        /// </summary>
        private static void BeginPerishableWriter(
            global::Sons.Inventory.PerishableItemInstanceModule module, bool update)
        {
            if (Environment.CurrentManagedThreadId != _hookThread ||
                _perishableWriter != IntPtr.Zero || module == null ||
                module.WasCollected ||
                !((global::Sons.Inventory.ItemInstanceModule)module)._isInstantiated ||
                !ModulePaused(module) ||
                (_guard?.RetainsModule(module) == true && _guard.InventoryFrozen))
                throw new InvalidOperationException(
                    "Perishable authority requires one initialized retained native module.");
            _perishableWriter = module.Pointer;
            _perishableDepth = _writerDepth;
            _perishableUpdating = update;
            _perishableUpdateEntered = _perishableStateEntered = false;
        }

        /// <summary>
        /// Volume mutations other than emptying are blocked for paused modules.
        /// </summary>
        private static bool BeforeVolumeMutation(
            global::Sons.Inventory.VolumeContainerItemInstanceModule __instance, out bool __state)
        {
            EnterWriter(out __state);
            return !ModulePaused(__instance);
        }

        /// <summary>
        /// A debit the guard chooses to suppress as presented is skipped first. For a paused
        /// module, emptying runs only for the single pending intake whose module pointer and
        /// portion match, at outermost writer depth 1, and only while the intake reply is
        /// ConsumeUnconfirmed.
        /// </summary>
        private static bool BeforeVolumeEmpty(
            global::Sons.Inventory.VolumeContainerItemInstanceModule __instance, float __0,
            bool __runOriginal, out bool __state)
        {
            EnterWriter(out __state);
            if (_guard?.SuppressPresentedVolumeDebit(__instance, __0, __runOriginal) == true)
                return false;
            if (!ModulePaused(__instance))
                return true;
            var guard = _guard;
            if (!__runOriginal || !__state || guard == null || guard.IsDisposed ||
                guard.IsFaulted || !guard._busy || !guard._intakePending ||
                !guard._intakeVolumePermit || _writerDepth != 1 ||
                guard._intakeReply.Action.Kind != PlayerInventoryMessage.ConsumeUnconfirmed ||
                guard._intakeModule != __instance.Pointer ||
                guard._intakeCommand.Debit.Portion != __0 ||
                guard.InventoryFrozen ||
                !guard.Current())
                return false;
            // Revoke before the original body's subsequent water/volume writes.
            guard._intakeVolumePermit = false;
            return true;
        }

        /// <summary>
        /// Lets passive collaborators put this guard into the faulted state with their own detail.
        /// </summary>
        internal void FailPassive(string detail) => Fail(detail);

        /// <summary>
        /// Returns false for other kinds. Frames are consumed but ignored unless a perishable
        /// request is pending and the frame equals it apart from Kind.
        /// </summary>
        private bool ReceiveServerPerishable(in PlayerInventoryFrame frame)
        {
            if (frame.Kind is not (PlayerInventoryMessage.PerishableApplied
                or PlayerInventoryMessage.PerishableUnconfirmed))
                return false;
            if (IsFaulted || !IsArmed || !_hasPending ||
                _pending.Kind != PlayerInventoryMessage.Perishable ||
                frame != _pending with { Kind = frame.Kind })
                return true;
            // An unconfirmed server readback faults at once; nothing is retried and no client
            // value is taken.
            if (frame.Kind == PlayerInventoryMessage.PerishableUnconfirmed)
            {
                Fail(
                    "Retained perishable readback is unconfirmed; no replay or client value adoption is authorized.");
                return true;
            }
            // The authority's result string is the fault reason on failure and becomes Detail on
            // success. _hasPending is cleared only after a successful completion.
            if (!_authority.CompletePassive(frame, out var result))
            {
                Fail(result);
                return true;
            }
            LastCompletedTransaction = frame.Transaction;
            LastReceipt = new PlayerInventoryReceipt(
                frame.Transaction, frame.Key, frame.ItemId, 1,
                IsGrant: false, Applied: true)
            { IsPassiveProgression = true };
            _hasPending = false;
            Detail = result;
            return true;
        }
    }
}
