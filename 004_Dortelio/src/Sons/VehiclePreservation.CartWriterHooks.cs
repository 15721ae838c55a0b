/*
 * Blocks native writes to a vehicle while it is being handed off, letting through only lifecycle
 * calls that are explicitly allowed. Harmony-style prefixes and finalizers track which carts
 * finished Start, which proxy-rotation coroutines still point at a cart, and how deeply native
 * vehicle callbacks are nested. Native detours on shared buoyancy float setters consult the same
 * held-writer table. A CartWriterHold captures a cart's state, registers its components through
 * Acquire and suspends them. It later re-verifies that nothing moved before Release. Every
 * decision is made on the owner thread; anything seen elsewhere sets an incomplete-history flag
 * that nothing here clears, and later acquisition then refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime.Injection;
using MonoMod.RuntimeDetour;
using UdpKit;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Object = Il2CppSystem.Object;
using Type = Il2CppSystem.Type;
using Steamworks;
using Sons.Ai.Vail;
using Sons.Animation.Mae;
using Sons.Atmosphere;
using Sons.Construction;
using Sons.Gameplay;
using Sons.Gameplay.GameSetup;
using Sons.Gameplay.Swimming;
using Sons.Interfaces;
using Sons.Item;
using Sons.Multiplayer;
using Sons.Save;
using Sons.Settings;
using Sons.StatSystem;
using Sons.Weapon;
using Sons.Weapon.Projectile;
using RedLoader;
using TheForest.Utils;
using UnityEngine;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Rigidbody = UnityEngine.Rigidbody;
using Sons.Physics;
using SonsSdk;
using Time = UnityEngine.Time;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private static partial class CartWriterHooks
    {
        /// <summary>
        /// Pairs a native component pointer with the hold that owns it. The array of these is
        /// replaced as a whole and never edited in place, so a reader holding one Volatile.Read
        /// snapshot sees a consistent table.
        /// </summary>
        private readonly record struct HeldWriter(nint Pointer, CartWriterHold Hold);

        /// <summary>
        /// Carts whose Start entered under observation and completed without an exception. An entry
        /// is removed when Start is entered again, when Start fails, or when the cart is destroyed.
        /// </summary>
        private static readonly HashSet<nint> Started = new HashSet<nint>();
        /// <summary>
        /// The frame on which each cart's Start completed; HasSettledStart needs the current frame
        /// to be strictly later.
        /// </summary>
        private static readonly Dictionary<nint, int> StartFrames = new Dictionary<nint, int>();
        /// <summary>
        /// Maps a proxy-rotation coroutine's enumerator pointer to the cart pointer that created
        /// it. While any entry names a cart, preparation of that cart is refused because the
        /// coroutine may still run.
        /// </summary>
        private static readonly Dictionary<nint, nint> ProxyFixes = new Dictionary<nint, nint>();
        /// <summary>
        /// Live carts seen entering Start, keyed by pointer. _candidatesChanged marks that the
        /// cached read-only snapshot must be rebuilt.
        /// </summary>
        private static readonly Dictionary<nint, Behaviour> Candidates = new Dictionary<nint, Behaviour>();
        /// <summary>
        /// Callback names that record a Conflict on the hold when they reach a held component
        /// without being allowed. Other names, unless they match the
        /// Constrain/Unconstrain/Interaction patterns in AllowWriter, are blocked without one.
        /// </summary>
        private static readonly HashSet<string> OrderedCallbacks = new HashSet<string>(StringComparer.Ordinal)
        {
            "OnEvent", "OnConnectedSlotChanged", "ConnectSlot", "DisconnectSlot", "OnDeserialize",
            "Attached", "OnSerialize", "ChargeBattery", "DrainBattery", "TriggerShove",
            "OnCollisionEnter", "SetHandBrake", "OnActivated", "OnDeactivated", "TriggerActivated",
            "OnEnable", "RegisterThreads", "SetFluidDensity", "SetFluidPressure", "DelayedFixPlayerProxyRotation"
        };
        /// <summary>
        /// Cached read-only view of Candidates, reused until _candidatesChanged is set again.
        /// </summary>
        private static IReadOnlyList<Behaviour> _candidates = Array.Empty<Behaviour>();
        private static HeldWriter[] _heldWriters = Array.Empty<HeldWriter>();
        /// <summary>The hold and method a lifecycle callback may write through, one at a time.</summary>
        private static CartWriterHold? _allowedHold;
        /// <summary>
        /// Once _writerFailure is set, ActivateWriters never retries and the message becomes the
        /// refusal reason for every later preparation.
        /// </summary>
        private static string? _allowedMethod, _writerFailure;
        /// <summary>Nonzero once any writer call went unobserved; set with Interlocked.</summary>
        private static int _historyIncomplete;
        /// <summary>
        /// _callbackDepth counts owner-thread callbacks between their prefix and their finalizer,
        /// and RequireQuiescent demands zero. _activationFrame is the frame on which the writer
        /// detours were armed.
        /// </summary>
        private static int _callbackDepth, _activationFrame;
        private static bool _writersInstalled, _candidatesChanged;
        /// <summary>The shared native float setters qualified at install; ActivateWriters detours them.</summary>
        private static SharedFloatSetter[] _floatSetters = Array.Empty<SharedFloatSetter>();
        /// <summary>
        /// Gates the whole mechanism: before it is true, prefixes run every original unobserved and
        /// OnOwnerThread is false.
        /// </summary>
        internal static bool Installed { get; private set; }

        /// <summary>
        /// Returns the base address of a module already loaded in the process, or 0 when it is not
        /// loaded.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        internal static extern nint GetModuleHandle(string name);
        /// <summary>The thread that installed the hooks; every held-writer decision is made on it.</summary>
        private static int _ownerThread;
        /// <summary>
        /// False before install, because _ownerThread is only meaningful once set.
        /// </summary>
        private static bool OnOwnerThread => Installed && Environment.CurrentManagedThreadId == _ownerThread;

        /// <summary>
        /// Requires the managed return type, the generated method-info's entry at GameAssembly.dll's
        /// base plus rva, and the SHA-256 of length native bytes from that entry. Any mismatch
        /// throws, so no hook is attached to a different native body.
        /// </summary>
        internal static MethodInfo Qualify(System.Type type, string name, System.Type result, int rva, int length, string hash,
            params System.Type[] args)
        {
            // DeclaredMethod matches only methods declared on the type itself with exactly these
            // parameter types; the return type is checked separately on the next line.
            var method = HarmonyLib.AccessTools.DeclaredMethod(type, name, args);
            Require(method != null && method.ReturnType == result, "Native cart method is absent or its signature differs: " + name);
            // Il2CppInterop keeps the native method-info pointer in a static field of the
            // generated method. The first pointer-sized word of that structure is read below as
            // the native code entry.
            var info = Il2CppInterop.Common.Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method)?.GetValue(null);
            Require(info is nint methodInfo && methodInfo != 0, "Native method information missing: " + name);
            var entry = Marshal.ReadIntPtr((nint)info!);
            var game = GetModuleHandle("GameAssembly.dll");
            var body = new byte[length];
            // Bytes are copied only when the entry sits exactly at the expected offset. For
            // example, base 0x7FF600000000 with rva 0x1000 requires entry 0x7FF600001000;
            // otherwise the buffer stays zeroed and the address test alone fails the check.
            if (game != 0 && entry == game + rva) Marshal.Copy(entry, body, 0, length);
            // Convert.ToHexString yields uppercase hex, so the expected hash must be the 64
            // uppercase characters of the SHA-256 digest.
            Require(game != 0 && entry == game + rva &&
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(body)) == hash,
                "Native cart method differs or is already patched: " + name);
            return method!;
        }

        /// <summary>
        /// Qualifies one of the buoyancy controller's float setters, whose native body the water
        /// writers share.
        /// </summary>
        internal static MethodInfo Float(string name, int rva, int length, string hash, System.Type[] args) =>
            Qualify(typeof(FloatController), name, typeof(void), rva, length, hash, args);

        private static bool _installAttempted;

        /// <summary>
        /// Tried once. Only a recognized build may patch, and no native boundary (rva, length,
        /// SHA-256) of the cart's own lifecycle methods is recorded, so nothing is patched and
        /// Installed stays false: preparation keeps refusing carts.
        /// </summary>
        internal static void Install(Dortelio.Loader.HarmonySupportSnapshot support, Action<string> warning)
        {
            // The flag is set before any check, so a refused or warned install is never attempted
            // a second time.
            if (_installAttempted) return;
            _installAttempted = true;
            // Without a Harmony-safe snapshot or a recognized build, the method returns silently
            // and nothing is warned or patched.
            if (support?.SafeForHarmonyPatches != true || !Dortelio.Loader.GameBuild.IsRecognized) return;
            warning?.Invoke("Cart lifecycle hooks unavailable: no native cart lifecycle boundary is recorded for this game build.");
        }

        /// <summary>
        /// Detours the shared float setters once, on the first preparation. The frame is kept so
        /// that preparation on the arming frame is refused; a failure stays the reported reason.
        /// </summary>
        private static void ActivateWriters()
        {
            // Returns immediately once armed or once arming has failed, so detours are applied at
            // most once.
            if (_writersInstalled || _writerFailure != null) return;
            try
            {
                // Each setter re-qualifies its native body before detouring, so a body that
                // changed since construction throws here and becomes _writerFailure.
                foreach (var setter in _floatSetters) setter.Install();
                _writersInstalled = true;
                // Recorded so that RequireInitialized refuses preparation on this same frame and
                // only accepts a later one.
                _activationFrame = Time.frameCount;
            }
            catch (Exception failure)
            {
                _writerFailure = "Cart writer detours could not be armed: " + failure.Message;
            }
        }

        /// <summary>
        /// Enters a native vehicle callback on the owner thread. An off-thread callback cannot be
        /// ordered against a handoff, so it poisons writer history instead of entering.
        /// </summary>
        private static void EnterCallback(out bool entered)
        {
            entered = false;
            // An off-thread callback leaves entered false, so its finalizer neither decrements the
            // depth nor records anything.
            if (!OnOwnerThread)
            {
                Interlocked.Exchange(ref _historyIncomplete, 1);
                return;
            }
            _callbackDepth++;
            entered = true;
        }

        /// <summary>
        /// The shared lifecycle prefix: a held component runs only what AllowWriter lets through,
        /// and a callback that runs is counted until its finalizer.
        /// </summary>
        private static bool Before(Component __instance, MethodBase __originalMethod, bool __runOriginal, out bool __state)
        {
            __state = false;
            // If an earlier prefix already skipped the original, this one skips it too and does
            // not count an entry.
            if (!__runOriginal) return false;
            if (!Installed) return true;
            // A blocked callback returns false so the native original is skipped. __state stays
            // false, so the finalizer leaves the depth alone.
            if (!AllowWriter(Volatile.Read(ref _heldWriters), __instance.Pointer, __originalMethod.Name)) return false;
            EnterCallback(out __state);
            return true;
        }

        private static void ObserveCandidate(GolfCartController cart)
        {
            // TryAdd ignores a cart already present, so a repeated Start on the same cart does not
            // force a rebuild.
            if (Live(cart) && Candidates.TryAdd(cart.Pointer, cart)) _candidatesChanged = true;
        }

        private static void FailCandidates(Exception error)
        {
            // Clears every candidate, not just the failing one, so the next snapshot starts empty
            // until carts run Start again.
            Candidates.Clear();
            _candidatesChanged = true;
        }

        /// <summary>
        /// The snapshot is rebuilt only after a change, and handed out read-only.
        /// </summary>
        internal static bool TryGetCandidates(out IReadOnlyList<Behaviour> carts)
        {
            carts = Array.Empty<Behaviour>();
            // Off the owner thread the caller gets false and an empty list, never the shared
            // cache.
            if (!OnOwnerThread) return false;
            if (_candidatesChanged)
            {
                // The List constructor copies the values, so dictionary changes after this point
                // do not alter a snapshot already handed out.
                _candidates = new List<Behaviour>(Candidates.Values).AsReadOnly();
                _candidatesChanged = false;
            }
            carts = _candidates;
            return true;
        }

        /// <summary>
        /// Wraps one native float setter whose body the water writers share. The constructor only
        /// qualifies the body and throws on mismatch; Install re-qualifies it and applies the
        /// detour.
        /// </summary>
        private sealed class SharedFloatSetter
        {
            /// <summary>
            /// IL2CPP native instance methods take the receiver first and the method-info pointer
            /// last, so the detour must match that three-argument shape.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void Setter(nint receiver, float value, nint methodInfo);
            private readonly string _name;
            private readonly int _rva;
            private readonly string _hash;
            private INativeDetour? _detour;
            private Setter? _callback; private Setter? _original;

            internal SharedFloatSetter(string name, int rva, string hash)
            {
                _name = name;
                _rva = rva;
                _hash = hash;
                // The returned MethodInfo is discarded; the call is made only so that a mismatched
                // body throws during construction.
                VehiclePreservation.CartWriterHooks.Float(name, rva, 16, hash, new[] { typeof(float) });
            }

            internal void Install()
            {
                VehiclePreservation.CartWriterHooks.Float(_name, _rva, 16, _hash, new[] { typeof(float) });
                _callback = Invoke;
                // The delegate is kept in a field so the garbage collector cannot reclaim it while
                // native code still calls through the function pointer made from it.
                _detour = INativeDetour.Create(VehiclePreservation.CartWriterHooks.GetModuleHandle("GameAssembly.dll") + _rva, _callback);
                // The trampoline is published before Apply, so _original is already set when the
                // first detoured call reaches Invoke.
                Volatile.Write(ref _original, _detour.GenerateTrampoline<Setter>());
                _detour.Apply();
            }

            private void Invoke(nint receiver, float value, nint methodInfo)
            {
                try
                {
                    // Before the writers are marked installed, every call passes through. After
                    // that, a call whose receiver is held runs only if AllowWriter permits it; a
                    // blocked call simply writes nothing.
                    if (!_writersInstalled ||
                        AllowWriter(Volatile.Read(ref _heldWriters), receiver, _name))
                        Volatile.Read(ref _original)!(receiver, value, methodInfo);
                }
                catch (Exception)
                {
                    // Exceptions must not cross back into native code, so they are swallowed here
                    // and writer history is marked incomplete instead.
                    Interlocked.Exchange(ref _historyIncomplete, 1);
                }
            }
        }

        /// <summary>
        /// Linear scan returning the first match; Acquire keeps each pointer at most once in the
        /// table.
        /// </summary>
        private static CartWriterHold? FindHold(HeldWriter[] writers, nint pointer)
        {
            foreach (var candidate in writers) if (candidate.Pointer == pointer) return candidate.Hold;
            return null;
        }

        private static bool AllowWriter(HeldWriter[] writers, nint pointer, string name)
        {
            var hold = FindHold(writers, pointer);
            // Components that are not held are never restricted.
            if (hold is null) return true;
            // A held write from another thread is always blocked. CompareExchange against null
            // keeps only the first conflict reason recorded on the hold.
            if (!OnOwnerThread)
            {
                Interlocked.Exchange(ref _historyIncomplete, 1);
                Interlocked.CompareExchange(ref hold.Conflict,
                    "A held cart writer arrived outside the game thread.", null);
                return false;
            }
            // OnDisable and OnDestroy always pass, OnSerialize passes when the hold permits it,
            // and otherwise only the single method named through Allow passes. Suspend's Allow for
            // "RegisterThreads" is one such case.
            if (name == "OnDisable" || name == "OnDestroy" ||
                (name == "OnSerialize" && hold.SerializeAllowed) ||
                (_allowedHold == hold && _allowedMethod == name)) return true;
            // A seat-slot change that the occupants logic claims for this binding is blocked
            // without recording a conflict.
            if (name == "OnConnectedSlotChanged")
            {
                var occupants = VehiclePreservation.OccupantsFor(hold.Binding.Cart);
                if (occupants?.OwnSeatNotification(hold.Binding) == true) return false;
            }
            // Any name in OrderedCallbacks, or one that starts with Constrain or Unconstrain or
            // contains Interaction, records a conflict. Any other held callback falls through and
            // is blocked quietly.
            if (OrderedCallbacks.Contains(name) || name.StartsWith("Constrain", StringComparison.Ordinal) ||
                name.StartsWith("Unconstrain", StringComparison.Ordinal) ||
                name.Contains("Interaction", StringComparison.Ordinal))
            {
                Interlocked.CompareExchange(ref hold.Conflict,
                    "Native " + name + " arrived during the cart handoff.", null);
            }
            return false;
        }

        private static Exception? After(Component __instance, bool __state, bool __runOriginal, Exception? __exception)
        {
            // __state is true only when the prefix counted an entry, so unentered calls pass their
            // exception through untouched.
            if (!__state) return __exception;
            _callbackDepth--;
            // A failure of an original that actually ran on a held component marks the hold as
            // conflicted. Returning the exception unchanged lets Harmony rethrow it.
            if (__runOriginal && __exception != null)
            {
                var held = FindHold(Volatile.Read(ref _heldWriters), __instance.Pointer);
                if (held != null)
                    Interlocked.CompareExchange(ref held.Conflict,
                        "A native lifecycle callback failed during the cart handoff.", null);
            }
            return __exception;
        }

        private static Exception? AfterAttached(Component __instance, bool __state, bool __runOriginal,
            Exception? __exception)
        {
            var exception = After(__instance, __state, __runOriginal, __exception);
            // The replacement gate hears of Attached only when it ran under observation and
            // finished without an exception.
            if (__state && __runOriginal && __exception == null)
                CartReplacementGate.AttachedCompleted(__instance);
            return exception;
        }

        private static bool BeforeStart(GolfCartController __instance,
            MethodBase __originalMethod, bool __runOriginal, out bool __state)
        {
            // Candidates are recorded before the held-writer check, so even a blocked or
            // off-thread Start registers the cart.
            ObserveCandidate(__instance);
            var shouldRunOriginal = Before(__instance, __originalMethod, __runOriginal, out __state);
            // Entering Start again clears the earlier completion, so the cart counts as started
            // only once this run finishes.
            if (__state) Started.Remove(__instance.Pointer);
            return shouldRunOriginal;
        }

        /// <summary>
        /// Postfix for Start that records the completion frame; HasSettledStart later compares it
        /// with the current frame.
        /// </summary>
        private static void StartCompleted(GolfCartController __instance, bool __state, bool __runOriginal)
        {
            if (__state && __runOriginal)
            {
                Started.Add(__instance.Pointer);
                StartFrames[__instance.Pointer] = Time.frameCount;
            }
        }

        private static Exception? FinishStart(Component __instance, bool __state, bool __runOriginal, Exception? __exception)
        {
            // A Start that threw is not counted as started, even if the postfix had not run.
            if (__state && __exception != null) Started.Remove(__instance.Pointer);
            return After(__instance, __state, __runOriginal, __exception);
        }

        private static Exception? FinishDestroy(Component __instance, bool __state, bool __runOriginal, Exception? __exception)
        {
            // The driver-authority hooks receive the same destroy outcome before this hook's own
            // bookkeeping.
            if (__state) VehiclePreservation.CartDriverAuthorityHooks.After(__instance, "OnDestroy", __runOriginal, __exception);
            if (__state && __runOriginal)
            {
                // A failed destroy leaves the candidate set in doubt, so it is cleared entirely. A
                // successful one removes just this cart and flags a rebuild only if it was
                // present.
                if (__exception != null) FailCandidates(__exception);
                else if (Candidates.Remove(__instance.Pointer)) _candidatesChanged = true;
                Started.Remove(__instance.Pointer);
                StartFrames.Remove(__instance.Pointer);
                // Keys are collected first because a Dictionary cannot be modified while it is
                // being enumerated.
                var staleProxies = new List<nint>();
                foreach (var fix in ProxyFixes)
                    if (fix.Value == __instance.Pointer) staleProxies.Add(fix.Key);
                foreach (var proxy in staleProxies) ProxyFixes.Remove(proxy);
            }
            return After(__instance, __state, __runOriginal, __exception);
        }

        private static void ProxyFixCreated(GolfCartController __instance,
            Il2CppSystem.Collections.IEnumerator? __result, bool __state, bool __runOriginal)
        {
            // Maps the returned enumerator to its cart only when the creating call ran under
            // observation and produced a coroutine.
            if (__state && __runOriginal && __result != null)
                ProxyFixes[((Il2CppObjectBase)__result).Pointer] = __instance.Pointer;
        }

        private static void BeforeProxyStep(bool __runOriginal, out bool __state)
        {
            __state = false;
            // Coroutine steps are counted for depth only; they do not consult the held-writer
            // table.
            if (Installed && __runOriginal) EnterCallback(out __state);
        }

        private static Exception? ProxyFixStepped(Il2CppObjectBase __instance, bool __result, bool __state,
            bool __runOriginal, Exception? __exception)
        {
            if (!__state) return __exception;
            _callbackDepth--;
            // A step that reports completion (false) or throws ends the coroutine, so its mapping
            // is dropped. A coroutine that is never stepped to completion keeps blocking its cart
            // until the cart is destroyed.
            if (__runOriginal && (!__result || __exception != null))
                ProxyFixes.Remove(__instance.Pointer);
            return __exception;
        }

        private static void RequireQuiescent()
        {
            // Acquisition and hold checks must run on the owner thread, with complete history,
            // outside any counted callback, and outside an Allow window.
            Require(Installed && OnOwnerThread && OnSelectedThread(),
                "Cart lifecycle acquisition requires the selected game thread.");
            Require(Volatile.Read(ref _historyIncomplete) == 0,
                "Cart lifecycle observation left the game thread; writer history is incomplete.");
            Require(_callbackDepth == 0 && _allowedHold == null,
                "A native vehicle callback is executing; call outside vehicle callbacks.");
        }

        internal static void RequireInitialized(GolfCartController cart)
        {
            RequireQuiescent();
            // Order matters: the cheap lifecycle checks come first, and writers are armed only for
            // a cart that has passed them.
            Require(Started.Contains(cart.Pointer),
                "Native cart Start must complete under lifecycle observation before preparation.");
            Require(!ProxyFixes.ContainsValue(cart.Pointer),
                "A pending proxy-rotation coroutine retains a player reference.");
            ActivateWriters();
            Require(_writersInstalled, _writerFailure ?? "Cart writer hooks are unavailable.");
            // The first successful preparation arms the writers and throws here. For example,
            // arming on frame 500 refuses, while the same call on frame 501 passes.
            Require(Time.frameCount != _activationFrame,
                "Cart writers were armed this frame; prepare again on a later game frame.");
        }

        internal static bool HasSettledStart(GolfCartController cart)
        {
            // Non-throwing check: the cart must be live, its Start recorded on an earlier frame,
            // and no proxy coroutine may reference it.
            return Live(cart) && Started.Contains(cart.Pointer) &&
                StartFrames.TryGetValue(cart.Pointer, out var frame) && Time.frameCount > frame &&
                !ProxyFixes.ContainsValue(cart.Pointer);
        }

        internal static bool IsHeld(GolfCartController cart) =>
            FindHold(Volatile.Read(ref _heldWriters), cart.Pointer) != null;

        internal static void Acquire(CartWriterHold hold)
        {
            RequireInitialized(hold.Binding.Cart);
            Require(!VehiclePreservation.CartDriverAuthorityHooks.IsAcquired(hold.Binding.Cart),
                "Complete the exact driver authority dismount before acquiring a cart migration hold.");
            var existing = Volatile.Read(ref _heldWriters);
            // Every component must be unheld before any entry is added, so a partial acquisition
            // never reaches the table.
            foreach (var component in hold.Components)
                Require(FindHold(existing, component.Pointer) == null,
                    "A cart writer is already held.");
            // Copy-on-write growth: an existing table of 2 entries plus a hold of 3 components
            // yields a new array of 5, written in one publish.
            var updated = new HeldWriter[existing.Length + hold.Components.Length];
            Array.Copy(existing, updated, existing.Length);
            for (var index = 0; index < hold.Components.Length; index++)
                updated[existing.Length + index] = new HeldWriter(hold.Components[index].Pointer, hold);
            Volatile.Write(ref _heldWriters, updated);
        }

        internal static void RequireHeld(CartWriterHold hold)
        {
            RequireQuiescent();
            // The first conflict recorded by any hook makes the hold unusable, and its text
            // becomes the error.
            Require(hold.Conflict == null, hold.Conflict);
            var current = Volatile.Read(ref _heldWriters);
            // Each component must still map to this exact hold instance, not merely to some hold.
            foreach (var component in hold.Components)
                Require(ReferenceEquals(FindHold(current, component.Pointer), hold),
                    "Cart writer barrier changed.");
        }

        internal static CartWriterHold RequireExistingHold(Binding binding)
        {
            var hold = FindHold(Volatile.Read(ref _heldWriters), binding.Cart.Pointer);
            // The hold found for the cart must also match the binding's id and entity, or the
            // caller is refused.
            Require(hold != null && hold.Binding.Id == binding.Id &&
                hold.Binding.Entity.Pointer == binding.Entity.Pointer,
                "The exact cart participant writer hold is required.");
            hold!.RequireSuspended();
            return hold;
        }

        internal static void Release(CartWriterHold hold)
        {
            RequireHeld(hold);
            var current = Volatile.Read(ref _heldWriters);
            // The new size assumes every component of the hold is in the table, which RequireHeld
            // has just verified. For example, 5 entries less a hold of 3 leaves 2.
            var updated = new HeldWriter[current.Length - hold.Components.Length];
            var destination = 0;
            foreach (var writer in current)
                if (!ReferenceEquals(writer.Hold, hold)) updated[destination++] = writer;
            Volatile.Write(ref _heldWriters, updated);
        }

        internal static void Allow(CartWriterHold hold, string method, Action action)
        {
            // Only one allowance can be open at a time. RequireQuiescent also refuses while it is
            // open.
            Require(OnOwnerThread && _allowedHold == null, "Cart lifecycle callback reentry or wrong thread.");
            _allowedHold = hold;
            _allowedMethod = method;
            try { action(); }
            finally
            {
                _allowedHold = null;
                _allowedMethod = null;
            }
        }
    }

    private sealed partial class CartWriterHold
    {
        /// <summary>
        /// Replaced only through Rebind, which insists on the same id, entity, cart and body.
        /// </summary>
        internal Binding Binding;
        internal readonly Component[] Components;
        internal CartLocalState State;
        /// <summary>
        /// Written from hook code with CompareExchange, so it holds the first conflict reason only.
        /// </summary>
        internal string? Conflict;
        internal bool SerializeAllowed;
        /// <summary>
        /// Values captured at construction; RequireSuspended compares the live cart against them.
        /// </summary>
        private readonly bool _active, _frozen, _enabled, _owner, _proxy;
        private readonly bool _threads;
        /// <summary>
        /// Index 0 belongs to the cart and is never filled, because the loop below starts at 1.
        /// </summary>
        private readonly bool[] _runnerRegistrations;
        private readonly VehicleBodyValues _body;
        private bool _suspended;
        internal bool IsHeld => _suspended;

        internal CartWriterHold(Binding binding, bool allowReplica = false)
        {
            Require(CartWriterHooks.Installed, "Cart lifecycle hooks must be installed before gameplay.");
            CartWriterHooks.RequireInitialized(binding.Cart);
            RequireLifecycleCart(binding);
            // allowReplica skips only the owner and proxy requirement; every other precondition
            // still applies.
            Require(allowReplica ||
                binding.Entity.isOwner && !binding.Cart.IsNetworkProxy,
                "Local cart handoff requires the actual native owner, not a network proxy.");
            Require(binding.Entity.transform.parent == null &&
                !binding.Entity._detachOnDisable,
                "A parented cart or detach-on-disable entity cannot be suspended without changing identity.");
            Binding = binding;
            _owner = binding.Entity.isOwner;
            _proxy = binding.Cart.IsNetworkProxy;
            _active = binding.Entity.gameObject.activeSelf;
            _frozen = binding.Entity.isFrozen;
            _enabled = binding.Cart.enabled;
            _body = CaptureBody(binding.Body);
            // Both runner threads must be registered, or neither, since suspension can only undo
            // and redo them together.
            Require((binding.Cart._managedFixedUpdateThread == 0) ==
                (binding.Cart._managedLateUpdateThread == 0),
                "Partial cart runner registration cannot be reproduced.");
            _threads = binding.Cart._managedFixedUpdateThread != 0;
            // The cart comes first, then water sensors, then float controllers. RequireSuspended
            // recounts this as sensors plus controllers plus one.
            var components = new List<Component> { binding.Cart };
            foreach (var sensor in binding.Entity.GetComponentsInChildren<WaterLevelSensor>(true))
                components.Add(sensor);
            foreach (var controller in binding.Entity.GetComponentsInChildren<FloatController>(true))
                components.Add(controller);
            Components = components.ToArray();
            _runnerRegistrations = new bool[Components.Length];
            // Every non-cart entry is a sensor or a controller, so the cast in the false branch
            // matches the two lists above.
            for (var index = 1; index < Components.Length; index++)
            {
                var component = Components[index];
                bool registered = component is WaterLevelSensor sensor
                    ? sensor._cachedThreadRunnerInstanceId != 0
                    : ((FloatController)component)._cachedThreadRunnerInstanceId != 0;
                // A registered runner must coincide with the component being active and enabled,
                // or its registration cannot be restored faithfully.
                Require(registered == ((Behaviour)component).isActiveAndEnabled,
                    "Water/buoyancy writer registration does not match its native enabled policy.");
                _runnerRegistrations[index] = registered;
            }
            Require(Owned(binding.Cart._vacantWaterLevelSensor) &&
                Owned(binding.Cart._activeWaterLevelSensor) && Owned(binding.Cart._floatController),
                "Cart water/buoyancy writers are outside its hierarchy.");
            foreach (var component in Components)
                if (component is FloatController controller)
                    Require(Owned(controller._waterLevelSensor),
                        "Buoyancy references an external water sensor.");
            // Captured last, once Components exists, because Owned and the state capture both
            // depend on the retained set.
            State = CartLocalState.Capture(binding, Components);
        }

        /// <summary>
        /// Compares native pointers, so a dead or null component is never owned.
        /// </summary>
        private bool Owned(Component? component)
        {
            if (!Live(component)) return false;
            foreach (var retained in Components)
                if (retained!.Pointer == component!.Pointer) return true;
            return false;
        }

        internal void Suspend()
        {
            Require(!_suspended, "Cart writer hold is single-use.");
            // The table is populated before anything is disabled, so the callbacks triggered below
            // meet the hold.
            CartWriterHooks.Acquire(this);
            _suspended = true;
            // RegisterThreads would otherwise be blocked with a conflict, so it is let through
            // explicitly for this single call.
            CartWriterHooks.Allow(this, "RegisterThreads", () => Binding.Cart.RegisterThreads(false));
            Binding.Entity.Freeze(true);
            // Deactivation fires OnDisable, which AllowWriter always lets through.
            Binding.Entity.gameObject.SetActive(false);
            foreach (var component in Components)
            {
                if (component is WaterLevelSensor sensor && sensor._cachedThreadRunnerInstanceId != 0)
                {
                    var id = sensor._cachedThreadRunnerInstanceId;
                    // The runner removal takes the id by reference, and the updated value is
                    // written back so that RequireSuspended sees zero.
                    Endnight.Utilities.MainThreadRunner.RemoveFromUpdate(ref id);
                    sensor._cachedThreadRunnerInstanceId = id;
                }
                else if (component is FloatController controller &&
                    controller._cachedThreadRunnerInstanceId != 0)
                {
                    var id = controller._cachedThreadRunnerInstanceId;
                    Endnight.Utilities.MainThreadRunner.RemoveFromFixedUpdate(ref id);
                    controller._cachedThreadRunnerInstanceId = id;
                }
            }
            State.PauseTimers(Binding.Cart);
            State.Restore(Binding, Components, false);
            // Deactivation may alter the Rigidbody, so the captured values are restored and then
            // required to match exactly.
            if (CaptureBody(Binding.Body) != _body)
                RestoreBody(Binding.Body, _body);
            Require(CaptureBody(Binding.Body) == _body,
                "Suspension changed the captured Rigidbody values.");
            RequireSuspended();
        }

        internal void RequireSuspended()
        {
            CartWriterHooks.RequireHeld(this);
            // The cart must still be frozen, inactive, with the same owner, proxy and enabled
            // flags, and with no runner threads.
            Require(_suspended && Binding.Matches() && Binding.Entity.isOwner == _owner &&
                Binding.Cart.IsNetworkProxy == _proxy && Binding.Entity.isFrozen &&
                !Binding.Entity.gameObject.activeSelf && Binding.Cart.enabled == _enabled &&
                Binding.Cart._managedFixedUpdateThread == 0 && Binding.Cart._managedLateUpdateThread == 0,
                "Cart resumed or its exact attachment/runner registration changed.");
            RequireLifecycleCart(Binding);
            State.RequirePausedTimers(Binding.Cart);
            State.RequireQuiet(Binding);
            var waterSensors = Binding.Entity.GetComponentsInChildren<WaterLevelSensor>(true);
            var floats = Binding.Entity.GetComponentsInChildren<FloatController>(true);
            // The extra one in the sum accounts for the cart itself at index 0.
            Require(waterSensors.Length + floats.Length + 1 == Components.Length,
                "The held vehicle's writer set changed.");
            foreach (var sensor in waterSensors)
                Require(Owned(sensor), "A water writer was replaced.");
            foreach (var floatController in floats)
                Require(Owned(floatController), "A buoyancy writer was replaced.");
            foreach (var component in Components)
            {
                Require(Live(component), "A held cart component was destroyed.");
                if (component is WaterLevelSensor sensor)
                    Require(sensor._cachedThreadRunnerInstanceId == 0,
                        "Water writer resumed.");
                if (component is FloatController floatController)
                    Require(floatController._cachedThreadRunnerInstanceId == 0,
                        "Buoyancy writer resumed.");
            }
        }

        internal void RequireCompatible(CartWriterHold target)
        {
            // A replacement must have the same number of writers and the same enabled flag before
            // the state layouts are compared.
            Require(Components.Length == target.Components.Length &&
                _enabled == target._enabled,
                "Replacement native writer layout differs.");
            State.RequireCompatible(target.State);
        }

        internal void RequireCancellationState()
        {
            RequireSuspended();
            // Cancellation additionally needs the captured local state and physics to be exactly
            // as they were when suspended.
            State.RequireUnchanged(Binding, Components);
            Require(CaptureBody(Binding.Body) == _body,
                "Original held physics changed before cancellation.");
        }

        internal void Rebind(Binding rebound)
        {
            // Only an equivalent binding object may replace the stored one; every identity pointer
            // must match.
            Require(rebound.Id == Binding.Id &&
                rebound.Entity.Pointer == Binding.Entity.Pointer &&
                rebound.Cart.Pointer == Binding.Cart.Pointer &&
                rebound.Body.Pointer == Binding.Body.Pointer,
                "Writer hold cannot move to a different attachment.");
            Binding = rebound;
        }

        internal void ReleaseRetired()
        {
            // Entries are freed only after the source entity, its saver and every held component
            // are destroyed.
            Require(!Live(Binding.Entity) && !Live(Binding.Saver),
                "Source lifetime is still live.");
            foreach (var component in Components)
                Require(!Live(component), "A source writer is still live.");
            CartWriterHooks.Release(this);
            _suspended = false;
        }
    }
}
