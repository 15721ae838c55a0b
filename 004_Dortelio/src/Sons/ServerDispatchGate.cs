/*
 * Hooks Bolt's EventDispatcher.Dispatch(Event) with a Harmony prefix and postfix and runs each
 * incoming event through a fixed chain of server branches, each enabled by one bit in a shared
 * route mask. Register installs the patch once and sets a bit; Remove clears it. The prefix
 * classifies the event's native class into a mask of the branches that care about it, calls those
 * branches in order until one does not forward, and returns whether the original dispatch may run.
 * A scope passed from the Events branch to the postfix frees a still-rejected event and drops it
 * from the thread's retained set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

namespace Dortelio.Sons;

/// <summary>Routes dispatched Bolt events through the enabled server branches.</summary>
internal static class ServerDispatchGate
{
    /// <summary>
    /// Caps the class cache; once it holds 1024 classes, any further class is matched on every
    /// dispatch and not stored.
    /// </summary>
    private const int MaxCachedClasses = 1024;
    /// <summary>
    /// All bits set, so Selected reduces to the enabled-route test and every enabled branch is
    /// consulted for an event whose class could not be determined.
    /// </summary>
    private const ulong Unclassified = ulong.MaxValue;
    /// <summary>
    /// Maps a native IL2CPP class pointer to its route match mask; only touched on the thread that
    /// installed the patch.
    /// </summary>
    private static readonly Dictionary<IntPtr, ulong> Classes = new();
    /// <summary>
    /// Bit mask of enabled routes, with bit n set for DispatchRoute value n.
    /// </summary>
    private static ulong _routes;
    /// <summary>
    /// Managed thread id of the first Register call, taken before patching.
    /// </summary>
    private static int _thread;
    private static bool _patched;

    /// <summary>
    /// Patches Dispatch on the first call only; if patching throws, the partial patch is undone,
    /// the error is rethrown and _patched stays false, so a later call tries again.
    /// </summary>
    internal static void Register(DispatchRoute route)
    {
        if (!_patched)
        {
            var dispatch = AccessTools.Method(typeof(Bolt.EventDispatcher), "Dispatch",
                new[] { typeof(Bolt.Event) })
                ?? throw new MissingMethodException(
                    typeof(Bolt.EventDispatcher).FullName, "Dispatch(Event)");
            var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-server-dispatch");
            _thread = Environment.CurrentManagedThreadId;
            try
            {
                // Priority 900 and the before list order this prefix ahead of other prefixes on
                // Dispatch, including one registered under the sonssdk_harmony id, so these
                // branches decide first.
                harmony.Patch(dispatch,
                    prefix: new HarmonyMethod(
                        typeof(ServerDispatchGate), nameof(BeforeDispatch))
                    { priority = 900, before = new[] { "sonssdk_harmony" } },
                    postfix: new HarmonyMethod(
                        typeof(ServerDispatchGate), nameof(AfterDispatch)));
            }
            catch (Exception)
            {
                try { harmony.UnpatchSelf(); } catch (Exception) { }
                throw;
            }
            _patched = true;
        }
        // Cached classifications are rebuilt after each registration.
        Classes.Clear();
        // Adds the route's bit; it takes effect on the next dispatch.
        Volatile.Write(ref _routes, Volatile.Read(ref _routes) | Bit(route));
    }

    /// <summary>
    /// Clears only the route's bit; the class cache and the patch stay in place, and the route's
    /// branch is skipped because Has and Selected test this mask.
    /// </summary>
    internal static void Remove(DispatchRoute route)
        => Volatile.Write(ref _routes, Volatile.Read(ref _routes) & ~Bit(route));

    /// <summary>
    /// Carries an event from the prefix to the postfix through Harmony's __state: the event, the
    /// thread's retained set it was added to, and whether it still counts as rejected.
    /// </summary>
    internal sealed class DispatchScope
    {
        internal readonly Bolt.Event Source;
        internal readonly HashSet<IntPtr> Active;
        internal bool Rejected;

        public DispatchScope(Bolt.Event source, HashSet<IntPtr> active)
        {
            Source = source;
            Active = active;
            // Starts out rejected, so unless something clears the flag the postfix frees the
            // event's storage.
            Rejected = true;
        }
    }

    /// <summary>Marks an event as retained on this thread so that its dispatch skips
    /// event routing; returns null when it is already retained.</summary>
    internal static DispatchScope? Retain(Bolt.Event source)
    {
        // _retained is per thread and is created on first use on that thread.
        var scope = _retained ??= new HashSet<IntPtr>();
        // A second Retain of the same pointer before the first scope is released returns null, so
        // only one scope owns the release.
        if (!scope.Add(source.Pointer)) return null;
        return new DispatchScope(source, scope);
    }

    /// <summary>
    /// Harmony prefix; __runOriginal is false when an earlier prefix already skipped the original,
    /// and the verdict starts from that value, so only Notices can turn a skipped dispatch back on.
    /// </summary>
    private static bool BeforeDispatch(Bolt.Event __0, bool __runOriginal,
        out DispatchScope? __state)
    {
        __state = null;
        var routes = Volatile.Read(ref _routes);
        // With a null event or no enabled route nothing is consulted and the earlier prefix's
        // decision stands.
        if (__0 == null || routes == 0) return __runOriginal;
        var verdict = __runOriginal;
        if (verdict && Has(routes, DispatchRoute.Events))
        {
            // An event already retained on this thread gets a false verdict without calling
            // ServerEvents.Route, so the original is skipped and only Notices can still see it;
            // otherwise Route decides and may fill __state.
            verdict = _retained?.Contains(__0.Pointer) != true && ServerEvents.Route(__0, out __state);
        }
        // Classification is skipped once the verdict is false, leaving matches at 0 so no later
        // branch is selected.
        var matches = verdict ? Classify(__0) : 0ul;
        // Branches run in this fixed order, each only if enabled and matched; the first that does
        // not forward ends the chain. Example: with Chat and Notices enabled, a ChatEvent that
        // Chat rejects is freed, the verdict turns false, and every branch up to Notices is
        // skipped.
        if (verdict && Selected(routes, matches, DispatchRoute.Chat)) verdict = Accept(__0,
            ServerChat.RouteDispatch(__0), DispatchRoute.Chat);
        if (verdict && Selected(routes, matches, DispatchRoute.LootSpawns)) verdict = Accept(__0,
            ServerLootSpawns.RouteDispatch(__0), DispatchRoute.LootSpawns);
        if (verdict && Selected(routes, matches, DispatchRoute.WorldLocators)) verdict = Accept(__0,
            ServerWorldLocators.RouteDispatch(__0), DispatchRoute.WorldLocators);
        if (verdict && Selected(routes, matches, DispatchRoute.ConstructionIngredients)) verdict = Accept(__0,
            ServerConstruction.RouteIngredientDispatch(__0), DispatchRoute.ConstructionIngredients);
        if (verdict && Selected(routes, matches, DispatchRoute.ConstructionCompletion)) verdict = Accept(__0,
            ServerConstruction.RouteCompletionDispatch(__0), DispatchRoute.ConstructionCompletion);
        if (verdict && Selected(routes, matches, DispatchRoute.Vehicles)) verdict = Accept(__0,
            ServerVehicles.RouteDispatch(__0), DispatchRoute.Vehicles);
        if (verdict && Selected(routes, matches, DispatchRoute.FreeFormAuthority)) verdict = Accept(__0,
            ServerFreeForm.RouteAuthorityDispatch(__0), DispatchRoute.FreeFormAuthority);
        if (verdict && Selected(routes, matches, DispatchRoute.PlayerSpawns)) verdict = Accept(__0,
            ServerPlayerSpawns.RouteDispatch(__0), DispatchRoute.PlayerSpawns);
        if (verdict && Selected(routes, matches, DispatchRoute.PlayerHits)) verdict = Accept(__0,
            ServerPlayerHits.RouteDispatch(__0), DispatchRoute.PlayerHits);
        if (verdict && Selected(routes, matches, DispatchRoute.PlayerRevives)) verdict = Accept(__0,
            ServerPlayerRevives.RouteDispatch(__0), DispatchRoute.PlayerRevives);
        if (verdict && Selected(routes, matches, DispatchRoute.Inventory)) verdict = Accept(__0,
            ServerInventory.RouteDispatch(__0), DispatchRoute.Inventory);
        if (verdict && Selected(routes, matches, DispatchRoute.Sleep)) verdict = Accept(__0,
            ServerSleep.RouteDispatch(__0), DispatchRoute.Sleep);
        // Notices must run after a branch that rejected its message and may
        // observe events that an unrelated branch discarded.
        if (Has(routes, DispatchRoute.Notices))
        {
            // When the verdict is already false, Notices runs for any class and is told that
            // verdict; otherwise only events matched for Notices reach it.
            if (!verdict || Selected(routes, matches, DispatchRoute.Notices))
            {
                verdict = Accept(__0, ServerNotices.RouteDispatch(__0, verdict), DispatchRoute.Notices);
            }
        }
        return verdict;
    }

    /// <summary>
    /// Harmony postfix, called with the scope BeforeDispatch produced; with no scope there is
    /// nothing to release.
    /// </summary>
    private static void AfterDispatch(DispatchScope? __state)
    {
        if (__state == null) return;
        try
        {
            // Harmony skips the original when a prefix returns false.
            if (__state.Rejected) __state.Source.FreeStorage();
        }
        catch (Exception error)
        {
            ServerEvents.ReportFailure(error);
        }
        finally
        {
            // Runs even if freeing threw, so the pointer leaves the thread's retained set and a
            // later dispatch of the same pointer is routed again.
            __state.Active.Remove(__state.Source.Pointer);
        }
    }

    /// <summary>
    /// Maps a branch verdict to the prefix result: Forward keeps dispatching, Reject frees the
    /// event's storage and stops, and any other verdict stops without freeing. A failed free is
    /// reported to the rejecting branch and still stops dispatch.
    /// </summary>
    private static bool Accept(Bolt.Event source, DispatchVerdict verdict, DispatchRoute route)
    {
        if (verdict == DispatchVerdict.Forward) return true;
        if (verdict == DispatchVerdict.Reject)
        {
            try
            {
                source.FreeStorage();
            }
            catch (Exception error)
            {
                ReportReleaseFailure(route, error);
            }
        }
        return false;
    }

    private static ulong Classify(Bolt.Event source)
    {
        // The class cache is only used on the thread that installed the patch.
        if (Environment.CurrentManagedThreadId != _thread) return Unclassified;
        try
        {
            var nativeClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(source.Pointer);
            // A null class cannot be matched, so every enabled branch gets the event.
            if (nativeClass == IntPtr.Zero) return Unclassified;
            if (Classes.TryGetValue(nativeClass, out var cached)) return cached;
            var matches = Match(nativeClass);
            // A peer cannot make the cache grow without bound.
            if (Classes.Count < MaxCachedClasses) Classes.Add(nativeClass, matches);
            return matches;
        }
        catch (Exception)
        {
            // Any interop failure falls back to Unclassified rather than dropping the event.
            return Unclassified;
        }
    }

    /// <summary>
    /// Every class matches Events; chat events also select Notices, so a ChatEvent yields the
    /// Events, Chat and Notices bits.
    /// </summary>
    private static ulong Match(IntPtr nativeClass)
    {
        var matches = Bit(DispatchRoute.Events);
        if (IsA<ChatEvent>(nativeClass)) matches |= Bit(DispatchRoute.Chat) | Bit(DispatchRoute.Notices);
        // Exact class equality here, unlike IsA, so a subclass of SpawnLootItemEvent does not
        // select LootSpawns.
        if (nativeClass == Il2CppInterop.Runtime.Il2CppClassPointerStore<SpawnLootItemEvent>.NativeClassPtr) matches |= Bit(DispatchRoute.LootSpawns);
        if (IsA<WorldObjectLocatorState>(nativeClass)) matches |= Bit(DispatchRoute.WorldLocators);
        if (IsA<StructureCraftingNodeAddIngredient>(nativeClass)) matches |= Bit(DispatchRoute.ConstructionIngredients);
        if (IsA<StructureCraftingNodeComplete>(nativeClass)) matches |= Bit(DispatchRoute.ConstructionCompletion);
        if (IsA<SledGrab>(nativeClass) || IsA<SledRelease>(nativeClass)
            || IsA<GolfCartShoveEvent>(nativeClass) || IsA<GolfCartConnectSlotEvent>(nativeClass)) matches |= Bit(DispatchRoute.Vehicles);
        // The free-form branch supplies its own class test.
        if (ServerFreeForm.IsServerMessageClass(nativeClass)) matches |= Bit(DispatchRoute.FreeFormAuthority);
        if (IsA<SetPlayerSpawnPoint>(nativeClass)) matches |= Bit(DispatchRoute.PlayerSpawns);
        if (IsA<HitPlayer>(nativeClass) || IsA<VailHitEvent>(nativeClass) || IsA<DismemberHitEvent>(nativeClass)) matches |= Bit(DispatchRoute.PlayerHits);
        if (IsA<PlayerHealed>(nativeClass)) matches |= Bit(DispatchRoute.PlayerRevives);
        if (IsA<PlayerAddItem>(nativeClass) || IsA<ItemRemoveFromPlayer>(nativeClass)) matches |= Bit(DispatchRoute.Inventory);
        if (IsA<Sleep>(nativeClass)) matches |= Bit(DispatchRoute.Sleep);
        return matches;
    }

    /// <summary>
    /// Tests whether nativeClass is T or derives from it. A zero class pointer for T counts as a
    /// match, so the branch is consulted rather than skipped.
    /// </summary>
    private static bool IsA<T>(IntPtr nativeClass) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        var cast = Il2CppInterop.Runtime.Il2CppClassPointerStore<T>.NativeClassPtr;
        return cast == IntPtr.Zero || Il2CppInterop.Runtime.IL2CPP.il2cpp_class_is_assignable_from(cast, nativeClass);
    }

    /// <summary>Reports a failure to free a rejected event to the branch that
    /// rejected it.</summary>
    private static void ReportReleaseFailure(DispatchRoute route, Exception error)
    {
        // Both construction routes report to the same branch; Events has no case because Accept is
        // never called with it.
        switch (route)
        {
            case DispatchRoute.Chat: ServerChat.ReportReleaseFailure(error); break;
            case DispatchRoute.LootSpawns: ServerLootSpawns.ReportReleaseFailure(error); break;
            case DispatchRoute.WorldLocators: ServerWorldLocators.ReportReleaseFailure(error); break;
            case DispatchRoute.ConstructionIngredients:
            case DispatchRoute.ConstructionCompletion:
                ServerConstruction.ReportReleaseFailure(error); break;
            case DispatchRoute.Vehicles: ServerVehicles.ReportReleaseFailure(error); break;
            case DispatchRoute.FreeFormAuthority: ServerFreeForm.ReportReleaseFailure(error); break;
            case DispatchRoute.PlayerSpawns: ServerPlayerSpawns.ReportReleaseFailure(error); break;
            case DispatchRoute.PlayerHits: ServerPlayerHits.ReportReleaseFailure(error); break;
            case DispatchRoute.PlayerRevives: ServerPlayerRevives.ReportReleaseFailure(error); break;
            case DispatchRoute.Inventory: ServerInventory.ReportReleaseFailure(error); break;
            case DispatchRoute.Sleep: ServerSleep.ReportReleaseFailure(error); break;
            case DispatchRoute.Notices: ServerNotices.ReportReleaseFailure(error); break;
        }
    }

    /// <summary>
    /// One bit per route; for ulong the shift count is masked to its low six bits, so route values
    /// must stay below 64. Example: route value 3 gives 8.
    /// </summary>
    private static ulong Bit(DispatchRoute route) => 1UL << (int)route;
    private static bool Has(ulong routes, DispatchRoute route) => (routes & Bit(route)) != 0;
    /// <summary>
    /// True only when the route is both enabled and matched for this class.
    /// </summary>
    private static bool Selected(ulong routes, ulong matches, DispatchRoute route)
        => (routes & matches & Bit(route)) != 0;
    /// <summary>
    /// Per-thread set of event pointers with a live scope; null on a thread until its first Retain.
    /// </summary>
    [System.ThreadStatic] private static HashSet<IntPtr>? _retained;
}
