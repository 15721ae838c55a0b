/*
 * Routes ingredient-addition commands to IngredientAdding handlers through the shared dispatch
 * gate. It also holds the routing-hook installer and the verdict conversion that the completion
 * route uses too.
 */
using System;
using Bolt;
using Construction.Multiplayer;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Sons;

public static partial class ServerConstruction
{
    /// <summary>Fires before the server receives blueprint-ingredient storage.</summary>
    public static event Action<BlueprintIngredientRequest>? IngredientAdding;

    /// <summary>
    /// Registers the route with ServerDispatchGate instead of patching here. A throw leaves the
    /// hook marked Failed and adds a startup warning.
    /// </summary>
    private static void InstallRoutingHook(
        Hook hook,
        DispatchRoute route,
        Action<string>? addStartupWarning)
    {
        PublishState(hook, ConstructionHookStatus.Installing,
            "Registering the blueprint routing hook.");
        try
        {
            ServerDispatchGate.Register(route);
        }
        catch (Exception error)
        {
            PublishState(hook, ConstructionHookStatus.Failed,
                "Blueprint routing hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke(
                $"Server blueprint {hook} policy hook failed: {error}");
            return;
        }

        PublishState(hook, ConstructionHookStatus.Installed,
            "Blueprint routing hook registration succeeded. Live routing and policy handling remain unverified.");
    }

    /// <summary>
    /// Forwards at once when nobody is subscribed or the event is not an ingredient command.
    /// </summary>
    internal static DispatchVerdict RouteIngredientDispatch(Event source)
    {
        var handlers = IngredientAdding;
        if (handlers is null)
            return DispatchVerdict.Forward;

        var node = source.TryCast<StructureCraftingNodeAddIngredient>();
        if (node is null)
            return DispatchVerdict.Forward;

        return DispatchRouted(node, handlers,
            static value => new BlueprintIngredientRequest(
                (StructureCraftingNodeAddIngredient)value));
    }

    /// <summary>
    /// Converts Dispatch's bool into a verdict: false becomes Reject. Non-server calls are
    /// forwarded, and any exception that escapes is treated as Reject.
    /// </summary>
    private static DispatchVerdict DispatchRouted<TRequest>(
        Event source,
        Action<TRequest> handlers,
        Func<Event, TRequest> readRequest)
        where TRequest : ConstructionRequest
    {
        try
        {
            if (!BoltNetwork.isServer)
                return DispatchVerdict.Forward;

            return Dispatch(source, handlers, readRequest)
                ? DispatchVerdict.Forward
                : DispatchVerdict.Reject;
        }
        catch (Exception error)
        {
            ReportDispatchFailure(
                $"Reading blueprint routing context failed ({error.GetType().FullName}).");
            return DispatchVerdict.Reject;
        }
    }

    /// <summary>
    /// Shares the once-only dispatch-failure log, so it is silent after any earlier dispatch
    /// failure.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error)
    {
        ReportDispatchFailure(
            $"Releasing rejected blueprint storage failed ({error.GetType().FullName}).");
    }
}
