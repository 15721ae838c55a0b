/*
 * Converts a managed callback into an Il2CppInterop native delegate wrapper of type TNative, and
 * reuses a live native delegate when an equal callback was converted before. Convert checks the
 * callback's delegate type against TNative once per type. It picks either the callback type itself
 * or a bridge delegate type whose Invoke matches the native signature: a System.Action/Func
 * instantiation, or a type emitted at run time for by-ref signatures. Each conversion is recorded
 * in a per-TNative cache that holds the native object only through a weak GC handle and ties each
 * record's lifetime to the callback through a ConditionalWeakTable. All cache state for one
 * TNative is read and changed under that type's lock, and stale records are pruned a few at a time
 * on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader
{
    /// <summary>
    /// Adapts managed BCL callback shapes to Il2CppInterop's native delegate bridge.
    /// Native wrappers already carrying the exact callback shape are passed unchanged.
    /// </summary>
    public static class InteropDelegateSupport
    {
        /// <summary>
        /// Returns the native wrapper for callback, or default when callback is null. Lookup goes
        /// in this order: the Roots entry for this exact delegate instance, then any equal delegate
        /// found through the hash buckets, and only then a fresh conversion through Il2CppInterop's
        /// DelegateSupport. Validation failures surface as NotSupportedException,
        /// PlatformNotSupportedException or MissingMethodException.
        /// </summary>
        public static TNative Convert<TNative>(Delegate callback) where TNative : Il2CppObjectBase
        {
            if (callback == null) return default;

            // The gate belongs to Cache<TNative>, so calls for different native delegate types do
            // not block each other; every read and write of that type's tables below happens
            // inside it.
            lock (Cache<TNative>.Gate)
            {
                try
                {
                    Type sourceType = callback.GetType();
                    // A type that fails validation throws before it is cached, so it is validated
                    // again on the next call.
                    if (!Cache<TNative>.BridgeTypes.TryGetValue(sourceType, out Type bridgeType))
                    {
                        bridgeType = Validate<TNative>(sourceType);
                        Cache<TNative>.BridgeTypes.Add(sourceType, bridgeType);
                    }
                    // Pruning runs before lookup, so a bounded slice of stale bucket nodes is
                    // cleared on every call, even one that ends in a cache hit.
                    Cache<TNative>.Prune();

                    // This is the fast path for the same delegate instance. The root is dropped
                    // when its native delegate has been collected, so the later Roots.Add for this
                    // key does not fail on a duplicate.
                    if (Cache<TNative>.Roots.TryGetValue(callback, out NativeEntry<TNative> root))
                    {
                        if (root.GetTarget() is TNative live) return live;
                        Cache<TNative>.Roots.Remove(callback);
                    }

                    // Equal delegates hash alike because the hash uses the target's identity and
                    // the method, not the delegate instance.
                    int hash = GetCallbackHash(callback);
                    if (Cache<TNative>.Entries.TryGetValue(hash, out LinkedList<WeakReference<NativeEntry<TNative>>> bucket))
                    {
                        // Walks from newest to oldest, taking Previous before any Remove, because
                        // removal detaches the current node.
                        for (var node = bucket.Last; node != null;)
                        {
                            var current = node;
                            node = node.Previous;
                            // A node whose entry or callback has been collected can never match
                            // again, so it is unlinked here.
                            if (!current.Value.TryGetTarget(out NativeEntry<TNative> entry) ||
                                !entry.Callback.TryGetTarget(out Delegate nativeCallback))
                            {
                                Cache<TNative>.Remove(hash, current);
                                continue;
                            }
                            // Delegate equality compares type, target and methods. This weeds out
                            // hash collisions while letting a new delegate instance for the same
                            // method and target share the existing native delegate.
                            if (callback.Equals(nativeCallback))
                            {
                                if (entry.GetTarget() is TNative live)
                                {
                                    // Rooting the shared entry under this instance too keeps it
                                    // alive while either callback lives.
                                    Cache<TNative>.Roots.Add(callback, entry);
                                    return live;
                                }
                                // The equal callback survives but its native delegate is gone, so
                                // the node is dropped and the search goes on; failing that, a new
                                // native delegate is created below.
                                Cache<TNative>.Remove(hash, current);
                            }
                        }
                    }

                    // When the bridge type differs, a delegate of that type is bound with the
                    // callback as its target and the source type's Invoke as its method, so
                    // calling the bridge runs the callback's whole invocation list. Example: an
                    // Action<A> callback, for a native Invoke taking a wrapper B derived from A,
                    // is bound as Action<B>. throwOnBindFailure turns any remaining mismatch into
                    // an exception instead of a null.
                    TNative native = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<TNative>(
                        bridgeType == sourceType
                            ? callback
                            : Delegate.CreateDelegate(
                                bridgeType,
                                callback,
                                sourceType.GetMethod("Invoke", BindingFlags.Public | BindingFlags.Instance),
                                true));
                    if (native is null)
                        throw new InvalidOperationException("The native delegate bridge returned null for a non-null callback.");
                    try
                    {
                        // The entry keeps only a weak reference to the callback and a weak GC
                        // handle to the native object, so the cache itself keeps neither alive.
                        var entry = new NativeEntry<TNative>(callback, native.Pointer);
                        try
                        {
                            Cache<TNative>.Add(hash, callback, entry);
                        }
                        catch
                        {
                            // Frees the native weak handle now, instead of leaving it to the
                            // SafeHandle finalizer, when the entry could not be recorded.
                            entry.Dispose();
                            throw;
                        }
                        return native;
                    }
                    finally
                    {
                        // Keeps the wrapper reachable until the weak handle has been created from
                        // its pointer and the entry stored.
                        GC.KeepAlive(native);
                    }
                }
                finally
                {
                    // Keeps the callback reachable for the whole call, so the weak references and
                    // the Roots key taken from it stay valid until it returns.
                    GC.KeepAlive(callback);
                }
            }
        }

        /// <summary>
        /// Combines the outer delegate type with the type, method and target identity of each
        /// invocation-list element. RuntimeHelpers.GetHashCode keeps a target's overridden
        /// GetHashCode out of it, and a null target adds 0. HashCode is seeded per process, so
        /// these values only serve as in-memory bucket keys.
        /// </summary>
        private static int GetCallbackHash(Delegate callback)
        {
            var hash = new HashCode();
            hash.Add(callback.GetType());
            foreach (Delegate invocation in Delegate.EnumerateInvocationList(callback))
            {
                hash.Add(invocation.GetType());
                hash.Add(invocation.Method);
                object target = invocation.Target;
                hash.Add(target is null ? 0 : RuntimeHelpers.GetHashCode(target));
            }
            return hash.ToHashCode();
        }

        /// <summary>
        /// Chooses the delegate type to hand to DelegateSupport. That is the managed type itself
        /// when its Invoke signature equals TNative's, an emitted type when the native signature
        /// has by-ref parameters, and otherwise an Action or Func over the native parameter and
        /// return types. Every failure throws rather than returning.
        /// </summary>
        private static Type Validate<TNative>(Type managedType) where TNative : Il2CppObjectBase
        {
            if (!OperatingSystem.IsWindows() || IntPtr.Size != 8)
                throw new PlatformNotSupportedException("The delegate bridge is bound to the pinned Windows x64 runtime.");

            MethodInfo managedInvoke = managedType.GetMethod("Invoke", BindingFlags.Public | BindingFlags.Instance);
            ValidateInvoke(managedInvoke);
            IntPtr nativeClass = Il2CppClassPointerStore<TNative>.NativeClassPtr;
            if (nativeClass == IntPtr.Zero)
                throw new NotSupportedException("The delegate has no native class identity: " + typeof(TNative).FullName + ".");

            MethodInfo nativeInvoke = typeof(TNative).GetMethod(
                "Invoke",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            ValidateInvoke(nativeInvoke);

            ParameterInfo[] nativeParameters = nativeInvoke.GetParameters();
            ParameterInfo[] sourceParameters = managedInvoke.GetParameters();
            if (nativeParameters.Length != sourceParameters.Length)
                throw new NotSupportedException("The callback and native delegate require the same parameter count.");
            // The IL2CPP lookup is by name and parameter count, so it finds the Invoke with the
            // wrapper's arity, which the count check above has tied to the callback's.
            IntPtr nativeMethod = IL2CPP.il2cpp_class_get_method_from_name(nativeClass, "Invoke", nativeParameters.Length);
            if (nativeMethod == IntPtr.Zero ||
                IL2CPP.il2cpp_method_get_param_count(nativeMethod) != (uint)nativeParameters.Length)
                throw new MissingMethodException("The native delegate has no matching Invoke declaration.");

            // The return and each native-side parameter are checked against the IL2CPP metadata of
            // that same method, position by position.
            ValidateParameter(nativeInvoke.ReturnParameter, IL2CPP.il2cpp_method_get_return_type(nativeMethod), true);
            for (int i = 0; i < nativeParameters.Length; i++)
            {
                ValidateParameter(nativeParameters[i], IL2CPP.il2cpp_method_get_param(nativeMethod, (uint)i), false);
                // Only by-ref parameters are compared here. A pure out (Out without In) on one
                // side must be pure out on the other, while a plain ref and an In-marked ref count
                // as the same.
                if (nativeParameters[i].ParameterType.IsByRef &&
                    (nativeParameters[i].IsOut && !nativeParameters[i].IsIn) !=
                    (sourceParameters[i].IsOut && !sourceParameters[i].IsIn))
                    throw new NotSupportedException("The callback and native delegate require the same ref/out direction.");
            }

            Type[] managedParameters = sourceParameters.Select(parameter => parameter.ParameterType).ToArray();
            // Return values flow from managed to native and arguments from native to managed,
            // hence the reversed argument order in the two checks; value types and by-ref types
            // must match exactly.
            if (!CanAssignReference(managedInvoke.ReturnType, nativeInvoke.ReturnType) ||
                nativeParameters.Where((parameter, index) => !CanAssignReference(parameter.ParameterType, sourceParameters[index].ParameterType)).Any())
                throw new NotSupportedException("The callback requires an unsupported parameter or return conversion.");
            // On an exact signature match, the callback type goes to DelegateSupport unchanged and
            // no bridge delegate is built.
            if (managedInvoke.ReturnType == nativeInvoke.ReturnType && !nativeParameters.Where((parameter, index) => parameter.ParameterType != sourceParameters[index].ParameterType).Any())
                return managedType;
            // By-ref types cannot be generic arguments of Action or Func, so these signatures get
            // an emitted delegate type.
            if (nativeParameters.Any(parameter => parameter.ParameterType.IsByRef))
                return ManagedBridgeTypes.Create(nativeInvoke);

            bool hasResult = nativeInvoke.ReturnType != typeof(void);
            List<Type> generics = nativeParameters.Select(parameter => parameter.ParameterType).ToList();
            if (hasResult) generics.Add(nativeInvoke.ReturnType);
            // Example: a native Invoke(A a, int b) returning bool gives generics [A, int, bool]
            // and the name System.Func`3, while a parameterless void Invoke gives the non-generic
            // System.Action. The sixteen-parameter cap keeps the arity within Action`16 and
            // Func`17 from the core library, and GetType throws if the name is absent.
            string name = (hasResult ? "System.Func" : "System.Action") + (generics.Count == 0 ? "" : "`" + generics.Count);
            Type definition = typeof(Action).Assembly.GetType(name, true);
            return generics.Count == 0 ? definition : definition.MakeGenericType(generics.ToArray());
        }

        /// <summary>
        /// True only for identical types, or for two non-by-ref reference types where destination
        /// is assignable from source; a value type never converts to another type, not even object.
        /// </summary>
        private static bool CanAssignReference(Type source, Type destination)
        {
            return source == destination || (!source.IsByRef && !destination.IsByRef && !source.IsValueType && !destination.IsValueType &&
                destination.IsAssignableFrom(source));
        }

        /// <summary>
        /// Used for both the managed and the native Invoke. It requires a closed instance method
        /// without vararg or explicit-this, at most sixteen parameters, and parameter shapes
        /// accepted by ValidateManagedParameter.
        /// </summary>
        private static void ValidateInvoke(MethodInfo invoke)
        {
            if (invoke == null || invoke.IsStatic || invoke.ContainsGenericParameters ||
                (invoke.CallingConvention & (CallingConventions.VarArgs | CallingConventions.ExplicitThis)) != 0)
                throw new NotSupportedException("The delegate must have a closed non-vararg instance Invoke signature.");
            ParameterInfo[] parameters = invoke.GetParameters();
            if (parameters.Length > 16)
                throw new NotSupportedException("The supported callback contract has at most sixteen parameters.");
            ValidateManagedParameter(invoke.ReturnParameter, true);
            foreach (ParameterInfo parameter in parameters)
                ValidateManagedParameter(parameter, false);
        }

        /// <summary>
        /// Rejects by-ref returns, pointers, function pointers, ref structs, open generics, any
        /// required or optional custom modifier, and explicit MarshalAs. For a by-ref parameter,
        /// the type checks apply to its element type.
        /// </summary>
        private static void ValidateManagedParameter(ParameterInfo parameter, bool isReturn)
        {
            Type type = parameter.ParameterType;
            Type element = type.IsByRef ? type.GetElementType() : type;
            if ((isReturn && type.IsByRef) || element.IsPointer || element.IsFunctionPointer || element.IsByRefLike ||
                element.ContainsGenericParameters ||
                parameter.GetRequiredCustomModifiers().Length != 0 ||
                parameter.GetOptionalCustomModifiers().Length != 0 ||
                parameter.IsDefined(typeof(MarshalAsAttribute), inherit: false))
                throw new NotSupportedException("The callback has an unsupported reference, pointer or marshalling contract: " + type + ".");
            if (type == typeof(void) && !isReturn)
                throw new NotSupportedException("Void is not a callback parameter type.");
        }

        /// <summary>
        /// Checks one native-wrapper parameter or return against its IL2CPP type. By-ref-ness must
        /// agree, and the element type's Il2CppInterop class pointer must equal the class IL2CPP
        /// reports. The type must then be void, string, a wrapper reference type, or a blittable
        /// value type of matching size.
        /// </summary>
        private static void ValidateParameter(ParameterInfo parameter, IntPtr nativeType, bool isReturn)
        {
            ValidateManagedParameter(parameter, isReturn);
            Type type = parameter.ParameterType;
            if (nativeType == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(nativeType) != type.IsByRef)
                throw new NotSupportedException("The native callback has missing or mismatched reference passing metadata.");
            if (type.IsByRef)
                type = type.GetElementType();

            IntPtr nativeClass = Il2CppClassPointerStore.GetNativeClassPointer(type);
            if (nativeClass == IntPtr.Zero || nativeClass != IL2CPP.il2cpp_class_from_type(nativeType))
                throw new NotSupportedException("The callback parameter or return type has a different native identity: " + type + ".");
            if (type == typeof(void))
                return;
            if (type == typeof(string))
                return;
            if (!type.IsValueType)
            {
                // Reference types must be Il2CppInterop wrappers constructible from a native
                // pointer.
                if (!typeof(Il2CppObjectBase).IsAssignableFrom(type) ||
                    type.GetConstructor(new[] { typeof(IntPtr) }) == null)
                    throw new NotSupportedException("The callback reference needs a native wrapper with an IntPtr constructor: " + type + ".");

                // A wrapper whose native class is a value type is accepted only on Windows x64 and
                // only when the class is not an uninflated generic, that is, when all its type
                // arguments are supplied.
                if (IL2CPP.il2cpp_class_is_valuetype(nativeClass) &&
                    (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
                     RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                     (IL2CPP.il2cpp_class_is_generic(nativeClass) && !IL2CPP.il2cpp_class_is_inflated(nativeClass))))
                    throw new NotSupportedException(
                        "Native value callbacks require a Windows x64, fully constructed value proxy: " + type + ".");
                return;
            }

            // bool is allowed here even though IsBlittableValue rejects it, and it must occupy one
            // byte natively.
            if (type != typeof(bool) && !IsBlittableValue(type, 0))
                throw new NotSupportedException("The callback value has no proven blittable ABI: " + type + ".");
            uint nativeSize = 0;
            // Enums are sized by their underlying type. Example: an int-backed enum expects 4, so
            // the native class must be a value type with value size 4 and no references.
            int expected = type == typeof(bool) ? 1 : Marshal.SizeOf(type.IsEnum ? Enum.GetUnderlyingType(type) : type);
            if (!IL2CPP.il2cpp_class_is_valuetype(nativeClass) ||
                IL2CPP.il2cpp_class_has_references(nativeClass) ||
                IL2CPP.il2cpp_class_value_size(nativeClass, ref nativeSize) != expected)
                throw new NotSupportedException("The callback value layout differs from its native declaration: " + type + ".");
        }

        /// <summary>
        /// Decides whether a value type can be passed as raw bytes. Nesting deeper than 32 levels,
        /// bool, char, ref structs, open generics and Nullable&lt;T&gt; are rejected, and enums
        /// recurse into their underlying type. Other structs pass only with sequential or explicit
        /// layout and every instance field (private ones included) blittable and free of MarshalAs,
        /// so a struct with a bool field fails even though a bare bool is accepted by the caller.
        /// </summary>
        private static bool IsBlittableValue(Type type, int depth)
        {
            if (depth > 32 || type == typeof(bool) || type == typeof(char) ||
                type.IsByRefLike || type.ContainsGenericParameters ||
                Nullable.GetUnderlyingType(type) != null)
                return false;
            if (type.IsEnum)
                return IsBlittableValue(Enum.GetUnderlyingType(type), depth + 1);
            if (type.IsPrimitive)
                return true;
            return type.IsValueType && (type.IsLayoutSequential || type.IsExplicitLayout) &&
                type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .All(field => !field.IsDefined(typeof(MarshalAsAttribute), inherit: false) &&
                    IsBlittableValue(field.FieldType, depth + 1));
        }

        /// <summary>
        /// Each closed TNative gets its own lock and tables. BridgeTypes caches validation results,
        /// Roots keeps each entry alive while a callback keyed to it is alive, Entries finds
        /// entries by callback hash, and pending holds linked nodes for incremental pruning.
        /// </summary>
        private static class Cache<TNative> where TNative : Il2CppObjectBase
        {
            internal static readonly object Gate = new object();
            internal static readonly Dictionary<Type, Type> BridgeTypes = new Dictionary<Type, Type>();
            internal static readonly ConditionalWeakTable<Delegate, NativeEntry<TNative>> Roots =
                new ConditionalWeakTable<Delegate, NativeEntry<TNative>>();
            /// <summary>
            /// Bucket nodes hold entries only weakly, so once every callback rooting an entry is
            /// collected the entry can go too and its node becomes prunable.
            /// </summary>
            internal static readonly Dictionary<int, LinkedList<WeakReference<NativeEntry<TNative>>>> Entries =
                new Dictionary<int, LinkedList<WeakReference<NativeEntry<TNative>>>>();
            private static readonly Queue<(int Hash, LinkedListNode<WeakReference<NativeEntry<TNative>>> Node)> pending =
                new Queue<(int, LinkedListNode<WeakReference<NativeEntry<TNative>>>)>();

            /// <summary>
            /// Appends a node to the hash's bucket, creating the bucket on first use, queues it for
            /// pruning and roots the entry under the callback. If any step throws, for example
            /// Roots.Add on a duplicate key, the node is unlinked again and the caller disposes the
            /// entry.
            /// </summary>
            internal static void Add(int hash, Delegate callback, NativeEntry<TNative> entry)
            {
                var node = new LinkedListNode<WeakReference<NativeEntry<TNative>>>(
                    new WeakReference<NativeEntry<TNative>>(entry));
                if (!Entries.TryGetValue(hash, out var bucket))
                {
                    bucket = new LinkedList<WeakReference<NativeEntry<TNative>>>();
                    Entries.Add(hash, bucket);
                }
                try
                {
                    bucket.AddLast(node);
                    pending.Enqueue((hash, node));
                    Roots.Add(callback, entry);
                }
                catch
                {
                    Remove(hash, node);
                    throw;
                }
            }

            /// <summary>
            /// Expects a node that is still linked. It deletes the bucket once empty so Entries
            /// holds no empty lists; a node unlinked here may remain in pending and is dropped
            /// there later.
            /// </summary>
            internal static void Remove(int hash, LinkedListNode<WeakReference<NativeEntry<TNative>>> node)
            {
                var bucket = node.List;
                bucket.Remove(node);
                if (bucket.Count == 0)
                    Entries.Remove(hash);
            }

            /// <summary>
            /// Checks up to four queued nodes per call, removing those whose entry or callback was
            /// collected or whose native delegate is no longer alive, and rotating survivors to the
            /// back. Example: with ten queued survivors, three calls make twelve checks, covering
            /// all ten plus the first two again.
            /// </summary>
            internal static void Prune()
            {
                int budget = Math.Min(4, pending.Count);
                while (budget-- > 0)
                {
                    var item = pending.Dequeue();
                    // Nodes already unlinked elsewhere leave the queue without being re-queued.
                    if (item.Node.List is null)
                        continue;
                    try
                    {
                        if (!item.Node.Value.TryGetTarget(out var entry) ||
                            !entry.Callback.TryGetTarget(out _) || !entry.IsAlive)
                            Remove(item.Hash, item.Node);
                    }
                    finally
                    {
                        // Re-queuing in finally keeps a still-linked node in rotation even if its
                        // check throws.
                        if (item.Node.List != null)
                            pending.Enqueue(item);
                    }
                }
            }
        }

        /// <summary>
        /// Emits delegate types for native signatures with by-ref parameters, which Action and Func
        /// cannot express; all of them go into one run-only dynamic module shared by every TNative.
        /// </summary>
        private static class ManagedBridgeTypes
        {
            private static readonly ModuleBuilder Module = AssemblyBuilder.DefineDynamicAssembly(
                new AssemblyName("Dortelio.ManagedDelegateBridges"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("Dortelio.ManagedDelegateBridges");
            private static int sequence;

            internal static Type Create(MethodInfo invoke)
            {
                // Convert's lock is per TNative, so calls for different native types can reach
                // here together. This lock serializes use of the shared ModuleBuilder, and the
                // counter gives each type a unique name such as Callback_1.
                lock (Module)
                {
                    var type = Module.DefineType(
                        "Callback_" + System.Threading.Interlocked.Increment(ref sequence),
                        TypeAttributes.Public | TypeAttributes.Sealed,
                        typeof(MulticastDelegate));
                    // A delegate type needs the (object, IntPtr) constructor and Invoke marked as
                    // runtime-implemented; the runtime supplies both bodies, so no IL is emitted.
                    type.DefineConstructor(
                        MethodAttributes.Public | MethodAttributes.HideBySig |
                        MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                        CallingConventions.Standard,
                        new[] { typeof(object), typeof(IntPtr) })
                        .SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);

                    ParameterInfo[] parameters = invoke.GetParameters();
                    MethodBuilder method = type.DefineMethod(
                        "Invoke",
                        MethodAttributes.Public | MethodAttributes.Virtual |
                            MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                        CallingConventions.HasThis,
                        invoke.ReturnType,
                        parameters.Select(parameter => parameter.ParameterType).ToArray());
                    method.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
                    // Parameter positions start at 1 because 0 is the return. Copying only In and
                    // Out keeps the native signature's ref/out direction and names.
                    for (int i = 0; i < parameters.Length; i++)
                        method.DefineParameter(i + 1,
                            parameters[i].Attributes & (ParameterAttributes.In | ParameterAttributes.Out),
                            parameters[i].Name);
                    return type.CreateType();
                }
            }
        }

        /// <summary>
        /// Records one conversion: a weak reference to the callback, used for equality matching,
        /// and a weak IL2CPP GC handle to the native delegate object, from which a wrapper is
        /// rebuilt on each hit.
        /// </summary>
        private sealed class NativeEntry<TNative> where TNative : Il2CppObjectBase
        {
            internal readonly WeakReference<Delegate> Callback;
            private readonly NativeWeakHandle native;

            internal NativeEntry(Delegate callback, IntPtr pointer)
            {
                Callback = new WeakReference<Delegate>(callback);
                native = new NativeWeakHandle(pointer);
            }

            /// <summary>
            /// True while the weak handle still resolves to an object. KeepAlive keeps this entry,
            /// and with it the handle, reachable until the native call returns, because
            /// DangerousGetHandle does not stop the handle from being finalized and freed.
            /// </summary>
            internal bool IsAlive
            {
                get
                {
                    try { return IL2CPP.il2cpp_gchandle_get_target(native.DangerousGetHandle()) != IntPtr.Zero; }
                    finally { GC.KeepAlive(this); }
                }
            }

            internal void Dispose()
            {
                native.Dispose();
            }

            /// <summary>
            /// Returns a new wrapper for the native delegate, or null once IL2CPP has collected it.
            /// </summary>
            internal TNative GetTarget()
            {
                try
                {
                    IntPtr target = IL2CPP.il2cpp_gchandle_get_target(native.DangerousGetHandle());
                    return target == IntPtr.Zero ? default : IL2CPP.PointerToValueGeneric<TNative>(target, false, true);
                }
                finally
                {
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Owns one IL2CPP weak GC handle without resurrection tracking, freed when this SafeHandle
        /// is disposed or finalized. Zero means no handle, and a failed allocation throws in the
        /// constructor.
        /// </summary>
        private sealed class NativeWeakHandle : SafeHandle
        {
            internal NativeWeakHandle(IntPtr pointer) : base(IntPtr.Zero, true)
            {
                SetHandle(IL2CPP.il2cpp_gchandle_new_weakref(pointer, false));
                if (IsInvalid)
                    throw new InvalidOperationException("Could not create the native delegate's weak lifetime handle.");
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                IL2CPP.il2cpp_gchandle_free(handle);
                return true;
            }
        }
    }
}
