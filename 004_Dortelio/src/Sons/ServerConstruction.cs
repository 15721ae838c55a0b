/*
 * Owns the server construction hooks and their published status. InstallHarmonyPatches runs at
 * most once and records the owning thread. It then patches placement and relocation prefixes onto
 * the proxy's OnEvent overloads, registers the ingredient and completion routes with the dispatch
 * gate, and installs the completion observation hooks. Every status change goes through
 * PublishState, which replaces an immutable snapshot and publishes it as a service. Dispatch runs
 * policy handlers in order and stops at the first rejection. It also rejects when it is called off
 * the owning thread or when reading the command or running a handler throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Bolt;
using Construction;
using Construction.Multiplayer;
using HarmonyLib;
using Dortelio.Loader;
using UnityEngine;
using Sons.Crafting.Structures;

namespace Dortelio.Sons;

/// <summary>
/// Loader-owned server-side construction control surface.
///
/// <para>Handlers run only for prefab placement (<c>OnEvent(StructureCraftingNodeCreate)</c>) and existing structure relocation (<c>OnEvent(DismantleScrewStructure)</c>) in <c>FreeFormSystemNetworkProxyServer</c> before the game's independent server callback runs. A handler may reject that request; every rejection must be explicitly bounded. The loader does not cancel placement, relocation, or any other construction action.</para>
/// </summary>
public static partial class ServerConstruction
{
    /// <summary>
    /// Each new state snapshot is published under this key through Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverConstruction";

    /// <summary>
    /// Set to 1 by Interlocked.Exchange. Only the first InstallHarmonyPatches call proceeds, even
    /// if that attempt disables or fails the hooks.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Captured at installation. Dispatch and CompletionHooksAvailable compare the current thread
    /// against it.
    /// </summary>
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;
    /// <summary>
    /// The innermost open scope on each thread. Each scope links to the outer one through Parent:
    /// prefixes push scopes and finalizers pop them.
    /// </summary>
    [ThreadStatic]
    private static CompletionScope _completion;
    [ThreadStatic]
    private static CompletionRequestScope _completionRequest;
    [ThreadStatic]
    private static CompletionDeployment _completionDeployment;
    /// <summary>
    /// True while FinishCompletion reads results or runs observers. No new observation scope opens
    /// while it is set.
    /// </summary>
    [ThreadStatic]
    private static bool _publishingCompletion;
    private static int _reportedObservationFailure;
    /// <summary>
    /// Every hook starts as NotAttempted, until InstallHarmonyPatches publishes its first status.
    /// </summary>
    private static ServerConstructionState _state = new(
        ConstructionHookStatus.NotAttempted,
        "The blueprint-placement hook has not been installed.",
        ConstructionHookStatus.NotAttempted,
        "The structure-relocation hook has not been installed.",
        ConstructionHookStatus.NotAttempted,
        "The blueprint-ingredient hook has not been installed.",
        ConstructionHookStatus.NotAttempted,
        "The blueprint-completion request hook has not been installed.",
        ConstructionHookStatus.NotAttempted,
        "The blueprint-completion observation hooks have not been installed.");

    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write in PublishState, so readers see a fully built
    /// snapshot.
    /// </summary>
    public static ServerConstructionState State => Volatile.Read(in _state);

    /// <summary>
    /// Fires before a server processes a blueprint-placement request. Register only bounded validators.
    /// </summary>
    public static event Action<BlueprintPlacementRequest>? BlueprintPlacing;

    /// <summary>
    /// Fires before a server processes an existing structure relocation. Register only bounded validators.
    /// </summary>
    public static event Action<StructureRelocationRequest>? StructureRelocating;

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            return;

        // When support is missing or unsafe, nothing is patched, every hook is published as
        // Disabled, and because the attempt flag is already set there is no retry.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(Hook.BlueprintPlacement, ConstructionHookStatus.Disabled, detail);
            PublishState(Hook.StructureRelocation, ConstructionHookStatus.Disabled, detail);
            PublishState(Hook.IngredientAddition, ConstructionHookStatus.Disabled, detail);
            PublishState(Hook.CompletionRequest, ConstructionHookStatus.Disabled, detail);
            PublishState(Hook.CompletionObservation, ConstructionHookStatus.Disabled, detail);
            addStartupWarning?.Invoke($"Server construction policy hooks were not installed: {detail}");
            return;
        }

        // Set before any hook is installed, because Dispatch and the completion hooks compare
        // against it.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        InstallHook(
            Hook.BlueprintPlacement,
            typeof(StructureCraftingNodeCreate),
            nameof(BeforeBlueprintPlacement),
            addStartupWarning);
        InstallHook(
            Hook.StructureRelocation,
            typeof(DismantleScrewStructure),
            nameof(BeforeStructureRelocation),
            addStartupWarning);
        InstallRoutingHook(
            Hook.IngredientAddition,
            DispatchRoute.ConstructionIngredients,
            addStartupWarning);
        InstallRoutingHook(
            Hook.CompletionRequest,
            DispatchRoute.ConstructionCompletion,
            addStartupWarning);
        InstallCompletionObservationHooks(addStartupWarning);
    }

    private static void InstallHook(
        Hook hook,
        Type eventType,
        string prefixName,
        Action<string>? addStartupWarning)
    {
        PublishState(hook, ConstructionHookStatus.Installing, "Registering the construction hook.");
        try
        {
            var method = AccessTools.Method(
                typeof(FreeFormSystemNetworkProxyServer),
                nameof(FreeFormSystemNetworkProxyServer.OnEvent),
                new[] { eventType })
                ?? throw new MissingMethodException(
                    typeof(FreeFormSystemNetworkProxyServer).FullName,
                    $"OnEvent({eventType.Name})");
            // Priority.First, together with the ordering before the named Harmony id, places this
            // policy prefix ahead of other prefixes on the same OnEvent overload.
            var prefix = new HarmonyMethod(typeof(ServerConstruction), prefixName)
            {
                priority = Priority.First,
                before = new[] { "sonssdk_harmony" }
            };
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-construction")
                .Patch(method, prefix: prefix);
        }
        catch (Exception error)
        {
            PublishState(hook, ConstructionHookStatus.Failed, "Construction hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke($"Server construction {hook} policy hook failed: {error}");
            return;
        }

        PublishState(hook, ConstructionHookStatus.Installed,
            "Construction hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    /// <summary>
    /// If an earlier prefix has already skipped the original, returning false keeps it skipped, and
    /// no handler runs. Returning true lets the game's callback run.
    /// </summary>
    private static bool BeforeBlueprintPlacement(
        StructureCraftingNodeCreate __0,
        bool __runOriginal)
    {
        if (!__runOriginal)
            return false;

        return Dispatch(__0, BlueprintPlacing, static source => new BlueprintPlacementRequest(
            (StructureCraftingNodeCreate)source));
    }

    private static bool BeforeStructureRelocation(
        DismantleScrewStructure __0,
        bool __runOriginal)
    {
        if (!__runOriginal)
            return false;

        return Dispatch(__0, StructureRelocating, static source => new StructureRelocationRequest(
            (DismantleScrewStructure)source));
    }

    /// <summary>
    /// Returns true to let the native callback run and false to block it. No handlers, or a
    /// non-server call, means true. A call off the owning thread means false. Handlers run one at a
    /// time in subscription order, and the first rejection ends the loop, so later handlers never
    /// see a rejected request. Any throw rejects the request and blocks the callback. The request
    /// is always closed.
    /// </summary>
    private static bool Dispatch<TRequest>(
        Bolt.Event source,
        Action<TRequest>? handlers,
        Func<Bolt.Event, TRequest> readRequest)
        where TRequest : ConstructionRequest
    {
        if (handlers is null)
            return true;

        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("A construction callback ran outside the loader's game thread.");
            return false;
        }

        TRequest? request = default;
        try
        {
            if (!BoltNetwork.isServer)
                return true;

            request = readRequest(source);
            foreach (var handler in handlers.GetInvocationList())
            {
                ((Action<TRequest>)handler)(request);
                if (request.IsRejected)
                    return false;
            }

            return true;
        }
        catch (Exception error)
        {
            request?.Reject();
            ReportDispatchFailure(
                $"Reading construction context or running a policy handler failed ({error.GetType().FullName}).");
            return false;
        }
        finally
        {
            request?.Close();
        }
    }

    /// <summary>
    /// Copies the current snapshot and replaces only the status and detail of the given hook. For
    /// example, publishing Failed for IngredientAddition leaves the other four hooks' values
    /// unchanged.
    /// </summary>
    private static void PublishState(Hook hook, ConstructionHookStatus status, string detail)
    {
        var previous = State;
        var published = new ServerConstructionState(
            hook == Hook.BlueprintPlacement ? status : previous.BlueprintPlacementStatus,
            hook == Hook.BlueprintPlacement ? detail : previous.BlueprintPlacementDetail,
            hook == Hook.StructureRelocation ? status : previous.StructureRelocationStatus,
            hook == Hook.StructureRelocation ? detail : previous.StructureRelocationDetail,
            hook == Hook.IngredientAddition ? status : previous.IngredientAdditionStatus,
            hook == Hook.IngredientAddition ? detail : previous.IngredientAdditionDetail,
            hook == Hook.CompletionRequest ? status : previous.CompletionRequestStatus,
            hook == Hook.CompletionRequest ? detail : previous.CompletionRequestDetail,
            hook == Hook.CompletionObservation ? status : previous.CompletionObservationStatus,
            hook == Hook.CompletionObservation ? detail : previous.CompletionObservationDetail);
        Volatile.Write(ref _state, published);
        Modding.SetService(ServiceKey, published);
    }

    /// <summary>
    /// Only the first dispatch failure is logged, chosen by Interlocked.Exchange. A failure while
    /// logging is swallowed.
    /// </summary>
    private static void ReportDispatchFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
            return;

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Server construction policy rejected a request: {detail} Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Per-command context. NodePointer stays 0 and Source stays null when the target could not be
    /// confirmed or no observation was needed.
    /// </summary>
    private sealed class CompletionRequestScope
    {
        internal CompletionRequestScope? Parent;
        internal nint NodePointer;
        internal BlueprintCompletionSource? Source;
        internal bool ReadFailed;
    }

    /// <summary>
    /// Per-StructureCompleted context. BlueprintNetworkId is null when the entity's id could not be
    /// confirmed. The two pointers are the match keys for instantiated entities and deployment
    /// ghosts. Entities and Structures collect native results and are cleared when the observation
    /// is published.
    /// </summary>
    private sealed class CompletionScope
    {
        internal CompletionScope? Parent;
        internal Action<BlueprintCompletionObservation>? Handlers;
        internal ulong? BlueprintNetworkId;
        internal int? RecipeId;
        internal bool WasRelocated;
        internal bool HasReadFailures;
        internal nint BuiltPrefabPointer;
        internal nint DeploymentTransformPointer;
        internal BlueprintCompletionSource? Source;
        internal ConstructionCallOutcome Outcome;
        internal readonly List<BoltEntity> Entities = new();
        internal readonly List<RegisteredStructure> Structures = new();
    }

    /// <summary>
    /// Pushed for each observed DeployFreeForm call. Owner is set only when the ghost matched the
    /// completion's deployment transform.
    /// </summary>
    private sealed class CompletionDeployment
    {
        internal CompletionDeployment? Parent;
        internal CompletionScope? Owner;
        internal ConstructionCallOutcome Outcome;
    }

    /// <summary>
    /// Passed from the Execute prefix to its finalizer for a structure that was not yet registered.
    /// Structure is cleared in the finalizer.
    /// </summary>
    private sealed class CompletionRegistration
    {
        internal CompletionScope Owner = null!;
        internal CompletionDeployment Deployment = null!;
        internal Structure? Structure;
        internal ConstructionCallOutcome Outcome;
    }

    /// <summary>
    /// A structure confirmed as newly registered, with the ids read after Execute, Execute's
    /// outcome and the deployment it ran inside.
    /// </summary>
    private sealed record RegisteredStructure(
        Structure Structure,
        int TypeId,
        uint InstanceId,
        ConstructionCallOutcome Outcome,
        CompletionDeployment Deployment);

    /// <summary>
    /// Chooses which status and detail pair PublishState replaces.
    /// </summary>
    private enum Hook
    {
        BlueprintPlacement,
        StructureRelocation,
        IngredientAddition,
        CompletionRequest,
        CompletionObservation
    }
}
