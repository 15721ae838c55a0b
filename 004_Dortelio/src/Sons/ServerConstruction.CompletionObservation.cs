/*
 * Observes server-side blueprint completion and passes completion commands to policy handlers.
 * Prefixes on the client callbacks for ingredient-addition and completion commands open a
 * thread-static request scope that records the command's source and, when it can be confirmed, the
 * crafting node it targets. The StructureCompleted prefix opens a completion scope holding the
 * node's network id, recipe, built prefab and deployment transform, and it adopts the request
 * source when both the node and the id match. While that scope is open, the hooks on Instantiate,
 * DeployFreeForm and RegisterStructureAction.Execute collect the entities and structures that the
 * completion produces. The StructureCompleted finalizer pops the scope, builds one observation and
 * passes it to each CompletionObserved handler. All scopes form per-thread stacks through Parent
 * links: prefixes push them and finalizers pop them, so nested native calls restore the outer
 * scope.
 */
using System;
using System.Threading;
using Bolt;
using Construction;
using Construction.Multiplayer;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Crafting.Structures;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class ServerConstruction
{
    /// <summary>
    /// Handlers receive completion commands through RouteCompletionDispatch. A handler that rejects
    /// the request makes the dispatch verdict Reject.
    /// </summary>
    public static event Action<BlueprintCompletionRequest>? CompletionRequested;
    /// <summary>
    /// Raised once for each observed StructureCompleted call, from FinishCompletion, after the
    /// native call has returned or thrown.
    /// </summary>
    public static event Action<BlueprintCompletionObservation>? CompletionObserved;

    /// <summary>
    /// Returns Forward when no handler is subscribed or the event is not a completion command.
    /// Otherwise DispatchRouted returns Reject if a handler rejects the command or reading the
    /// command fails.
    /// </summary>
    internal static DispatchVerdict RouteCompletionDispatch(Bolt.Event source)
    {
        // The event is copied to a local, so the null check and the dispatch both use the same
        // handler list.
        var handlers = CompletionRequested;
        if (handlers is null)
            return DispatchVerdict.Forward;
        var value = source.TryCast<StructureCraftingNodeComplete>();
        return value is null
            ? DispatchVerdict.Forward
            : DispatchRouted(value, handlers,
                static source => new BlueprintCompletionRequest(
                    (StructureCraftingNodeComplete)source));
    }

    /// <summary>
    /// Each Patch call throws if its target overload cannot be resolved. Patches applied before the
    /// failure remain in place, but the Failed status makes CompletionHooksAvailable false, and
    /// every prefix then returns without opening a scope.
    /// </summary>
    private static void InstallCompletionObservationHooks(Action<string>? startupWarning)
    {
        PublishState(Hook.CompletionObservation, ConstructionHookStatus.Installing,
            "Registering blueprint-completion observation hooks.");
        try
        {
            // These hooks use a Harmony id separate from the one used by the placement and
            // relocation prefixes.
            var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-blueprint-completion");
            // Ingredient additions only need a request scope pushed and popped, so this patch has
            // a prefix and a finalizer but no postfix.
            Patch(harmony, typeof(CoopClientCallbacks), nameof(CoopClientCallbacks.OnEvent),
                new[] { typeof(StructureCraftingNodeAddIngredient) },
                prefix: nameof(BeforeIngredientHandling), postfix: null,
                finalizer: nameof(FinishCompletionRequest));
            Patch(harmony, typeof(CoopClientCallbacks), nameof(CoopClientCallbacks.OnEvent),
                new[] { typeof(StructureCraftingNodeComplete) },
                prefix: nameof(BeforeCompletionHandling), postfix: null,
                finalizer: nameof(FinishCompletionRequest));
            // The postfix on Instantiate collects networked entities that are created while a
            // completion scope is open.
            Patch(harmony, typeof(BoltNetwork), nameof(BoltNetwork.Instantiate),
                new[] { typeof(GameObject), typeof(bool), typeof(Vector3), typeof(Quaternion) },
                prefix: null, postfix: nameof(AfterCompletionEntityCreated), finalizer: null);
            // DeployFreeForm opens a deployment scope, so that structure registrations inside it
            // can be tied to the completion that owns the ghost.
            Patch(harmony, typeof(FreeFormGhostPrefab), nameof(FreeFormGhostPrefab.DeployFreeForm), Type.EmptyTypes,
                prefix: nameof(BeforeCompletionDeployment), postfix: nameof(AfterCompletionDeployment),
                finalizer: nameof(FinishCompletionDeployment));
            // Execute is observed before and after registration, so that only structures that
            // become newly registered are counted.
            Patch(harmony, typeof(RuntimeStructureDatabase.RegisterStructureAction), nameof(RuntimeStructureDatabase.RegisterStructureAction.Execute), new[] { typeof(RuntimeStructureDatabase) },
                prefix: nameof(BeforeCompletionRegistration), postfix: nameof(AfterCompletionRegistration),
                finalizer: nameof(FinishCompletionRegistration));
            // The bool argument of StructureCompleted is recorded as WasRelocated on the
            // completion scope.
            Patch(harmony, typeof(StructureCraftingNode), nameof(StructureCraftingNode.StructureCompleted),
                new[] { typeof(bool) }, prefix: nameof(BeforeCompletion), postfix: nameof(AfterCompletion),
                finalizer: nameof(FinishCompletion));
        }
        catch (Exception error)
        {
            PublishState(Hook.CompletionObservation, ConstructionHookStatus.Failed,
                "Completion observation registration failed. Collection is disabled; native patch state is uncertain.");
            startupWarning?.Invoke($"Server blueprint-completion observation hooks failed: {error}");
            return;
        }
        PublishState(Hook.CompletionObservation, ConstructionHookStatus.Installed,
            "Completion observation hooks registered. Live capture and correlation remain unverified.");
    }

    /// <summary>
    /// Hooks act only on the thread that ran the installation, and only after all six completion
    /// patches were registered.
    /// </summary>
    private static bool CompletionHooksAvailable =>
        Environment.CurrentManagedThreadId == _ownerThreadId &&
        State.CompletionObservationStatus == ConstructionHookStatus.Installed;

    /// <summary>
    /// Harmony passes the first argument as __0. The __state value set here reaches
    /// FinishCompletionRequest, which pops the scope.
    /// </summary>
    private static void BeforeIngredientHandling(
        StructureCraftingNodeAddIngredient __0, out CompletionRequestScope? __state) =>
        BeginCompletionRequest(__0, false, out __state);

    private static void BeforeCompletionHandling(
        StructureCraftingNodeComplete __0, out CompletionRequestScope? __state) =>
        BeginCompletionRequest(__0, true, out __state);

    /// <summary>
    /// Skips all work when hooks are unavailable, or when no request scope is open and there is
    /// either no observer or a publication in progress. Once a request scope is open, nested
    /// commands always push their own scope. This way an inner command never inherits the outer
    /// command's source, and popping the inner scope restores the outer one.
    /// </summary>
    private static void BeginCompletionRequest(
        Bolt.Event source, bool completionCommand, out CompletionRequestScope? scope)
    {
        scope = null;
        if (!CompletionHooksAvailable ||
            (_completionRequest is null && (CompletionObserved is null || _publishingCompletion)))
            return;
        // The scope is pushed before any native reads, so the finalizer still pops it when a read
        // throws.
        scope = new CompletionRequestScope { Parent = _completionRequest };
        _completionRequest = scope;

        // The correlation node is read from the same native command before the
        // original body can advance or complete construction.
        try
        {
            // In these cases the scope stays empty. Its only role is to keep the nesting balanced.
            if (_publishingCompletion || CompletionObserved is null || !BoltNetwork.isServer)
                return;
            // The request wrapper is used only to read fields from the native command. It is
            // closed after its values are copied into the source.
            ConstructionRequest request = completionCommand
                ? new BlueprintCompletionRequest((StructureCraftingNodeComplete)(object)source)
                : new BlueprintIngredientRequest((StructureCraftingNodeAddIngredient)(object)source);
            // A completion command records only its target id. An ingredient addition also records
            // the requested item id and amount.
            if (request is BlueprintCompletionRequest completion)
                scope.Source = new BlueprintCompletionSource(completion,
                    CompletionSourceKind.CompletionCommand, completion.RequestedTargetNetworkId);
            else
            {
                var ingredient = (BlueprintIngredientRequest)request;
                scope.Source = new BlueprintCompletionSource(ingredient,
                    CompletionSourceKind.IngredientAddition, ingredient.RequestedTargetNetworkId,
                    ingredient.RequestedItemId, ingredient.RequestedAmount);
            }
            request.Close();
            var networkId = scope.Source.RequestedTargetNetworkId;
            // A requested id of 0 is treated as having no target.
            var entity = networkId == 0UL ? null : BoltNetwork.FindEntity(new NetworkId(networkId));
            // The target must be a live, attached entity whose packed id still equals the
            // requested id, and it must carry a live StructureCraftingNode. Otherwise NodePointer
            // stays at 0.
            if (!IsLiveConstructionObject(entity) || !entity!.isAttached ||
                entity.networkId.PackedValue != networkId ||
                !entity.TryGetComponent(out StructureCraftingNode node) ||
                !IsLiveConstructionObject(node))
                return;
            // The node pointer is recorded only when the node's own entity is the same native
            // object that Bolt returned for the id. BeforeCompletion later compares this pointer
            // with its instance.
            var nodeEntity = node.entity;
            if (IsLiveConstructionObject(nodeEntity) &&
                nodeEntity!.Pointer == entity!.Pointer)
                scope.NodePointer = node.Pointer;
        }
        catch (Exception error) { scope.ReadFailed = true; ReportObservationFailure(error); }
    }

    /// <summary>
    /// Pops the request scope even when the native callback threw. The exception is returned
    /// unchanged, so native error behaviour is not altered.
    /// </summary>
    private static Exception? FinishCompletionRequest(
        Exception? __exception, CompletionRequestScope? __state)
    {
        if (__state is not null)
            _completionRequest = __state.Parent;
        return __exception;
    }

    /// <summary>
    /// Uses the same gating as BeginCompletionRequest. __0 is StructureCompleted's bool argument.
    /// </summary>
    private static void BeforeCompletion(
        StructureCraftingNode __instance, bool __0, out CompletionScope? __state)
    {
        __state = null;
        if (!CompletionHooksAvailable ||
            (_completion is null && (CompletionObserved is null || _publishingCompletion)))
            return;
        // The scope is pushed before any reads, so FinishCompletion always pops it.
        var scope = new CompletionScope { Parent = _completion, WasRelocated = __0 };
        __state = scope;
        _completion = scope;

        // Capture the sole mandatory same-type structure while construction
        // state is still intact; do not wait for an asynchronous result query.
        try
        {
            // When the code is publishing or is not on the server, the scope is pushed with null
            // Handlers. The collection hooks then ignore it and FinishCompletion publishes
            // nothing.
            if (_publishingCompletion || !BoltNetwork.isServer)
                return;
            // The handler list is captured at entry, so the handlers that receive the observation
            // are the ones subscribed when completion began.
            scope.Handlers = CompletionObserved;
            if (scope.Handlers is null)
                return;
            // A dead node still produces an observation, but it is flagged as having read failures
            // and carries no identifiers.
            if (!IsLiveConstructionObject(__instance))
            {
                scope.HasReadFailures = true;
                return;
            }
            // BlueprintNetworkId is set only when a Bolt lookup of the entity's own id returns
            // that same native entity. Otherwise it stays null.
            var entity = __instance.entity;
            if (IsLiveConstructionObject(entity) && entity!.isAttached)
            {
                var networkId = entity.networkId.PackedValue;
                var found = networkId == 0UL ? null
                    : BoltNetwork.FindEntity(new NetworkId(networkId));
                if (IsLiveConstructionObject(found) &&
                    found!.Pointer == entity.Pointer)
                    scope.BlueprintNetworkId = networkId;
            }
            // The enclosing command's source is adopted only when it targeted this exact node and
            // its requested id equals the confirmed id. For example, a command for id 42 on a node
            // whose entity resolves to 42 is adopted. If the lookup failed, null does not equal 42
            // and the source is not adopted.
            var request = _completionRequest;
            if (request is not null)
            {
                // A failed read in the request scope is carried into this observation's failure
                // flag.
                scope.HasReadFailures |= request.ReadFailed;
                if (request.NodePointer == __instance.Pointer &&
                    request.Source is not null &&
                    request.Source.RequestedTargetNetworkId == scope.BlueprintNetworkId)
                    scope.Source = request.Source;
            }
            var recipe = __instance.Recipe;
            if (IsLiveConstructionObject(recipe))
            {
                scope.RecipeId = recipe.Id;
                // AfterCompletionEntityCreated compares the prefab passed to Instantiate against
                // this pointer.
                var builtPrefab = recipe._builtPrefab;
                if (IsLiveConstructionObject(builtPrefab))
                    scope.BuiltPrefabPointer = builtPrefab.Pointer;
            }
            // For free-form recipes, or when the recipe is unreadable, the node's last child is
            // taken as the deployment ghost. For example, with 3 children GetChild(2) is used.
            // BeforeCompletionDeployment matches ghost transforms against this pointer.
            if (!IsLiveConstructionObject(recipe) || recipe.UseFreeFormStructure)
            {
                var transform = __instance.transform;
                if (IsLiveConstructionObject(transform) && transform.childCount > 0)
                {
                    var child = transform.GetChild(transform.childCount - 1);
                    if (IsLiveConstructionObject(child))
                        scope.DeploymentTransformPointer = child.Pointer;
                }
            }
        }
        catch (Exception error) { scope.HasReadFailures = true; ReportObservationFailure(error); }
    }

    /// <summary>
    /// __runOriginal is false when another prefix skipped StructureCompleted. If the native call
    /// throws, FinishCompletion replaces this outcome with Faulted.
    /// </summary>
    private static void AfterCompletion(bool __runOriginal, CompletionScope? __state)
    {
        if (__state is not null)
            __state.Outcome = __runOriginal
                ? ConstructionCallOutcome.Returned
                : ConstructionCallOutcome.Skipped;
    }

    /// <summary>
    /// Pops the scope first and then sets the publishing flag. Construction triggered while results
    /// are read or handlers run is therefore not observed. The previous flag value is restored in
    /// finally, so nested publication unwinds correctly.
    /// </summary>
    private static Exception? FinishCompletion(Exception? __exception, CompletionScope? __state)
    {
        if (__state is null)
            return __exception;
        _completion = __state.Parent;
        var priorPublication = _publishingCompletion;
        _publishingCompletion = true;
        try
        {
            // Returning here still passes through finally, which clears any collected native
            // references.
            if (__state.Handlers is null)
                return __exception;
            // Collected native objects are re-read into result arrays at this point, before the
            // lists are cleared.
            var entities = ReadCompletionEntities(__state);
            var structures = ReadCompletionStructures(__state);
            var observation = new BlueprintCompletionObservation(
                __state.BlueprintNetworkId, __state.RecipeId, __state.WasRelocated,
                __exception is null
                    ? __state.Outcome
                    : ConstructionCallOutcome.Faulted,
                __state.Source,
                entities, structures, __state.HasReadFailures);
            // The native entity and structure references are handed over only when Building asks
            // for them. This step is guarded separately, so a failure here does not stop
            // publication.
            if (Building.NeedsCompletionIdentities)
            {
                try
                {
                    Building.RetainCompletionIdentities(observation, __state.Entities,
                        __state.Structures.ConvertAll(entry => entry.Structure));
                }
                catch (Exception error) { ReportObservationFailure(error); }
            }
            // The lists are cleared before handlers run, so the scope holds no native references
            // while handler code executes. Finally clears them again for the early-return and
            // exception paths.
            __state.Entities.Clear();
            __state.Structures.Clear();
            // Each handler is invoked separately, so one handler throwing neither stops the others
            // nor reaches native code.
            foreach (var handler in __state.Handlers.GetInvocationList())
            try
            {
                ((Action<BlueprintCompletionObservation>)handler)(observation);
            }
            catch (Exception error) { ReportObservationFailure(error); }
        }
        catch (Exception error) { ReportObservationFailure(error); }
        finally
        {
            __state.Entities.Clear();
            __state.Structures.Clear();
            _publishingCompletion = priorPublication;
        }
        return __exception;
    }

    /// <summary>
    /// An object counts as live only when it is non-null, has not been collected on the managed
    /// side, and passes Unity's bool conversion, which is false for destroyed objects.
    /// </summary>
    private static bool IsLiveConstructionObject(UnityEngine.Object? value) =>
        value is not null && !value.WasCollected && value;

    /// <summary>
    /// Only the first observation failure is logged. The Interlocked exchange lets exactly one
    /// caller pass, and later failures are silent. Exceptions from logging itself are swallowed.
    /// </summary>
    private static void ReportObservationFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedObservationFailure, 1) != 0)
            return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Blueprint completion observation failed ({error.GetType().FullName}). Native handling is unchanged; further observation failures will not be logged.");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Records an entity only when this thread has an open completion scope with handlers, no
    /// publication is running, the original ran, the bool argument is true, and the instantiated
    /// prefab is the recipe's built prefab. Entities already recorded, compared by native pointer,
    /// are skipped.
    /// </summary>
    private static void AfterCompletionEntityCreated(
        GameObject __0, bool __1, BoltEntity __result, bool __runOriginal)
    {
        var scope = _completion;
        if (scope is null || scope.Handlers is null || _publishingCompletion ||
            !__runOriginal || !__1)
            return;
        try
        {
            if (!IsLiveConstructionObject(__0) ||
                __0.Pointer != scope.BuiltPrefabPointer ||
                !IsLiveConstructionObject(__result))
                return;
            foreach (var entity in scope.Entities)
                if (entity.Pointer == __result.Pointer)
                    return;
            scope.Entities.Add(__result);
        }
        catch (Exception error)
        {
            scope.HasReadFailures = true;
            ReportObservationFailure(error);
        }
    }

    /// <summary>
    /// Pushes a deployment scope when one is already open, which keeps nesting balanced, or when an
    /// observable completion scope is open. Owner is set only when this ghost's transform is the
    /// one BeforeCompletion recorded, so unrelated deployments collect nothing.
    /// </summary>
    private static void BeforeCompletionDeployment(
        FreeFormGhostPrefab __instance, out CompletionDeployment? __state)
    {
        __state = null;
        var scope = _completion;
        if (_completionDeployment is null &&
            (scope is null || scope.Handlers is null || _publishingCompletion))
            return;
        var deployment = new CompletionDeployment { Parent = _completionDeployment };
        __state = deployment;
        _completionDeployment = deployment;
        try
        {
            if (scope is null || scope.Handlers is null || _publishingCompletion ||
                !IsLiveConstructionObject(__instance))
                return;
            var transform = __instance.transform;
            if (IsLiveConstructionObject(transform) &&
                transform.Pointer == scope.DeploymentTransformPointer)
                deployment.Owner = scope;
        }
        catch (Exception error)
        {
            if (scope is not null)
                scope.HasReadFailures = true;
            ReportObservationFailure(error);
        }
    }

    /// <summary>
    /// Skipped means another prefix prevented DeployFreeForm from running. The finalizer turns the
    /// outcome into Faulted when the method threw.
    /// </summary>
    private static void AfterCompletionDeployment(
        bool __runOriginal, CompletionDeployment? __state)
    {
        if (__state is not null)
            __state.Outcome = __runOriginal
                ? ConstructionCallOutcome.Returned
                : ConstructionCallOutcome.Skipped;
    }

    /// <summary>
    /// Pops the deployment scope and overrides the outcome with Faulted on an exception. The
    /// exception itself is returned unchanged.
    /// </summary>
    private static Exception? FinishCompletionDeployment(
        Exception? __exception, CompletionDeployment? __state)
    {
        if (__state is not null)
        {
            _completionDeployment = __state.Parent;
            if (__exception is not null)
                __state.Outcome = ConstructionCallOutcome.Faulted;
        }
        return __exception;
    }

    /// <summary>
    /// Acts only when the innermost deployment belongs to the current completion scope. A null
    /// Owner never matches. The registration state is read before Execute, and only structures not
    /// yet registered receive a state. A structure that is already in the database therefore does
    /// not count as new output.
    /// </summary>
    private static void BeforeCompletionRegistration(
        RuntimeStructureDatabase.RegisterStructureAction __instance,
        out CompletionRegistration? __state)
    {
        __state = null;
        var scope = _completion;
        var deployment = _completionDeployment;
        if (scope is null || scope.Handlers is null || _publishingCompletion ||
            !ReferenceEquals(deployment?.Owner, scope))
            return;
        try
        {
            var structure = __instance.Structure;
            if (!TryReadStructureRegistration(structure, out _, out _,
                    out var alreadyRegistered))
            {
                scope.HasReadFailures = true;
                return;
            }
            if (!alreadyRegistered)
                __state = new CompletionRegistration
                {
                    Owner = scope,
                    Deployment = deployment,
                    Structure = structure
                };
        }
        catch (Exception error)
        {
            scope.HasReadFailures = true;
            ReportObservationFailure(error);
        }
    }

    private static void AfterCompletionRegistration(
        bool __runOriginal, CompletionRegistration? __state)
    {
        if (__state is not null)
            __state.Outcome = __runOriginal
                ? ConstructionCallOutcome.Returned
                : ConstructionCallOutcome.Skipped;
    }

    /// <summary>
    /// Re-reads the structure after Execute. It is recorded only if it is still the same native
    /// object and is now registered. An entry already present with the same pointer, type id and
    /// instance id is not added twice.
    /// </summary>
    private static Exception? FinishCompletionRegistration(
        RuntimeStructureDatabase.RegisterStructureAction __instance,
        Exception? __exception, CompletionRegistration? __state)
    {
        if (__state is null)
            return __exception;
        try
        {
            var structure = __instance.Structure;
            if (!IsLiveConstructionObject(structure) ||
                structure.Pointer != __state.Structure.Pointer ||
                !TryReadStructureRegistration(structure, out var typeId,
                    out var instanceId, out var registered))
            {
                __state.Owner.HasReadFailures = true;
                return __exception;
            }
            if (!registered)
                return __exception;
            foreach (var entry in __state.Owner.Structures)
                if (entry.Structure.Pointer == structure.Pointer &&
                    entry.TypeId == typeId && entry.InstanceId == instanceId)
                    return __exception;
            // Faulted replaces the postfix outcome when Execute threw. In that case the postfix
            // did not run.
            var outcome = __exception is null
                ? __state.Outcome
                : ConstructionCallOutcome.Faulted;
            __state.Owner.Structures.Add(new RegisteredStructure(
                structure, typeId, instanceId, outcome, __state.Deployment));
        }
        catch (Exception error)
        {
            __state.Owner.HasReadFailures = true;
            ReportObservationFailure(error);
        }
        finally { __state.Structure = null; }
        return __exception;
    }

    /// <summary>
    /// Returns false only for a dead structure or an instance id above int.MaxValue, which the
    /// int-keyed database lookup cannot take. For example, 3,000,000,000 is rejected. An instance
    /// id of 0 returns true with registered false. Otherwise registered is true only when the
    /// database holds this same native object under matching type and instance ids.
    /// </summary>
    private static bool TryReadStructureRegistration(
        Structure structure, out int typeId, out uint instanceId, out bool registered)
    {
        typeId = 0;
        instanceId = 0;
        registered = false;
        if (!IsLiveConstructionObject(structure))
            return false;
        typeId = structure.TypeID;
        instanceId = structure.InstanceID;
        if (instanceId == 0)
            return true;
        if (instanceId > int.MaxValue)
            return false;
        registered = RuntimeStructureDatabase.TryGetStructure(
            typeId, (int)instanceId, out var stored) &&
            IsLiveConstructionObject(stored) &&
            stored.Pointer == structure.Pointer &&
            stored.TypeID == typeId && stored.InstanceID == instanceId;
        return true;
    }

    /// <summary>
    /// Produces one entry per collected entity, re-checked at publish time. A dead entity gives
    /// Unavailable with no data. An attached entity whose id no longer resolves to itself gives
    /// Unavailable with its prefab and attachment but no id. An unattached entity is Available with
    /// a null id. A throw marks only that entry Failed.
    /// </summary>
    private static BlueprintEntityResult[] ReadCompletionEntities(CompletionScope scope)
    {
        if (scope.Entities.Count == 0)
            return Array.Empty<BlueprintEntityResult>();
        var entries = new BlueprintEntityResult[scope.Entities.Count];
        for (var index = 0; index < entries.Length; ++index)
        {
            try
            {
                var entity = scope.Entities[index];
                if (!IsLiveConstructionObject(entity))
                {
                    entries[index] = new BlueprintEntityResult(
                        ConstructionResultReadStatus.Unavailable, null, null, null);
                    continue;
                }

                var attached = entity.isAttached;
                var prefabId = entity.prefabId.Value;
                ulong? networkId = null;
                if (attached)
                {
                    var packedValue = entity.networkId.PackedValue;
                    var found = packedValue == 0UL ? null
                        : BoltNetwork.FindEntity(new NetworkId(packedValue));
                    if (!IsLiveConstructionObject(found) ||
                        found!.Pointer != entity.Pointer)
                    {
                        entries[index] = new BlueprintEntityResult(
                            ConstructionResultReadStatus.Unavailable,
                            prefabId, attached, null);
                        continue;
                    }
                    networkId = packedValue;
                }
                entries[index] = new BlueprintEntityResult(
                    ConstructionResultReadStatus.Available, prefabId, attached,
                    networkId);
            }
            catch (Exception error)
            {
                scope.HasReadFailures = true;
                entries[index] = new BlueprintEntityResult(
                    ConstructionResultReadStatus.Failed, null, null, null);
                ReportObservationFailure(error);
            }
        }
        return entries;
    }

    /// <summary>
    /// Type id, instance id and outcomes come from the values recorded at registration. The read
    /// status re-checks that the structure is still registered under those same ids, and reports
    /// Unavailable if it is not, for example after removal. A throw gives Failed for that entry
    /// only.
    /// </summary>
    private static BlueprintFreeFormResult[] ReadCompletionStructures(
        CompletionScope scope)
    {
        if (scope.Structures.Count == 0)
            return Array.Empty<BlueprintFreeFormResult>();
        var entries = new BlueprintFreeFormResult[scope.Structures.Count];
        for (var index = 0; index < entries.Length; ++index)
        {
            var entry = scope.Structures[index];
            ConstructionResultReadStatus registrationRead;
            try
            {
                registrationRead =
                    TryReadStructureRegistration(entry.Structure, out var typeId,
                        out var instanceId, out var registered) && registered &&
                    typeId == entry.TypeId && instanceId == entry.InstanceId
                        ? ConstructionResultReadStatus.Available
                        : ConstructionResultReadStatus.Unavailable;
            }
            catch (Exception error)
            {
                scope.HasReadFailures = true;
                registrationRead = ConstructionResultReadStatus.Failed;
                ReportObservationFailure(error);
            }
            entries[index] = new BlueprintFreeFormResult(
                entry.TypeId, entry.InstanceId, entry.Outcome, entry.Deployment.Outcome,
                registrationRead);
        }
        return entries;
    }
}
