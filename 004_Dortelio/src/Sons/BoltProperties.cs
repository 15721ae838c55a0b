/*
 * Filters incoming Bolt network-state updates for Boolean, Int32 and Single properties, letting
 * managed handlers accept, reject or roll back each value as it is deserialized.
 * InstallHarmonyPatches patches the NetworkState serializer read with a prefix, postfix and
 * finalizer that open and close a per-thread ReadScope. It also patches each scalar property
 * reader: BeforeProperty captures the storage slot and prior value, and AfterProperty runs
 * handlers and writes the chosen value back. Handlers come from the Receiving event, or from
 * TrySubscribe with a selector usually built by TryResolveRootProperty. Any mismatch of entity,
 * packet or storage aborts the scope and asks BoltReceiveGuard to abort the packet.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Dortelio.Loader;
using UdpKit;

namespace Dortelio.Sons
{
    public static class BoltProperties
    {
        /// <summary>
        /// Key under which SetState publishes each new hook state through Modding.SetService.
        /// </summary>
        public const string ServiceKey = "solmerel.sons.boltProperties";

        /// <summary>
        /// Replaced as a whole object and read through Volatile, so readers always see a status and
        /// detail that belong together.
        /// </summary>
        private static BoltPropertyHookState _state = new BoltPropertyHookState(
            BoltEventHookStatus.NotAttempted,
            "Scalar property policy has not been registered.");

        private static readonly object SubscriptionSync = new object();
        /// <summary>
        /// Copy-on-write array: writers build a new array under SubscriptionSync and publish it
        /// with Volatile.Write, so readers iterate a snapshot without taking the lock.
        /// </summary>
        private static Subscription[] _subscriptions = Array.Empty<Subscription>();
        /// <summary>
        /// Set once through Interlocked.Exchange, so any later call to InstallHarmonyPatches
        /// returns at once, even after a failed attempt.
        /// </summary>
        private static int _attempted;
        /// <summary>
        /// Lets Report log only the first failure.
        /// </summary>
        private static int _reported;

        /// <summary>
        /// Scope of the NetworkState read running on this thread; it is non-null from a successful
        /// BeforeState until FinishState clears it.
        /// </summary>
        [ThreadStatic]
        private static ReadScope _current;

        /// <summary>
        /// True while AfterProperty runs handlers, so a property read started from inside a handler
        /// aborts the scope instead of nesting.
        /// </summary>
        [ThreadStatic]
        private static bool _deciding;

        /// <summary>
        /// Global handlers that see every supported scalar read; while any is attached, BeforeState
        /// opens a scope for every state rather than only for subscribed state types.
        /// </summary>
        public static event Action<BoltPropertyRequest> Receiving;

        public static BoltPropertyHookState State => Volatile.Read(ref _state);

        /// <summary>
        /// Subscribers only count once the patches are installed.
        /// </summary>
        internal static bool HasSubscribers =>
            (Receiving != null || Volatile.Read(ref _subscriptions).Length != 0) &&
            State.Status == BoltEventHookStatus.Installed;

        public static bool TrySubscribe(
            BoltPropertySelector selector,
            Action<BoltPropertyRequest> handler,
            out IDisposable subscription)
        {
            subscription = null;
            // Subscriptions are refused until installation succeeded, so a handler is never
            // registered against inactive hooks.
            if (handler == null || !selector.IsValid ||
                State.Status != BoltEventHookStatus.Installed)
                return false;

            var value = new Subscription(selector, handler);
            lock (SubscriptionSync)
            {
                // Reading and replacing inside the lock keeps a concurrent add or Dispose from
                // being lost between the copy and the publish.
                var current = _subscriptions;
                var next = new Subscription[current.Length + 1];
                current.CopyTo(next, 0);
                next[current.Length] = value;
                Volatile.Write(ref _subscriptions, next);
            }

            // The returned Subscription removes itself from the array when disposed.
            subscription = value;
            return true;
        }

        // Resolves a stable top-level property against the initialized metadata for a strongly identified
        // state singleton.
        public static unsafe bool TryResolveRootProperty<TMeta>(
            string propertyName,
            BoltScalarKind kind,
            out BoltPropertySelector selector,
            out string detail)
            where TMeta : NetworkState_Meta
        {
            selector = default;
            // Default detail for the parameter check below; every later failure overwrites it.
            detail = "Only Boolean, Int32 and Single root properties can be selected.";
            if (string.IsNullOrEmpty(propertyName) || kind == BoltScalarKind.Unsupported)
                return false;

            try
            {
                // Throws on a layout mismatch, which the catch turns into false, so the pointer
                // arithmetic below only runs on the verified layout.
                RequireLayout();
                // If TMeta has no public static Instance property, or it yields no metadata, meta
                // is null and the method reports that metadata has not been created.
                var meta = typeof(TMeta).GetProperty(
                    "Instance",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as NetworkState_Meta;
                var properties = meta?.Properties;
                if (meta == null || meta.WasCollected || properties == null || properties.WasCollected)
                {
                    detail = "The state metadata has not been created.";
                    return false;
                }

                var index = -1;
                NetworkProperty found = null;
                // Each NetworkPropertyInfo element is 32 bytes after the 32-byte array header,
                // with Property at 24 and OffsetObjects at 16 inside the element, as RequireLayout
                // verified. For i = 3 the pointer is read at 32 + 96 + 24 = 152 bytes. The scan
                // stops at 1024 entries, the same bound Capture enforces.
                for (var i = 0; i < properties.Length && i < 1024; i++)
                {
                    var prop = *(IntPtr*)((byte*)properties.Pointer + 32 + 32L * i + 24);
                    if (prop == IntPtr.Zero)
                        continue;
                    var wrapped = Il2CppObjectPool.Get<NetworkProperty>(prop);
                    if (wrapped.PropertyName != propertyName)
                        continue;
                    // A second match fails the whole lookup rather than picking the first, so a
                    // selector index is never ambiguous.
                    if (index >= 0)
                    {
                        detail = "The state has more than one property with that name.";
                        return false;
                    }

                    index = i;
                    found = wrapped;
                }

                if (found == null)
                {
                    detail = "The state has no property with that name.";
                    return false;
                }

                var offsetObjects = *(int*)((byte*)properties.Pointer + 32 + 32L * index + 16);
                // A root property has OffsetObjects 0 and its own OffsetProperties equal to its
                // metadata index; any other value means it belongs to a nested object. The kind
                // must also equal the requested one.
                if (offsetObjects != 0 || found.OffsetProperties != index ||
                    KindOf(found) != kind)
                {
                    detail = "The property is nested or has a different kind.";
                    return false;
                }

                // The selector binds state type id, index and kind; Subscription.Matches compares
                // all three at read time.
                selector = new BoltPropertySelector(
                    meta.TypeId.Value,
                    index,
                    kind);
                detail = "Root property qualified.";
                return true;
            }
            catch (Exception error)
            {
                detail = "The state metadata could not be read (" + error.GetType().Name + ").";
                return false;
            }
        }

        internal static void InstallHarmonyPatches(
            HarmonySupportSnapshot support,
            Action<string> warning)
        {
            if (Interlocked.Exchange(ref _attempted, 1) != 0)
                return;

            Harmony harmony = null;
            try
            {
                // Every abort path relies on BoltReceiveGuard.TryAbort to drop the packet, so
                // without a ready guard no hook is installed at all.
                BoltReceiveGuard.Install(support, warning);
                if (!BoltReceiveGuard.IsReady)
                {
                    SetState(BoltEventHookStatus.Disabled,
                        "Scalar policy requires the matched receive guard.");
                    return;
                }

                // Checked before any patch is applied, so a layout mismatch leaves nothing
                // patched.
                RequireLayout();
                harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-bolt-properties");
                var read = AccessTools.DeclaredMethod(
                    typeof(NetworkState),
                    "Bolt_IEntitySerializer_Read",
                    new[] { typeof(BoltConnection), typeof(UdpPacket), typeof(int) })
                    ?? throw new MissingMethodException(nameof(NetworkState) + ".Read");
                // The finalizer runs even when the original read or another patch throws, which is
                // why FinishState is where the thread's scope is cleared.
                harmony.Patch(
                    read,
                    prefix: new HarmonyMethod(typeof(BoltProperties),
                        nameof(BeforeState)) { priority = 900 },
                    postfix: new HarmonyMethod(typeof(BoltProperties),
                        nameof(AfterState)) { priority = 900 },
                    finalizer: new HarmonyMethod(typeof(BoltProperties),
                        nameof(FinishState)));

                // Read is declared on each scalar subclass, so each reader type is patched on its
                // own.
                Patch<NetworkProperty_Integer>(harmony);
                Patch<NetworkProperty_Bool>(harmony);
                Patch<NetworkProperty_Float>(harmony);

                // Installed is set only after every patch succeeded, so TrySubscribe and
                // HasSubscribers stay inactive until then.
                SetState(BoltEventHookStatus.Installed,
                    "Boolean, Int32 and Single state rollback/server-value policy registered; " +
                    "multiplayer acceptance pending. Other property kinds are not covered.");
            }
            catch (Exception ex)
            {
                SetState(BoltEventHookStatus.Failed,
                    "Scalar property policy registration failed; callbacks are inactive.");
                try
                {
                    // Patches already applied by this Harmony id are removed, so a failed
                    // registration does not leave hooks half active.
                    harmony?.UnpatchSelf();
                }
                catch (Exception cleanupError)
                {
                    Report(cleanupError);
                }
                try
                {
                    // The warning callback is wrapped so a throwing callback cannot escape
                    // installation.
                    warning?.Invoke(
                        "Scalar property policy registration failed: " + ex);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Harmony prefix on the state read; returning false skips the original read. Every false
        /// path except the already-skipped case first asks BoltReceiveGuard to abort the packet.
        /// __state hands the scope to AfterState and FinishState.
        /// </summary>
        private static bool BeforeState(
            NetworkState __instance,
            BoltConnection __0,
            UdpPacket __1,
            int __2,
            bool __runOriginal,
            out ReadScope __state)
        {
            __state = null;
            // Another prefix already skipped the read; keep it skipped and open no scope.
            if (!__runOriginal)
                return false;
            // When the guard cannot abort this packet, no scope is opened, since a rejection could
            // not be enforced.
            if (!BoltReceiveGuard.CanAbort(__1, __0))
                return true;
            // The event and the array are read once, so the scope keeps a fixed handler set for
            // the whole read even if subscribers change.
            var managed = Receiving;
            var subscriptions = Volatile.Read(ref _subscriptions);
            if ((managed == null && subscriptions.Length == 0) ||
                State.Status != BoltEventHookStatus.Installed)
                return true;
            // Avoid opening a read scope for unrelated networking.
            if (managed == null && !SelectsState(__instance, subscriptions))
                return true;

            // A scope already on this thread means the state read re-entered; the outer scope is
            // aborted and the inner read skipped.
            if (_current != null)
            {
                // Nested scalar reads are not candidates for this state-wide transaction.
                _current.Abort();
                BoltReceiveGuard.TryAbort(__1, __0);
                return false;
            }

            try
            {
                var scope = new ReadScope(
                    __instance,
                    __0,
                    __1,
                    __2,
                    managed,
                    subscriptions);
                // Compares the freshly captured context with live objects, including
                // BoltReceiveGuard.IsCurrent, before any property is touched.
                if (!scope.MatchesContext())
                {
                    BoltReceiveGuard.TryAbort(__1, __0);
                    return false;
                }

                // Setting both lets property hooks on this thread find the scope and lets the
                // finalizer close it.
                __state = _current = scope;
                return true;
            }
            catch (Exception error)
            {
                Report(error);
                BoltReceiveGuard.TryAbort(__1, __0);
                return false;
            }
        }

        /// <summary>
        /// Postfix that publishes a dirty-bit clear still queued from the last property.
        /// FinishState flushes again, but FlushDirty empties PendingClear first, so the second call
        /// finds nothing.
        /// </summary>
        private static void AfterState(ReadScope __state)
        {
            if (__state != null)
                Flush(__state);
        }

        /// <summary>
        /// Finalizer that runs after the postfix or after an exception; it always clears the
        /// thread-static scope and closes it, so MatchesContext fails for any later use of this
        /// scope.
        /// </summary>
        private static void FinishState(ReadScope __state)
        {
            if (__state == null)
                return;
            try
            {
                Flush(__state);
            }
            finally
            {
                _current = null;
                __state.Close();
            }
        }

        /// <summary>
        /// A failing flush is reported and aborts the scope instead of throwing into the Bolt read.
        /// </summary>
        private static void Flush(ReadScope scope)
        {
            try
            {
                scope.FlushDirty();
            }
            catch (Exception error)
            {
                Report(error);
                scope.Abort();
            }
        }

        /// <summary>
        /// Prefix on each scalar reader that captures the target slot and its current value before
        /// the original reader overwrites it. It returns false only for a read started while
        /// handlers are deciding; other failures mark the scope aborted but let the read run, and
        /// the guard drops the packet.
        /// </summary>
        private static bool BeforeProperty(
            NetworkProperty __instance,
            BoltConnection __0,
            NetworkObj __1,
            NetworkStorage __2,
            UdpPacket __3,
            bool __runOriginal,
            out PropertyRead __state)
        {
            __state = default;
            if (!__runOriginal)
                return false;
            var scope = _current;
            // No scope means this read is not inside a state read that BeforeState accepted, so it
            // passes through untouched.
            if (scope == null)
                return true;
            // A read started from inside a handler aborts the scope and is skipped.
            if (_deciding)
            {
                scope.Abort();
                return false;
            }
            // Without global handlers, only properties whose summed index matches an active
            // subscription are captured; others pass through.
            if (scope.Handlers == null && !SelectsProperty(scope, __instance, __1))
                return true;
            try
            {
                // Consume dirty bits from a prior supported target so a subsequent decision cannot publish them.
                scope.FlushDirty();
                // The property read must use the same connection, packet and root state that
                // opened the scope; any difference aborts, and the read still runs.
                if (scope.Aborted || !scope.MatchesContext() ||
                    __0?.Pointer != scope.Source.Pointer ||
                    __3?.Pointer != scope.Packet.Pointer ||
                    __1?.RootState?.Pointer != scope.NativeState.Pointer)
                {
                    scope.Abort();
                    return true;
                }

                // Capture throws on any descriptor or storage mismatch, which the catch below
                // turns into an abort.
                __state = Capture(scope, __instance, __1, __2);
            }
            catch (Exception error)
            {
                Report(error);
                scope.Abort();
            }
            return true;
        }

        /// <summary>
        /// Postfix that settles the value just read. Global handlers run first; matching
        /// subscriptions run only if none chose Rollback. Any decision other than Accept, or an
        /// aborted scope, writes a value back into the storage slot.
        /// </summary>
        private static void AfterProperty(bool __runOriginal, PropertyRead __state)
        {
            if (!__runOriginal || __state.Scope == null)
                return;

            var scope = __state.Scope;
            BoltPropertyRequest request = null;
            try
            {
                if (!__state.MatchesStorage() || !scope.MatchesContext())
                {
                    scope.Abort();
                    return;
                }

                // Handlers see the newly read value, while Previous keeps the value from before
                // the read.
                var read = __state.ReadValue();
                // Recorded so that a handler moving the packet cursor can be detected below.
                var before = scope.Packet.Position;
                request = new BoltPropertyRequest(__state, read);
                // Set before any handler runs and reset in finally, so BeforeProperty can detect
                // reads started by handlers.
                _deciding = true;

                if (scope.Handlers != null)
                {
                    // Each delegate of the event runs on its own, so Decide turns one throwing
                    // handler into Reject without stopping the rest; the loop ends at the first
                    // Rollback.
                    foreach (Action<BoltPropertyRequest> handler in
                        Delegate.EnumerateInvocationList(scope.Handlers))
                    {
                        if (Decide(handler, request))
                            break;
                    }
                }

                if (request.Decision != BoltPropertyDecision.Rollback)
                {
                    foreach (var subscription in scope.Selected)
                    {
                        // Matches also checks kind and disposal, so a subscription disposed during
                        // the read is skipped.
                        if (!subscription.Matches(
                            scope.TypeId,
                            __state.PropertyIndex,
                            __state.Kind))
                        {
                            continue;
                        }

                        if (Decide(subscription.Handler, request))
                            break;
                    }
                }

                // Handlers may have changed the entity, the storage or the packet position; any
                // change aborts without writing.
                if (!__state.MatchesStorage() || !scope.MatchesContext() ||
                    scope.Packet.Position != before)
                {
                    scope.Abort();
                    return;
                }

                var selected = request.Selected;
                // Once the scope is aborted, the previous value is written back whatever the
                // handlers decided.
                if (scope.Aborted)
                    selected = __state.Previous;
                if (request.Decision != BoltPropertyDecision.Accept || scope.Aborted)
                {
                    __state.WriteValue(selected);
                    // When the written bits equal the old value and the property was not dirty
                    // before, the clear is queued for FlushDirty. Example: Previous 5, read 9, a
                    // handler selects 5; slot 5 is rewritten and its dirty bit cleared later.
                    if (selected.SameBits(__state.Previous) && !__state.WasDirty)
                        scope.PendingClear = __state;
                }
            }
            catch (Exception error)
            {
                Report(error);
                try
                {
                    // On failure the previous value is restored where the storage still matches,
                    // the same clear is queued, and the scope is aborted.
                    if (__state.MatchesStorage())
                    {
                        __state.WriteValue(__state.Previous);
                        if (!__state.WasDirty)
                            scope.PendingClear = __state;
                    }
                }
                catch (Exception restoreError)
                {
                    Report(restoreError);
                }
                scope.Abort();
            }
            finally
            {
                // The request is closed and property reads allowed again whatever happened above.
                request?.Close();
                _deciding = false;
            }
        }

        /// <summary>
        /// Runs one handler; an exception turns the request into Reject and is reported. Returns
        /// true only for Rollback, which ends the caller's loop.
        /// </summary>
        private static bool Decide(Action<BoltPropertyRequest> handler, BoltPropertyRequest request)
        {
            try
            {
                handler(request);
            }
            catch (Exception error)
            {
                request.Reject();
                Report(error);
            }
            return request.Decision == BoltPropertyDecision.Rollback;
        }

        /// <summary>
        /// State-level filter: propertyIndex -1 makes Selects match any active subscription for the
        /// type id. Errors count as not selected.
        /// </summary>
        private static bool SelectsState(NetworkState state, Subscription[] subscriptions)
        {
            try
            {
                var meta = state?.Meta;
                return meta != null && Selects(subscriptions, meta.TypeId.Value, -1);
            }
            catch (Exception error)
            {
                Report(error);
                return false;
            }
        }

        /// <summary>
        /// The index is the object's property offset plus the property's own, the same sum Capture
        /// uses; errors count as not selected.
        /// </summary>
        private static bool SelectsProperty(
            ReadScope scope,
            NetworkProperty property,
            NetworkObj obj)
        {
            try
            {
                return property != null && obj != null &&
                    Selects(
                        scope.Selected,
                        scope.TypeId,
                        obj.OffsetProperties + property.OffsetProperties);
            }
            catch (Exception error)
            {
                Report(error);
                return false;
            }
        }

        /// <summary>
        /// A negative index matches the whole state type; disposed subscriptions are ignored. Kind
        /// is not compared here; Subscription.Matches does that later.
        /// </summary>
        private static bool Selects(
            Subscription[] subscriptions,
            int typeId,
            int propertyIndex)
        {
            foreach (var subscription in subscriptions)
            {
                if (subscription.IsActive &&
                    subscription.Selector.StateTypeId == typeId &&
                    (propertyIndex < 0 ||
                        subscription.Selector.PropertyIndex == propertyIndex))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a PropertyRead for the slot the reader is about to write. The metadata entry at
        /// the computed index must point at this exact property, and its OffsetObjects must name
        /// this object in RootObjects. Every mismatch throws.
        /// </summary>
        private static unsafe PropertyRead Capture(
            ReadScope scope,
            NetworkProperty property,
            NetworkObj obj,
            NetworkStorage storage)
        {
            var kind = KindOf(property);
            if (kind == BoltScalarKind.Unsupported)
                throw new InvalidOperationException("Unqualified scalar property class.");
            // checked makes an overflowing sum throw instead of wrapping to a wrong index.
            var propertyIndex = checked(obj.OffsetProperties + property.OffsetProperties);
            var metaProperties = scope.NativeState.Meta.Properties;
            if (metaProperties == null || (uint)propertyIndex >= (uint)metaProperties.Length ||
                propertyIndex >= 1024)
            {
                throw new InvalidOperationException(
                    "Scalar property index is outside its state metadata.");
            }

            // Same element arithmetic as in TryResolveRootProperty: offset 16 holds OffsetObjects
            // and 24 the property pointer.
            var info = (byte*)metaProperties.Pointer + 32 + 32L * propertyIndex;
            // Refuse descriptor splices: the index must be this object's own root property and the wrapper must
            // still be the property supplied by Bolt.
            var objectIndex = *(int*)(info + 16);
            var rootObjects = scope.NativeState.RootObjects;
            if (*(IntPtr*)(info + 24) != property.Pointer || rootObjects == null ||
                (uint)objectIndex >= (uint)rootObjects.Count ||
                rootObjects[objectIndex]?.Pointer != obj.Pointer)
            {
                throw new InvalidOperationException(
                    "Scalar descriptor does not match its root property.");
            }

            // An interpolated float moves one slot further and writes at byte 4, where Float1
            // sits. Example: object storage 10, property storage 2, interpolated: slot 13, offset
            // 4.
            var interpolated = kind == BoltScalarKind.Single &&
                property.Interpolation.Enabled;
            var slot = checked(
                obj.OffsetStorage + property.OffsetStorage + (interpolated ? 1 : 0));
            var values = storage?.Values;
            if (values == null || (uint)slot >= (uint)values.Length)
                throw new InvalidOperationException("Scalar destination is outside its storage.");

            var read = new PropertyRead(scope, property, obj, storage, values,
                propertyIndex,
                slot,
                interpolated ? 4 : 0,
                kind,
                storage.IsSet(propertyIndex));
            if (!read.MatchesStorage())
                throw new InvalidOperationException(
                    "Scalar destination is not a current state frame.");
            // Taken before the original reader runs, so it holds the value from before this
            // update.
            read.Previous = read.ReadValue();
            return read;
        }

        /// <summary>
        /// Compares the exact native class pointer, so subclasses of the three scalar property
        /// classes count as Unsupported.
        /// </summary>
        internal static BoltScalarKind KindOf(NetworkProperty property)
        {
            if (property == null || property.WasCollected)
                return BoltScalarKind.Unsupported;
            var cls = IL2CPP.il2cpp_object_get_class(property.Pointer);
            if (cls == Il2CppClassPointerStore<NetworkProperty_Integer>.NativeClassPtr)
                return BoltScalarKind.Int32;
            if (cls == Il2CppClassPointerStore<NetworkProperty_Bool>.NativeClassPtr)
                return BoltScalarKind.Boolean;
            return cls == Il2CppClassPointerStore<NetworkProperty_Float>.NativeClassPtr
                ? BoltScalarKind.Single
                : BoltScalarKind.Unsupported;
        }

        /// <summary>
        /// Confirms the layout that all raw pointer arithmetic assumes: 64-bit pointers, a 24-byte
        /// NetworkValue with Int0, Bool and Float0 at unboxed offset 0 and Float1 at 4, and a
        /// 32-byte NetworkPropertyInfo with OffsetObjects at 16 and Property at 24. Field offsets
        /// are instance offsets, hence 16 more each.
        /// </summary>
        internal static void RequireLayout()
        {
            if (IntPtr.Size != 8)
                throw new InvalidOperationException(
                    "Scalar policy requires the qualified x64 layout.");

            // Running the class constructors first makes sure the native class pointers read below
            // have been registered.
            RuntimeHelpers.RunClassConstructor(typeof(NetworkValue).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(NetworkPropertyInfo).TypeHandle);
            RequireValueLayout(Il2CppClassPointerStore<NetworkValue>.NativeClassPtr, 24);
            RequireField(
                Il2CppClassPointerStore<NetworkValue>.NativeClassPtr,
                nameof(NetworkValue.Int0),
                16);
            RequireField(
                Il2CppClassPointerStore<NetworkValue>.NativeClassPtr,
                nameof(NetworkValue.Bool),
                16);
            RequireField(
                Il2CppClassPointerStore<NetworkValue>.NativeClassPtr,
                nameof(NetworkValue.Float0),
                16);
            RequireField(
                Il2CppClassPointerStore<NetworkValue>.NativeClassPtr,
                nameof(NetworkValue.Float1),
                20);
            RequireValueLayout(
                Il2CppClassPointerStore<NetworkPropertyInfo>.NativeClassPtr,
                32);
            RequireField(
                Il2CppClassPointerStore<NetworkPropertyInfo>.NativeClassPtr,
                nameof(NetworkPropertyInfo.OffsetObjects),
                32);
            RequireField(
                Il2CppClassPointerStore<NetworkPropertyInfo>.NativeClassPtr,
                nameof(NetworkPropertyInfo.Property),
                40);
        }

        /// <summary>
        /// The instance size of a value type includes the 16-byte object header, so a 24-byte value
        /// must report 40.
        /// </summary>
        private static void RequireValueLayout(IntPtr type, int size)
        {
            uint align = 0;
            if (type == IntPtr.Zero || !IL2CPP.il2cpp_class_is_valuetype(type) ||
                IL2CPP.il2cpp_class_value_size(type, ref align) != size ||
                IL2CPP.il2cpp_class_instance_size(type) != size + 16)
            {
                throw new InvalidOperationException("Unsupported Bolt value layout.");
            }
        }

        /// <summary>
        /// Throws when the field is missing or not at the expected instance offset.
        /// </summary>
        private static void RequireField(IntPtr type, string name, uint offset)
        {
            var field = IL2CPP.il2cpp_class_get_field_from_name(type, name);
            if (field == IntPtr.Zero ||
                IL2CPP.il2cpp_field_get_offset(field) != offset)
            {
                throw new InvalidOperationException(
                    "Unsupported Bolt field layout: " + name);
            }
        }

        /// <summary>
        /// The local state is written first, so a failing service registry cannot leave State
        /// stale.
        /// </summary>
        private static void SetState(BoltEventHookStatus status, string detail)
        {
            var value = new BoltPropertyHookState(status, detail);
            Volatile.Write(ref _state, value);
            try
            {
                Modding.SetService(ServiceKey, value);
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        /// <summary>
        /// Only the first failure is logged, and only by exception type name.
        /// </summary>
        private static void Report(Exception error)
        {
            if (Interlocked.Exchange(ref _reported, 1) != 0)
                return;
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Bolt scalar property policy failed (" + error.GetType().FullName +
                    "). Further failures will not be logged.");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Patches one scalar reader type's declared Read. A non-void return type is refused, since
        /// both patches assume the void signature.
        /// </summary>
        private static void Patch<T>(Harmony harmony) where T : NetworkProperty
        {
            RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
            var method = AccessTools.DeclaredMethod(
                typeof(T),
                nameof(NetworkProperty.Read),
                new[]
                {
                    typeof(BoltConnection),
                    typeof(NetworkObj),
                    typeof(NetworkStorage),
                    typeof(UdpPacket)
                }) ?? throw new MissingMethodException(typeof(T).FullName,
                    nameof(NetworkProperty.Read));
            if (method.ReturnType != typeof(void))
                throw new InvalidOperationException("Unsupported scalar reader.");
            harmony.Patch(
                method,
                prefix: new HarmonyMethod(typeof(BoltProperties),
                    nameof(BeforeProperty)) { priority = 0 },
                postfix: new HarmonyMethod(typeof(BoltProperties),
                    nameof(AfterProperty)) { priority = 800 });
        }

        /// <summary>
        /// Snapshot of one state read taken when BeforeState opens the scope: entity, owner,
        /// controller, frames, metadata, packet buffer, size and thread. MatchesContext compares
        /// live objects against it before each use.
        /// </summary>
        internal sealed class ReadScope
        {
            internal readonly NetworkState NativeState;
            internal readonly BoltConnection Source;
            internal readonly UdpPacket Packet;
            internal readonly Entity Entity;
            internal readonly Action<BoltPropertyRequest> Handlers;
            internal readonly Subscription[] Selected;
            internal readonly ulong EntityId;
            internal readonly uint SourceId;
            internal readonly int TypeId;
            internal readonly int WireFrame;
            internal readonly bool IsOwner;
            internal readonly bool IsSourceOwner;
            private readonly bool _attached;
            private readonly IntPtr _owner;
            private readonly IntPtr _controller;
            private readonly IntPtr _frames;
            private readonly IntPtr _meta;
            private readonly IntPtr _data;
            private readonly int _size;
            private readonly int _thread;
            private bool _closed;
            internal bool Aborted;
            internal PropertyRead PendingClear;

            internal ReadScope(
                NetworkState state,
                BoltConnection source,
                UdpPacket packet,
                int frame,
                Action<BoltPropertyRequest> handlers,
                Subscription[] selected)
            {
                _thread = System.Environment.CurrentManagedThreadId;
                NativeState = state;
                Source = source;
                Packet = packet;
                Handlers = handlers;
                Selected = selected;
                Entity = state.Entity
                    ?? throw new InvalidOperationException("Missing state entity.");
                EntityId = Entity.NetworkId.PackedValue;
                SourceId = source.ConnectionId;
                TypeId = state.Meta.TypeId.Value;
                WireFrame = frame;
                IsOwner = Entity.IsOwner;
                _attached = Entity.IsAttached;
                _owner = Entity.Source?.Pointer ?? IntPtr.Zero;
                _controller = Entity.Controller?.Pointer ?? IntPtr.Zero;
                // True only when the entity is remote and this packet's connection is its source.
                IsSourceOwner = !IsOwner && _owner == source.Pointer;
                _frames = state.Frames?.Pointer ?? IntPtr.Zero;
                _meta = state.Meta.Pointer;
                _data = packet.Data?.Pointer ?? IntPtr.Zero;
                _size = packet.Size;
            }

            internal bool MatchesContext()
            {
                // A closed scope or another thread fails first; the packet position must lie
                // between 0 and the captured size.
                if (_closed || System.Environment.CurrentManagedThreadId != _thread ||
                    NativeState.WasCollected || Entity.WasCollected ||
                    Entity.IsAttached != _attached || NativeState.Entity?.Pointer != Entity.Pointer ||
                    Entity.NetworkId.PackedValue != EntityId ||
                    Entity.Serializer?.Pointer != NativeState.Pointer ||
                    Entity.IsOwner != IsOwner ||
                    (Entity.Source?.Pointer ?? IntPtr.Zero) != _owner ||
                    (Entity.Controller?.Pointer ?? IntPtr.Zero) != _controller ||
                    NativeState.Meta?.Pointer != _meta ||
                    NativeState.Frames?.Pointer != _frames ||
                    _frames == IntPtr.Zero || Packet.WasCollected || Packet.IsPooled ||
                    Packet.Size != _size || Packet.Data?.Pointer != _data || _data == IntPtr.Zero ||
                    Packet.Position < 0 || Packet.Position > _size)
                {
                    return false;
                }
                return BoltReceiveGuard.IsCurrent(Packet, Source);
            }

            /// <summary>
            /// Empties PendingClear before anything else, so each queued clear is used at most
            /// once. The dirty bit is cleared only if the slot still holds the previous bits; a
            /// context mismatch aborts instead.
            /// </summary>
            internal void FlushDirty()
            {
                var pending = PendingClear;
                PendingClear = default;
                if (pending.Scope == null)
                    return;
                if (!MatchesContext() || !pending.MatchesStorage())
                {
                    Abort();
                    return;
                }
                if (pending.ReadValue().SameBits(pending.Previous))
                    pending.Storage.Clear(pending.PropertyIndex);
            }

            /// <summary>
            /// Aborted is never reset, so every later property read in this scope restores its
            /// previous value.
            /// </summary>
            internal void Abort()
            {
                Aborted = true;
                BoltReceiveGuard.TryAbort(Packet, Source);
            }

            /// <summary>
            /// Afterwards MatchesContext returns false and no queued clear remains.
            /// </summary>
            internal void Close()
            {
                _closed = true;
                PendingClear = default;
            }
        }

        /// <summary>
        /// Dispose uses Interlocked so only the first call acts; it marks the subscription inactive
        /// first, so snapshot holders skip it, then removes it from the shared array under the
        /// lock.
        /// </summary>
        internal sealed class Subscription : IDisposable
        {
            internal readonly BoltPropertySelector Selector;
            internal readonly Action<BoltPropertyRequest> Handler;
            private int _disposed;

            internal Subscription(
                BoltPropertySelector selector,
                Action<BoltPropertyRequest> handler)
            {
                Selector = selector;
                Handler = handler;
            }

            internal bool IsActive => Volatile.Read(ref _disposed) == 0;

            internal bool Matches(int typeId, int propertyIndex, BoltScalarKind kind)
            {
                return IsActive && Selector.StateTypeId == typeId &&
                    Selector.PropertyIndex == propertyIndex && Selector.Kind == kind;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;
                lock (SubscriptionSync)
                {
                    Volatile.Write(
                        ref _subscriptions,
                        Array.FindAll(
                            _subscriptions,
                            other => !ReferenceEquals(other, this)));
                }
            }
        }

        /// <summary>
        /// Passed by value from prefix to postfix. It records frame and offsets at capture, so
        /// MatchesStorage can detect that Bolt moved or reused the storage before a write.
        /// </summary>
        internal struct PropertyRead
        {
            internal readonly ReadScope Scope;
            internal readonly NetworkProperty Property;
            private readonly NetworkObj _object;
            internal readonly NetworkStorage Storage;
            private readonly Il2CppReferenceArray<NetworkValue> _values;
            internal readonly int PropertyIndex;
            private readonly int _slot;
            private readonly int _offset;
            private readonly int _frame;
            private readonly int _objectStorage;
            private readonly int _objectProperties;
            private readonly int _propertyStorage;
            private readonly int _propertyProperties;
            internal readonly BoltScalarKind Kind;
            internal readonly bool WasDirty;
            internal BoltScalar Previous;

            internal PropertyRead(
                ReadScope scope,
                NetworkProperty property,
                NetworkObj obj,
                NetworkStorage storage,
                Il2CppReferenceArray<NetworkValue> values,
                int propertyIndex,
                int slot,
                int offset,
                BoltScalarKind kind,
                bool wasDirty)
            {
                Scope = scope;
                Property = property;
                _object = obj;
                Storage = storage;
                _values = values;
                PropertyIndex = propertyIndex;
                _slot = slot;
                _offset = offset;
                Kind = kind;
                WasDirty = wasDirty;
                _frame = storage.Frame;
                _objectStorage = obj.OffsetStorage;
                _objectProperties = obj.OffsetProperties;
                _propertyStorage = property.OffsetStorage;
                _propertyProperties = property.OffsetProperties;
                Previous = default;
            }

            /// <summary>
            /// Checks that storage, property, object and value array are alive and unchanged, that
            /// the storage belongs to this state's frame list, and that interpolation still matches
            /// the captured byte offset.
            /// </summary>
            internal bool MatchesStorage()
            {
                return Scope != null && !Storage.WasCollected && !Property.WasCollected &&
                    !_object.WasCollected && !_values.WasCollected &&
                    Storage.Frame == _frame &&
                    Storage._IBoltListNode_list_k__BackingField?.Pointer ==
                        Scope.NativeState.Frames?.Pointer &&
                    Storage.Values?.Pointer == _values.Pointer &&
                    (uint)_slot < (uint)_values.Length &&
                    _object.RootState?.Pointer == Scope.NativeState.Pointer &&
                    _object.OffsetStorage == _objectStorage &&
                    _object.OffsetProperties == _objectProperties &&
                    Property.OffsetStorage == _propertyStorage &&
                    Property.OffsetProperties == _propertyProperties &&
                    KindOf(Property) == Kind &&
                    (Kind != BoltScalarKind.Single ||
                        Property.Interpolation.Enabled == (_offset == 4));
            }

            /// <summary>
            /// Each NetworkValue element is 24 bytes after the 32-byte header; slot 5 with offset 4
            /// reads at 32 + 120 + 4 = 156. Booleans read one byte; Int32 and Single read four raw
            /// bytes, so float bits are kept exactly.
            /// </summary>
            internal unsafe BoltScalar ReadValue()
            {
                var target = (byte*)_values.Pointer + 32 + 24L * _slot + _offset;
                var value = new BoltScalar(
                    Kind,
                    Kind == BoltScalarKind.Boolean ? *target : *(uint*)target);
                // Keeps the array wrapper alive until the raw read has finished.
                GC.KeepAlive(_values);
                return value;
            }

            /// <summary>
            /// Mirrors ReadValue at the same address: one byte for Boolean, four raw bytes
            /// otherwise.
            /// </summary>
            internal unsafe void WriteValue(BoltScalar value)
            {
                var target = (byte*)_values.Pointer + 32 + 24L * _slot + _offset;
                if (Kind == BoltScalarKind.Boolean)
                    *target = (byte)value.Bits;
                else
                    *(int*)target = (int)value.Bits;
                GC.KeepAlive(_values);
            }
        }
    }
}
