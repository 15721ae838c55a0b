/*
 * Takes exclusive ownership of the single AnimationSync under a prepared ranged weapon's
 * controller, wires it to the weapon's player animator, checks every animation update against what
 * was captured, and later unwires it. The expected order is TryCapture, then TryLink once, then
 * any number of TryEnterUpdate/EndUpdate pairs, then TryDetach once. All work is pinned to the
 * thread that captured the instance. Each guarded step calls BeginFrame and then RequireCurrent,
 * which compares the live components, lists, scheduler entry and accepted equipment revision with
 * the captured copies. Any mismatch after mutation starts calls Fail, which retires the instance
 * and the equipment's reservation and life for good.
 */
using System;
using Endnight.Animation;
using Endnight.Utilities;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using Sons.Weapon;
using UnityEngine;

namespace Dortelio.Sons.Combat
{
    /// <summary>
    /// Instances are built only through TryCapture. Once retired, an instance never links or
    /// dispatches again.
    /// </summary>
    internal sealed class StrictCombatEquipmentAnimation
    {
        private readonly StrictCombatPreparedEquipment _reservation;
        private readonly StrictCombatEquipmentRenderer _renderer;
        /// <summary>
        /// Caller-supplied check, invoked at every guarded step. Any exception it throws is treated
        /// as a failed check.
        /// </summary>
        private readonly Action _requireOperation;
        /// <summary>
        /// Caller-supplied gate that is consulted on entering and leaving an update. False on entry
        /// only skips the update, while false on exit fails the instance.
        /// </summary>
        private readonly Func<bool> _canDispatch;
        private readonly RangedWeaponController _controller;
        private readonly GameObject _loaded;
        private readonly GameObject _root;
        private readonly GameObject _driverObject;
        private readonly Animator _driver;
        private readonly Animator _target;
        private readonly AnimationSync _sync;
        /// <summary>
        /// The controller's sync reference as it was at capture. It is the expected value until
        /// TryLink overwrites the reference.
        /// </summary>
        private readonly AnimationSync _initialControllerSync;
        private readonly Il2CppSystem.Collections.Generic.List<AnimationSyncData> _data;
        /// <summary>
        /// Managed copy of the live data list, so later checks can detect entries that were
        /// replaced or reordered.
        /// </summary>
        private readonly AnimationSyncData[] _entries;
        private readonly AnimationRule[] _rules;
        private readonly Il2CppSystem.Collections.Generic.List<int> _hashes;
        /// <summary>
        /// Managed copy of the parameter hashes, compared value by value. It stays null when the
        /// sync has no hash list.
        /// </summary>
        private readonly int[] _hashEntries;
        /// <summary>
        /// Every public entry point and check rejects calls from any other thread.
        /// </summary>
        private readonly int _thread;
        private readonly bool _initialEnabled;
        /// <summary>
        /// The fixed-update key of the sync at capture. Zero means the sync had no scheduler entry,
        /// which the constructor allows only while the sync is disabled.
        /// </summary>
        private readonly int _registrationId;
        private readonly MainThreadRunner _runner;
        private readonly Il2CppSystem.Collections.Generic.List<MainThreadRunner.ActionLink> _actions;
        private readonly Il2CppSystem.Collections.Generic.List<int> _actionKeys;
        /// <summary>
        /// The scheduler link and its action, captured so RequireRegistration can confirm that the
        /// same callback still belongs to this sync.
        /// </summary>
        private readonly MainThreadRunner.ActionLink _actionLink;
        private readonly Il2CppSystem.Action _action;
        private AnimatorMoveProxy _proxy;
        private IAnimatorMoveProxyReceiver _receiver;
        /// <summary>
        /// Makes TryLink one-shot, even when the first attempt failed.
        /// </summary>
        private bool _attempted;
        /// <summary>
        /// Set just before the first component write. After that point, a failure must call Fail
        /// instead of only retiring.
        /// </summary>
        private bool _mutationAttempted;
        /// <summary>
        /// Each Written flag switches RequireCurrent from expecting the captured original value to
        /// expecting the value that TryLink wrote.
        /// </summary>
        private bool _controllerWritten;
        private bool _driverWritten;
        private bool _proxyWritten;
        private bool _receiverWritten;
        private bool _linked;
        private bool _dispatching;
        private bool _retired;
        /// <summary>
        /// Set only by Fail. It makes IsLinked and IsDetached false permanently.
        /// </summary>
        private bool _uncertain;
        private bool _detachAttempted;
        /// <summary>
        /// Frame and accepted revision recorded by BeginFrame. RequireCurrent throws if either
        /// differs, so a check cannot straddle frames or state changes.
        /// </summary>
        private int _frame;
        private ulong _revision;
        internal AnimationSync Sync { get { return _sync; } }
        /// <summary>
        /// True only after a successful TryLink and before any failure or detach attempt.
        /// </summary>
        internal bool IsLinked { get { return _linked && !_retired && !_uncertain && !_detachAttempted; } }
        internal bool IsUncertain { get { return _uncertain; } }
        internal bool IsDispatching { get { return _dispatching; } }
        internal bool IsDetached
        {
            get
            {
                // Answers false off-thread, before any detach attempt, or after Fail. A detach
                // that ended in Fail therefore never reports as detached.
                if (Environment.CurrentManagedThreadId != _thread || !_detachAttempted || _uncertain)
                    return false;
                try
                {
                    // A proxy that still exists, or a sync that is still enabled or still holds a
                    // key, means teardown is incomplete.
                    if (Live(_proxy)
                        || (Live(_sync) && (_sync.enabled || _sync._cachedThreadRunnerInstanceId != 0)))
                        return false;
                    // With no original registration, or with the scheduler gone, there is nothing
                    // left to find. Otherwise the key must be absent from the runner's list.
                    return _registrationId == 0 || !Live(_runner) || FindRegistration() == -1;
                }
                catch (Exception) { return false; }
            }
        }
        /// <summary>
        /// Throws on any layout it does not support. Equipment with no AnimationSync is accepted,
        /// and it leaves the data, hash and registration fields unset.
        /// </summary>
        private StrictCombatEquipmentAnimation(
            StrictCombatPreparedEquipment reservation,
            StrictCombatEquipmentRenderer renderer,
            GameObject loaded,
            Action requireOperation,
            Func<bool> canDispatch)
        {
            _reservation = reservation;
            _renderer = renderer;
            _loaded = loaded;
            _root = reservation.Stage.Root;
            _requireOperation = requireOperation;
            _canDispatch = canDispatch;
            _thread = Environment.CurrentManagedThreadId;
            _controller = reservation.Controller;
            _driver = _controller._playerAnimator;
            if (!Live(_driver)) throw new InvalidOperationException("The equipment animator is unavailable.");
            _driverObject = _driver.gameObject;
            _initialControllerSync = _controller._animationSync;

            // Inactive children are included, so a disabled second sync still counts, and more
            // than one sync is rejected.
            var syncs = _controller.GetComponentsInChildren<AnimationSync>(true);
            if (syncs == null || syncs.WasCollected || syncs.Length > 1)
                throw new InvalidOperationException("The equipment has an unsupported animation layout.");
            _sync = syncs.Length == 0 ? null : syncs[0];
            // No sync is valid only if the controller also points at none. A reference to a
            // component outside the controller's hierarchy is rejected.
            if (_sync == null)
            {
                if (_initialControllerSync != null)
                    throw new InvalidOperationException("The controller refers to an external animation component.");
                return;
            }
            // A sync that already has a driver or a move proxy is treated as owned elsewhere, as
            // is a controller that points at a different sync.
            if (!Live(_sync) || _sync._driver != null
                || _sync._driverMoveProxyInstance != null
                || (_initialControllerSync != null && !Same(_initialControllerSync, _sync)))
                throw new InvalidOperationException("The equipment animation already has an owner.");
            _target = _sync._target;
            _data = _sync._data;
            // More than 32 entries is refused.
            if (_data == null || _data.WasCollected || _data.Count > 32)
                throw new InvalidOperationException("The equipment animation data is unavailable.");
            _entries = new AnimationSyncData[_data.Count];
            _rules = new AnimationRule[_entries.Length];
            for (int i = 0; i < _entries.Length; i++)
            {
                // Each entry gets an AnimationRule that snapshots its configuration for later
                // comparison.
                _entries[i] = _data[i];
                if (_entries[i] == null || _entries[i].WasCollected)
                    throw new InvalidOperationException("An equipment animation entry is unavailable.");
                _rules[i] = new AnimationRule(_entries[i]);
            }
            _hashes = _sync._syncParameterHashes;
            // A null hash list is allowed and stays null. A list with more than 64 hashes is
            // refused.
            if (_hashes != null)
            {
                if (_hashes.WasCollected
                    || _hashes.Count > 64)
                    throw new InvalidOperationException("The equipment animation parameters are unavailable.");
                _hashEntries = new int[_hashes.Count];
                for (int i = 0; i < _hashEntries.Length; i++) _hashEntries[i] = _hashes[i];
            }

            _initialEnabled = _sync.enabled;
            _registrationId = _sync._cachedThreadRunnerInstanceId;
            // Enabled state and key must agree. Enabled with key 0, or disabled with a nonzero
            // key, is inconsistent and is rejected.
            if (_registrationId == 0)
            {
                if (_initialEnabled)
                    throw new InvalidOperationException("The active animation has no fixed-update registration.");
                return;
            }
            if (!_initialEnabled)
                throw new InvalidOperationException("The inactive animation still has a fixed-update registration.");
            // The runner instance and both of its lists are captured by identity, so
            // FindRegistration can detect if any of them is replaced.
            _runner = MainThreadRunner._instance;
            if (!Live(_runner)) throw new InvalidOperationException("The animation scheduler is unavailable.");
            _actions = _runner._fixedUpdateActions;
            _actionKeys = _runner._fixedUpdateActionKeys;
            // Exactly one matching key is required. FindRegistration throws on duplicates, and -1
            // (absent) is rejected here.
            int index = FindRegistration();
            if (index < 0) throw new InvalidOperationException("The animation subscription is unavailable.");
            _actionLink = _actions[index];
            if (_actionLink == null || _actionLink.WasCollected)
                throw new InvalidOperationException("The animation subscription is unavailable.");
            _action = _actionLink.TargetAction;
        }
        /// <summary>
        /// Never throws. On any failure it returns false with animation left null, and constructor
        /// exceptions are swallowed as well. The instance is handed out only after validation and a
        /// successful ownership claim.
        /// </summary>
        internal static bool TryCapture(
            StrictCombatPreparedEquipment reservation,
            StrictCombatEquipmentRenderer renderer,
            Action requireOperation,
            Func<bool> canDispatch,
            out StrictCombatEquipmentAnimation animation)
        {
            animation = null;
            string message = null;
            try
            {
                if (reservation == null
                    || renderer == null
                    || requireOperation == null
                    || canDispatch == null
                    || !reservation.IsCurrentOwnership)
                    return false;
                // Runs the caller's check before the renderer is read, so a failing operation
                // never reaches construction.
                requireOperation();
                GameObject loaded;
                if (renderer.Read(out loaded) != StrictCombatEquipmentRendererStatus.Ready)
                    return false;
                var captured = new StrictCombatEquipmentAnimation(
                    reservation,
                    renderer,
                    loaded,
                    requireOperation,
                    canDispatch);
                // BeginFrame must come first, because RequireCurrent compares the frame count and
                // revision that it records.
                captured.BeginFrame();
                captured.RequireCurrent();
                // Entry validation applies only when a sync exists. The message it fills is not
                // used.
                if (captured._sync != null)
                    foreach (var entry in captured._entries)
                        if (!entry.Validate(captured._driver, captured._target, ref message))
                            return false;
                captured.RequireCurrent();
                // Captures that fail before this call are simply dropped. Nothing has been written
                // to any component yet.
                if (!StrictCombatWeaponHooks.TryOwnEquipmentAnimation(captured))
                    return false;
                animation = captured;
                return true;
            }
            catch (Exception) { return false; }
        }
        internal bool TryLink()
        {
            // Refuses off-thread calls, repeat calls, and instances that are already retired or
            // detached.
            if (Environment.CurrentManagedThreadId != _thread || _attempted
                || _retired
                || _detachAttempted)
                return false;
            _attempted = true;
            try
            {
                BeginFrame();
                RequireCurrent();
                // Each write below is followed by its Written flag and a fresh RequireCurrent.
                // Without the flag, the next check would still expect the original value, find the
                // new one and throw.
                if (_sync != null)
                {
                    _mutationAttempted = true;
                    // The proxy is added to the driver animator's object and must arrive with no
                    // receiver.
                    _proxy = _driverObject.AddComponent<AnimatorMoveProxy>();
                    if (!Live(_proxy) || !Same(_proxy.gameObject, _driverObject)
                        || _proxy._receiver != null)
                        throw new InvalidOperationException("The owned animation proxy is unavailable.");
                    RequireCurrent();
                    // The sync itself becomes the proxy's receiver.
                    _receiver = _sync.Cast<IAnimatorMoveProxyReceiver>();
                    _proxy._receiver = _receiver;
                    _receiverWritten = true;
                    RequireCurrent();
                    _sync._driverMoveProxyInstance = _proxy;
                    _proxyWritten = true;
                    RequireCurrent();
                    _sync._driver = _driver;
                    _driverWritten = true;
                    RequireCurrent();
                    _controller._animationSync = _sync;
                    _controllerWritten = true;
                    RequireCurrent();
                    _sync.RevalidateSyncData();
                    RequireCurrent();
                }
                // With no sync there is nothing to wire, so linking succeeds without any mutation.
                _linked = true;
                return true;
            }
            catch (Exception)
            {
                // A failure before any write only retires this instance. After a write, the
                // components may be half-wired, so Fail also retires the reservation and the
                // equipment life.
                if (_mutationAttempted) Fail(); else _retired = true;
                return false;
            }
        }
        internal bool ReferencesCurrent()
        {
            // Refuses during dispatch because the check would run inside an open update. Check
            // failures only return false and do not call Fail.
            if (!IsLinked || _dispatching) return false;
            try { BeginFrame(); RequireCurrent(); return true; } catch (Exception) { return false; }
        }
        internal bool TryEnterUpdate(Animator driver, Animator target)
        {
            // Returns false for plain refusals. The animators passed in must be the captured
            // driver and target, and any mismatch calls Fail.
            if (Environment.CurrentManagedThreadId != _thread || !IsLinked || _dispatching)
                return false;
            try
            {
                if (!Same(driver, _driver) || !Same(target, _target)) { Fail(); return false; }
                BeginFrame();
                RequireCurrent();
                // An inactive sync or a closed gate skips this update without failing.
                if (!_sync.isActiveAndEnabled || !_canDispatch())
                    return false;
                RequireCurrent();
                // While set, this flag blocks re-entry, ReferencesCurrent and TryDetach until
                // EndUpdate.
                _dispatching = true;
                return true;
            }
            catch (Exception) { Fail(); return false; }
        }
        /// <summary>
        /// Ignored unless an update was entered. A reported error, a changed state, or a gate that
        /// has closed since entry all call Fail. The finally block clears dispatching in every
        /// case.
        /// </summary>
        internal void EndUpdate(Exception error)
        {
            if (!_dispatching)
                return;
            try
            {
                if (error != null)
                    throw new InvalidOperationException("Equipment animation failed.", error);
                RequireCurrent();
                if (!_canDispatch())
                    throw new InvalidOperationException("The equipment animation phase changed.");
                RequireCurrent();
            }
            catch (Exception)
            {
                Fail();
            }
            finally
            {
                _dispatching = false;
            }
        }
        internal bool TryDetach()
        {
            // One-shot and refused mid-dispatch. The flags are set before any work, so no later
            // link, update or check can succeed, whatever the outcome.
            if (Environment.CurrentManagedThreadId != _thread
                || _detachAttempted || _dispatching)
                return false;
            _detachAttempted = true;
            _linked = false;
            _retired = true;
            bool clean = true;
            try
            {
                // Sync teardown and proxy teardown sit in separate try blocks, so the proxy is
                // still removed if the sync step fails.
                if (Live(_sync))
                {
                    if (!Live(_root)
                        || !Within(_sync.transform, _root.transform))
                        throw new InvalidOperationException("The owned animation component moved.");
                    // Confirms that the registration is unchanged since capture before the sync is
                    // disabled.
                    RequireRegistration();
                    _sync.enabled = false;
                    // After disabling, the sync must report no key, and the runner must no longer
                    // list the captured key.
                    if (_sync.enabled || _sync._cachedThreadRunnerInstanceId != 0
                        || (_registrationId != 0
                            && FindRegistration() != -1))
                        throw new InvalidOperationException("The animation subscription was not removed.");
                }
                else if (_registrationId != 0
                    && Live(_runner) && FindRegistration() != -1)
                {
                    throw new InvalidOperationException("The destroyed animation still has a subscription.");
                }
            }
            catch (Exception) { clean = false; }
            try
            {
                // The proxy is destroyed only if it is still on the driver object and still points
                // at the receiver written here.
                if (Live(_proxy))
                {
                    if (!Live(_driverObject)
                        || !Same(_proxy.gameObject, _driverObject)
                        || (_receiverWritten && !Same(_proxy._receiver, _receiver)))
                        throw new InvalidOperationException("The owned animation proxy changed.");
                    // Disabled first, because Object.Destroy takes effect later in the frame.
                    _proxy.enabled = false;
                    UnityEngine.Object.Destroy(_proxy);
                }
            }
            catch (Exception) { clean = false; }
            // Either failed block leaves the result uncertain, so the equipment life is retired
            // and false is returned.
            if (!clean) Fail();
            return clean;
        }
        private void BeginFrame()
        {
            // Starts a checked step. It verifies the thread, ownership, the caller's check and the
            // readable accepted state, then records the frame and revision.
            if (Environment.CurrentManagedThreadId != _thread || !_reservation.IsCurrentOwnership)
                throw new InvalidOperationException("The equipment life is not current on this thread.");
            _requireOperation();
            StrictCombatBinding binding;
            StrictCombatSnapshot snapshot;
            if (!_reservation.Source.Owner.TryRead(out binding, out snapshot))
                throw new InvalidOperationException("Accepted equipment state is unavailable.");
            _revision = snapshot.Revision;
            _frame = Time.frameCount;
        }
        private void RequireCurrent()
        {
            // Any retire, Fail or detach makes every later check throw.
            if (_retired || _uncertain || _detachAttempted
                || Environment.CurrentManagedThreadId != _thread
                || !_reservation.IsCurrentOwnership)
                throw new InvalidOperationException("The equipment animation owner changed.");
            _requireOperation();
            GameObject loaded;
            // The root, the driver (as seen by the controller, the props and its own object) and
            // the loaded renderer object must all be the captured ones.
            if (!Live(_controller) || !Live(_root)
                || !Same(_root, _reservation.Stage.Root)
                || !Live(_driver)
                || !Same(_driver, _controller._playerAnimator)
                || !Same(_driver, _reservation.Source.Props._playerAnimator)
                || !Same(_driver.gameObject, _driverObject)
                || _renderer.Read(out loaded) != StrictCombatEquipmentRendererStatus.Ready
                || !Same(loaded, _loaded))
                throw new InvalidOperationException("The equipment animation sources changed.");
            var syncs = _controller.GetComponentsInChildren<AnimationSync>(true);
            // The number of syncs must still be exactly 0 or 1 as captured. The controller's
            // reference must match the original until TryLink writes it, and the owned sync
            // afterwards.
            if (syncs == null || syncs.WasCollected
                || syncs.Length != (_sync != null ? 1 : 0)
                || (_sync != null && !Same(syncs[0], _sync))
                || !SameOptional(_controller._animationSync,
                    _controllerWritten ? _sync : _initialControllerSync))
                throw new InvalidOperationException("The controller animation association changed.");
            if (_sync != null)
            {
                // The target must still be a distinct animator under the root. The driver and
                // proxy fields on the sync must hold either null or the values written here,
                // depending on the flags.
                if (!Live(_sync) || !Within(_sync.transform, _root.transform)
                    || !Live(_target) || !Same(_sync._target, _target)
                    || Same(_target, _driver)
                    || !Within(_target.transform, _root.transform)
                    || !SameOptional(_sync._driver, _driverWritten ? _driver : null)
                    || !SameOptional(_sync._driverMoveProxyInstance, _proxyWritten ? _proxy : null)
                    || !Same(_data, _sync._data)
                    || _data.Count != _entries.Length
                    || !SameOptional(_hashes, _sync._syncParameterHashes))
                    throw new InvalidOperationException("The captured animation binding changed.");
                // Entry identity is checked position by position, then each rule compares its
                // snapshotted configuration.
                for (int i = 0; i < _entries.Length; i++)
                {
                    if (!Same(_entries[i], _data[i]))
                        throw new InvalidOperationException("An animation data entry changed.");
                    _rules[i].RequireCurrent();
                }
                if (_hashes != null)
                {
                    if (_hashes.Count != _hashEntries.Length)
                        throw new InvalidOperationException("The animation parameter list changed.");
                    for (int i = 0; i < _hashEntries.Length; i++)
                        if (_hashes[i] != _hashEntries[i])
                            throw new InvalidOperationException("An animation parameter changed.");
                }
                // Skipped until TryLink has created a proxy.
                if (_proxy != null
                    && (!Live(_proxy) || !Same(_proxy.gameObject, _driverObject)
                        || !SameOptional(_proxy._receiver, _receiverWritten ? _receiver : null)))
                    throw new InvalidOperationException("The captured animation proxy changed.");
                RequireRegistration();
            }
            _requireOperation();
            StrictCombatBinding binding;
            StrictCombatSnapshot snapshot;
            // Closes the step. For example, if BeginFrame ran at frame 100 and this runs at frame
            // 101, or the revision moved from 7 to 8, the step throws.
            if (Time.frameCount != _frame
                || !_reservation.IsCurrentOwnership
                || !_reservation.Source.Owner.TryRead(out binding, out snapshot)
                || snapshot.Revision != _revision)
                throw new InvalidOperationException("Accepted equipment state changed during animation.");
        }
        /// <summary>
        /// Permanent. Besides this instance, it retires the reservation and the source equipment
        /// life, so the equipment cannot be reused.
        /// </summary>
        private void Fail()
        {
            _uncertain = true;
            _retired = true;
            _reservation.Retire();
            _reservation.Source.Life.Retire();
        }
        // The parallel keys list identifies the exact component registration.
        private int FindRegistration()
        {
            // First confirms that the runner, both of its lists and their equal lengths (at most
            // 8192) are unchanged. It then scans the keys: [3, 9] with id 9 gives 1, a missing id
            // gives -1, and [5, 9, 5] with id 5 throws.
            if (!Live(_runner) || !Same(MainThreadRunner._instance, _runner)
                || !Same(_runner._fixedUpdateActions, _actions)
                || !Same(_runner._fixedUpdateActionKeys, _actionKeys)
                || _actions == null || _actionKeys == null
                || _actions.WasCollected || _actionKeys.WasCollected
                || _actions.Count != _actionKeys.Count
                || _actions.Count > 8192)
                throw new InvalidOperationException("The captured animation scheduler changed.");
            int result = -1;
            for (int i = 0; i < _actionKeys.Count; i++)
            {
                if (_actionKeys[i] != _registrationId)
                {
                    continue;
                }
                if (result != -1)
                    throw new InvalidOperationException("The animation registration is not unique.");
                result = i;
            }
            return result;
        }
        private void RequireRegistration()
        {
            // Enabled state and key must equal their capture-time values. With key 0 there is no
            // scheduler entry to check.
            if (_sync.enabled != _initialEnabled
                || _sync._cachedThreadRunnerInstanceId != _registrationId)
                throw new InvalidOperationException("The animation registration changed.");
            if (_registrationId == 0) return;
            int index = FindRegistration();
            // The entry at the found index must be the captured link, typed FixedAction, owned by
            // this sync and still holding the captured action.
            if (index < 0 || !Same(_actions[index], _actionLink)
                || _actionLink._actionLinkType != MainThreadRunner.ActionLinkType.FixedAction
                || !Same(_actionLink.ComponentReference, _sync)
                || _action == null || _action.WasCollected
                || !Same(_actionLink.TargetAction, _action))
                throw new InvalidOperationException("The animation callback owner changed.");
        }
        /// <summary>
        /// A transform counts as within itself.
        /// </summary>
        private static bool Within(Transform child, Transform parent)
        { return Live(child) && Live(parent) && (Same(child, parent) || child.IsChildOf(parent)); }
        /// <summary>
        /// Rejects a null reference, a collected wrapper, and a Unity object that has been
        /// destroyed (through Unity's bool conversion).
        /// </summary>
        private static bool Live(UnityEngine.Object value)
        { return value != null && !value.WasCollected && value; }
        /// <summary>
        /// Compares native pointers, so two wrappers around one native object are equal. A null or
        /// collected side always gives false, even when both sides are null.
        /// </summary>
        private static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase first,
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase second)
        {
            return first != null && second != null
                && !first.WasCollected && !second.WasCollected
                && first.Pointer != IntPtr.Zero && first.Pointer == second.Pointer;
        }
        /// <summary>
        /// Unlike Same, this treats two nulls as a match.
        /// </summary>
        private static bool SameOptional(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase first,
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase second)
        {
            return first != null ? Same(first, second) : second == null;
        }
        /// <summary>
        /// Snapshot of one data entry's configuration and parameter names, used to detect edits
        /// after capture.
        /// </summary>
        private sealed class AnimationRule
        {
            private readonly AnimationSyncData _data;
            /// <summary>
            /// The float threshold is stored as its bit pattern, so comparison is bitwise. 0f is 0
            /// and -0f is -2147483648, so these two count as different.
            /// </summary>
            private readonly ValueTuple<int, int, int, int, int, bool, bool, ValueTuple<int, string, string>> _configuration;
            private readonly Il2CppSystem.Collections.Generic.List<string> _parameters;
            private readonly string[] _names;
            internal AnimationRule(AnimationSyncData data)
            {
                _data = data;
                _configuration = Read();
                // The list is kept by identity and its names are copied, so both replacement of
                // the list and in-place edits are detected.
                _parameters = data._syncParameters;
                if (_parameters != null)
                {
                    if (_parameters.WasCollected
                        || _parameters.Count > 64)
                        throw new InvalidOperationException("The animation rule parameters are unavailable.");
                    _names = new string[_parameters.Count];
                    for (int i = 0; i < _names.Length; i++) _names[i] = _parameters[i];
                }
            }
            private ValueTuple<int, int, int, int, int, bool, bool, ValueTuple<int, string, string>> Read()
            {
                return new ValueTuple<int, int, int, int, int, bool, bool, ValueTuple<int, string, string>>(
                    _data._driverLayer, _data._driverState,
                    _data._targetLayer, _data._targetState,
                    _data._maxEvaluateCount,
                    _data._useParameterToSyncTime,
                    _data._syncToNextState,
                    new ValueTuple<int, string, string>(
                        BitConverter.SingleToInt32Bits(_data._lagMinOffsetThreshold),
                        _data._driverStateName, _data._targetStateName));
            }
            internal void RequireCurrent()
            {
                // Rereads every field and compares it with the snapshot. The state-name strings
                // are compared as managed strings, and the parameter list must be the same object
                // (or both null).
                var current = Read();
                var expected = _configuration;
                if (current.Item1 != expected.Item1 || current.Item2 != expected.Item2
                    || current.Item3 != expected.Item3 || current.Item4 != expected.Item4
                    || current.Item5 != expected.Item5 || current.Item6 != expected.Item6
                    || current.Item7 != expected.Item7
                    || current.Rest.Item1 != expected.Rest.Item1
                    || current.Rest.Item2 != expected.Rest.Item2
                    || current.Rest.Item3 != expected.Rest.Item3
                    || !SameOptional(_data._syncParameters, _parameters))
                    throw new InvalidOperationException("An animation rule changed.");
                if (_parameters != null)
                {
                    // Names are compared ordinally and position by position, so a reordering also
                    // counts as a change.
                    if (_parameters.Count != _names.Length)
                        throw new InvalidOperationException("An animation rule parameter list changed.");
                    for (int i = 0; i < _names.Length; i++)
                        if (!string.Equals(_parameters[i], _names[i], StringComparison.Ordinal))
                            throw new InvalidOperationException("An animation rule parameter changed.");
                }
            }
        }
    }
}
