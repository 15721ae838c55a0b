/*
 * Works out which restored interop methods can really be called, and rebuilds the accessors of the
 * EventDebugger auto-properties in UnityEngine.UIElementsModule as adapters over native accessors.
 * The dependency report sorts pending and completed restorations into callable and unavailable by
 * outcome. It then scans callable bodies for calls into other candidates, looking through
 * scoped-reference adapters, and builds a reverse caller graph. Unavailability then travels back
 * up that graph and downgrades each affected entry. The event-debugger path checks the source
 * accessor against a fixed contract, emits a forwarding body, and attaches it to a property
 * created or reused by GetOrCreateProperty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Downgrades callers of unavailable methods to managed-body-partial, following chains of
    /// calls. Example: A calls B, B calls C, and C is unavailable. B is marked first, naming C as
    /// the missing method, and is then enqueued. A is marked next, naming B.
    /// </summary>
    private void ReportUnavailableDependencies()
    {
        // Keyed by reference identity. entries.Add throws if the same method appears both as a
        // pending target and as a completed body.
        Dictionary<MethodDefinition, InteropRestorationEntry> entries = new(ReferenceEqualityComparer.Instance);
        // Reverse edges: for each candidate, the callable candidates whose scanned bodies reach
        // it. Only CollectBodyDependency fills this.
        Dictionary<MethodDefinition, List<MethodDefinition>> callers = new(ReferenceEqualityComparer.Instance);
        // Seeded with every non-callable outcome, then grows with each caller downgraded by the
        // propagation loop.
        Queue<MethodDefinition> unavailable = new();
        // Scoped-reference methods of every type that has a pending body. They are not candidates,
        // so a call through one is followed into its body instead of being recorded as an edge.
        HashSet<MethodDefinition> referenceAdapters = pendingBodies.Select(method => method.Type)
            .Distinct().Where(type => type.ScopedReferenceMethods != null)
            .SelectMany(type => type.ScopedReferenceMethods.Values).Where(method => method != null).ToHashSet();
        // Resolved call targets of an adapter body. These are stored only when every call in that
        // body resolved, so later methods reuse the list instead of rescanning its IL.
        Dictionary<MethodDefinition, MethodDefinition[]> describedScopedReferences = new(ReferenceEqualityComparer.Instance);
        (MethodDefinition Method, InteropRestorationEntry Entry)[] candidates = pendingBodies
            .Select(method => (method.Target, method.Entry))
            .Concat(completedBodies).ToArray();
        HashSet<MethodDefinition> callable = new(ReferenceEqualityComparer.Instance);
        // Candidates whose own body, or an adapter body reached from it, held a call that could
        // not be resolved. This set is passed to MarkUnresolvedWwwDependencies.
        HashSet<MethodDefinition> unresolved = new(ReferenceEqualityComparer.Instance);
        // Counts failing call instructions, not methods, so one method with three failures adds
        // three.
        int unresolvedCallReferences = 0;

        foreach ((MethodDefinition method, InteropRestorationEntry entry) in candidates)
        {
            entries.Add(method, entry);
            // Only these outcomes count as a usable body. Any other outcome makes the method a
            // starting point of unavailability.
            if (entry.Outcome is
                "managed-body-translated" or "restored-uquery-projection" or "native-list-view-multi-edit-adapter"
                    or "native-overlay-event-adapter" or "native-reference-copy-constructor-adapter"
                    or "restored-transition-animation-forwarder" or "native-vfx-spawner-constructor-adapter"
                    or "native-web-request-constructor-adapter")
                callable.Add(method);
            else unavailable.Enqueue(method);
        }

        foreach ((MethodDefinition method, InteropRestorationEntry entry) in candidates)
        {
            // Only callable methods are scanned, because edges are needed only from methods that
            // could still be downgraded.
            if (!callable.Contains(method)) continue;
            // Per method, uniqueDependencies keeps an edge from being recorded twice.
            // inspectedAdapters keeps an adapter body from being queued twice, which also ends
            // cycles between adapters.
            HashSet<MethodDefinition> uniqueDependencies = new(ReferenceEqualityComparer.Instance);
            HashSet<MethodDefinition> inspectedAdapters = new(ReferenceEqualityComparer.Instance);
            Queue<MethodDefinition> bodies = new();
            bodies.Enqueue(method);
            // Entries from these four maps are fed in as dependencies before the method's own IL
            // is scanned.
            if (replayDependencies.TryGetValue(method, out MethodDefinition[]? replayDependency))
                foreach (MethodDefinition dependency in replayDependency)
                    CollectBodyDependency(dependency, uniqueDependencies, inspectedAdapters, bodies);
            if (styleEnumDependencies.TryGetValue(method, out MethodDefinition[]? styleEnumCalls))
                foreach (MethodDefinition dependency in styleEnumCalls)
                    CollectBodyDependency(dependency, uniqueDependencies, inspectedAdapters, bodies);
            if (movieTextureDependencies.TryGetValue(method, out MethodDefinition[]? movieDependency))
                foreach (MethodDefinition dependency in movieDependency)
                    CollectBodyDependency(dependency, uniqueDependencies, inspectedAdapters, bodies);
            if (wwwDependencies.TryGetValue(method, out MethodDefinition[]? dependencies))
                foreach (MethodDefinition dependency in dependencies)
                    CollectBodyDependency(dependency, uniqueDependencies, inspectedAdapters, bodies);
            // Breadth-first walk: first the method's own body, then each adapter body reached from
            // it.
            while (bodies.TryDequeue(out MethodDefinition? body))
            {
                // A cached adapter is not rescanned, but its targets still pass through
                // CollectBodyDependency so edges are recorded for the current method.
                if (describedScopedReferences.TryGetValue(body, out MethodDefinition[]? scopedReferences))
                {
                    foreach (MethodDefinition dependency in scopedReferences)
                        CollectBodyDependency(dependency, uniqueDependencies, inspectedAdapters, bodies);
                    continue;
                }
                // A target list is gathered only when the body is an adapter, since only adapter
                // results are cached.
                List<MethodDefinition>? scopedCalls = referenceAdapters.Contains(body) ? [] : null;
                bool described = true;
                // Callable candidates are dereferenced without a body check. Adapters are queued
                // only when they have a body.
                foreach (CilInstruction instruction in body.CilMethodBody!.Instructions)
                {
                    // Only operands naming a method are dependencies; field, type and other
                    // operands are skipped.
                    if (instruction.Operand is not IMethodDescriptor target) continue;
                    MethodDefinition? dependency;
                    // A throwing resolve and a null result are handled alike: the reference is
                    // counted, the outer candidate rather than the adapter is marked unresolved,
                    // and any adapter list is left uncached.
                    try { dependency = target.Resolve(); }
                    catch (Exception) { described = false; unresolvedCallReferences++; unresolved.Add(method); continue; }
                    if (dependency == null) { described = false; unresolvedCallReferences++; unresolved.Add(method); continue; }
                    scopedCalls?.Add(dependency);
                    CollectBodyDependency(dependency, uniqueDependencies, inspectedAdapters, bodies);
                }
                if (scopedCalls != null && described)
                    describedScopedReferences.Add(body, [.. scopedCalls]);
            }

            // A candidate dependency records this method as its caller once. A scoped-reference
            // adapter is not a candidate: its body is inspected in its place, once per method.
            void CollectBodyDependency(MethodDefinition dependency, HashSet<MethodDefinition> uniqueDependencies, HashSet<MethodDefinition> inspectedAdapters, Queue<MethodDefinition> bodies)
            {
                if (entries.ContainsKey(dependency))
                {
                    // Self-calls add no edge, so a method never appears as its own caller.
                    if (ReferenceEquals(dependency, method) || !uniqueDependencies.Add(dependency)) return;
                    if (!callers.TryGetValue(dependency, out List<MethodDefinition>? list))
                        callers.Add(dependency, list = []);
                    list.Add(method);
                }
                else if (referenceAdapters.Contains(dependency) && dependency.CilMethodBody != null && inspectedAdapters.Add(dependency))
                    bodies.Enqueue(dependency);
            }
        }

        // Receives callable and unavailable, so any changes it makes to them feed the loop below.
        // Its return value starts the blocked count.
        int blocked = MarkUnresolvedWwwDependencies(unresolved, callers, entries, callable, unavailable);
        // callable.Remove returning false skips callers that were already downgraded. This counts
        // each method once and ends caller cycles.
        while (unavailable.Count != 0)
        {
            MethodDefinition missing = unavailable.Dequeue();
            if (!callers.TryGetValue(missing, out List<MethodDefinition>? affected)) continue;
            foreach (MethodDefinition caller in affected)
            {
                InteropRestorationEntry entry = entries[caller];
                if (!callable.Remove(caller)) continue;
                // The detail names the specific unavailable dependency that blocked this caller.
                entry.Set("managed-body-partial", "restored-dependency-unavailable", missing.FullName);
                blocked++;
                unavailable.Enqueue(caller);
            }
        }
        if (blocked != 0)
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Info,
                $"Restored method dependency coverage: {blocked} translated bodies depend on unavailable restored methods; working branches were preserved.");
        // Even a single unresolved reference means some edges may be missing from the graph.
        if (unresolvedCallReferences != 0)
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Warning,
                $"Restored method dependency inspection could not resolve {unresolvedCallReferences} call references; this report is not complete runtime callability evidence.");
    }

    /// <summary>
    /// Finds or creates the property for target that matches the property owning original. The type
    /// and index parameters come from target's signature. A getter uses its return type and all its
    /// parameters. A setter's last parameter is the value type and the rest are index parameters.
    /// Example: a target setter taking (int, string) gives property type string with parameters
    /// [int]. Single throws unless exactly one property on original's type uses original as getter
    /// or setter.
    /// </summary>
    private static PropertyDefinition GetOrCreateProperty(MethodDefinition original, MethodDefinition target)
    {
        PropertyDefinition originalProperty = original.DeclaringType!.Properties.Single(property => property.SetMethod == original || property.GetMethod == original);
        TypeSignature propertyType = original.IsGetMethod ? target.Signature!.ReturnType : target.Signature!.ParameterTypes.Last();
        TypeSignature[] parameters = (original.IsGetMethod ? target.Signature!.ParameterTypes : target.Signature!.ParameterTypes.Take(target.Signature.ParameterTypes.Count - 1)).ToArray();
        PropertyDefinition? existing = target.DeclaringType?.Properties.SingleOrDefault(candidate =>
            candidate.Name == originalProperty.Name && candidate.Signature!.HasThis == originalProperty.Signature!.HasThis
            && SignatureComparer.Default.Equals(candidate.Signature!.ReturnType, propertyType)
            && candidate.Signature.ParameterTypes.SequenceEqual(parameters, SignatureComparer.Default));
        if (existing != null) return existing;

        PropertySignature signature = originalProperty.Signature!.HasThis
            ? PropertySignature.CreateInstance(propertyType, parameters)
            : PropertySignature.CreateStatic(propertyType, parameters);
        // Copies original's name and attributes. Adding the property to the type before returning
        // lets the later call for the other accessor find and reuse it.
        PropertyDefinition property = new(originalProperty.Name, originalProperty.Attributes, signature);
        target.DeclaringType!.Properties.Add(property);
        return property;
    }

    /// <summary>
    /// With an offset, the position is printed as four hex digits followed by the opcode; offset 26
    /// gives "at IL_001A". A null failure leaves empty brackets. Any exception while formatting or
    /// logging is swallowed.
    /// </summary>
    private static void LogUnsupportedBody(MethodDefinition method, InteropTranslationFailure failure)
    {
        try
        {
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Debug,
                "Unsupported method body: " + method.FullName + " [" + failure?.Reason + "] "
                    + failure?.Detail + (failure?.Offset is int offset ? " at IL_" + offset.ToString("X4") + " " + failure.OpCode : ""));
        }
        catch { }
    }

    /// <summary>
    /// Swallows any exception so a diagnostic never stops restoration.
    /// </summary>
    private static void LogUnsupported(MethodDefinition method, string position, object unsupportedType)
    {
        try
        {
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Debug,
                $"Method {method} has unsupported {position} type {unsupportedType}");
        }
        catch { }
    }

    /// <summary>
    /// Returns false only when source is not one of the listed EventDebugger accessors, leaving it
    /// to other paths. Once matched, it returns true whether the accessor was restored or rejected.
    /// The entry keeps signature-rejected unless the adapter is built.
    /// </summary>
    private static bool TryRestoreEventDebuggerProperty(
        MethodDefinition source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        if (source.DeclaringModule!.Assembly!.Name != "UnityEngine.UIElementsModule"
            || source.DeclaringType!.FullName != "UnityEngine.UIElements.EventDebugger")
            return false;

        (int MethodToken, int FieldToken, string Property, string Accessor) contract = (string?)source.Name switch
        {
            "get_panel" => (0x06000CC2, 0x04000610, "panel", "GetPanel"),
            "set_panel" => (0x06000CC3, 0x04000610, "panel", "SetPanel"),
            "get_isReplaying" => (0x06000CC4, 0x04000611, "isReplaying", "GetIsReplaying"),
            "set_isReplaying" => (0x06000CC5, 0x04000611, "isReplaying", "SetIsReplaying"),
            "get_playbackSpeed" => (0x06000CC6, 0x04000612, "playbackSpeed", "GetPlaybackSpeed"),
            "set_playbackSpeed" => (0x06000CC7, 0x04000612, "playbackSpeed", "SetPlaybackSpeed"),
            "get_isPlaybackPaused" => (0x06000CC8, 0x04000613, "isPlaybackPaused", "GetIsPlaybackPaused"),
            "set_isPlaybackPaused" => (0x06000CC9, 0x04000613, "isPlaybackPaused", "SetIsPlaybackPaused"),
            "get_suspended" => (0x06000CDF, 0x0400061C, "suspended", "GetSuspended"),
            "set_suspended" => (0x06000CE0, 0x0400061C, "suspended", "SetSuspended"),
            _ => default
        };
        if (contract.MethodToken == 0) return false;

        // Set first, so every later early return leaves this rejection recorded.
        entry.Set("signature-rejected", "event-debugger-property-contract",
            "Debugger properties require the exact source field access and unchanged native owner identity.");
        bool setter = source.IsSetMethod;
        TypeDefinition expectedOwner = source.DeclaringType!;
        string contractValueType = contract.Property == "panel" ? "UnityEngine.UIElements.IPanel"
            : contract.Property == "playbackSpeed" ? "System.Single" : "System.Boolean";
        // The module MVID and tokens must match exactly. The owner must be a concrete, non-generic
        // class deriving directly from object with no interfaces. The accessor must be a plain
        // instance getter or setter with one standard signature. A getter returns the contract
        // type; a setter takes it and returns void. The body must have no locals or handlers.
        if (source.DeclaringModule!.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
            || source.MetadataToken.ToInt32() != contract.MethodToken
            || expectedOwner.MetadataToken.ToInt32() != 0x020001AB || expectedOwner.IsValueType
            || expectedOwner.IsInterface || expectedOwner.IsAbstract || expectedOwner.GenericParameters.Count != 0
            || expectedOwner.Interfaces.Count != 0
            || expectedOwner.BaseType?.FullName != "System.Object" || source.IsStatic
            || !(setter || source.IsGetMethod) || source.GenericParameters.Count != 0
            || source.IsVirtual || source.IsAbstract || source.ImplAttributes != 0
            || !InteropDelegateContracts.HasStandardConvention(source.Signature)
            || source.Signature is not { HasThis: true, GenericParameterCount: 0 }
            || source.Signature.ParameterTypes.Count != (setter ? 1 : 0)
            || source.Signature.ReturnType.FullName != (setter ? "System.Void" : contractValueType)
            || setter && source.Signature.ParameterTypes[0].FullName != contractValueType
            || source.CilMethodBody is not { LocalVariables.Count: 0, ExceptionHandlers.Count: 0 })
            return true;

        // Nop instructions (code 0) are dropped so padding cannot break the exact shape check.
        CilInstruction[] instructions = source.CilMethodBody!.Instructions
            .Where(instruction => instruction.OpCode.Code != 0).ToArray();
        // A getter must be exactly ldarg.0, ldfld, ret, and a setter exactly ldarg.0, ldarg.1,
        // stfld, ret. The field must be the owner's private k__BackingField for this property with
        // the contract token, typed like the accessor value.
        if (instructions.Length != (setter ? 4 : 3)
            || instructions[0].OpCode.Code != CilCode.Ldarg_0
            || instructions[^1].OpCode.Code != CilCode.Ret
            || setter && instructions[1].OpCode.Code != CilCode.Ldarg_1
            || instructions[^2].OpCode.Code != (setter ? CilCode.Stfld : CilCode.Ldfld)
            || instructions[^2].Operand is not IFieldDescriptor sourceField
            || sourceField.Resolve() is not { } declaredField
            || declaredField.DeclaringType != expectedOwner
            || declaredField.MetadataToken.ToInt32() != contract.FieldToken
            || declaredField.Name != "<" + contract.Property + ">k__BackingField"
            || declaredField.Attributes != FieldAttributes.Private
            || declaredField.Signature!.FieldType.FullName != contractValueType
            || !SignatureComparer.Default.Equals(sourceField.Signature, declaredField.Signature)
            || !SignatureComparer.Default.Equals(declaredField.Signature.FieldType,
                setter ? source.Signature.ParameterTypes[0] : source.Signature.ReturnType))
            return true;

        // A panel backing type must resolve into the same module. The other properties need a
        // corlib float32 or boolean signature.
        bool supportedBacking = contract.Property == "panel"
            ? declaredField.Signature.FieldType.Resolve()?.DeclaringModule == source.DeclaringModule
            : declaredField.Signature.FieldType is CorLibTypeSignature value &&
              value.ElementType == (contract.Property == "playbackSpeed" ? ElementType.R4 : ElementType.Boolean);
        if (!supportedBacking) return true;
        if (!InteropEventDebuggerFields.HasOwner(expectedOwner, owner, imports, resolver))
            return true;

        TypeSignature propertyType = resolver.Resolve(declaredField.Signature.FieldType);
        if (propertyType == null) return true;
        // A panel accessor also needs the raw type and an interface wrapper with a class pointer
        // field in the global context.
        if (contract.Property == "panel" && (
                resolver.ResolveRaw(declaredField.Signature.FieldType, true) == null
                || owner.AssemblyContext.GlobalContext.TryGetTypeByName(
                    "UnityEngine.UIElementsModule", contractValueType)
                        is not { OriginalType.IsInterface: true, ClassPointerFieldRef: not null }))
            return true;

        MethodSignature signature = setter
            ? MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, propertyType)
            : MethodSignature.CreateInstance(propertyType);
        // An existing method with this name and signature means nothing is added. True is still
        // returned, and the rejection stays on the entry.
        if (owner.NewType.Methods.Any(method => method.Name == source.Name
                && SignatureComparer.Default.Equals(method.Signature, signature)))
            return true;

        // The signature starts with only a return type. The setter's value parameter is added
        // next, keeping the source parameter's name and attributes.
        MethodDefinition restored = new(source.Name, source.Attributes, MethodSignature.CreateInstance(signature.ReturnType))
        {
            CilMethodBody = new CilMethodBody()
        };
        if (setter)
            InteropMethodDeclarations.AddParameter(restored, propertyType, source.Parameters[0].Name,
                source.Parameters[0].Definition?.Attributes ?? 0);
        IMethodDescriptor accessor = InteropEventDebuggerFields.ImportAccessor(imports, contract.Accessor);
        CilInstructionCollection body = restored.CilMethodBody!.Instructions;
        // Forwards this, and the value for a setter, to the imported native accessor. Only the
        // panel getter needs a cast from the accessor's return type to the resolved property type.
        body.Add(CilOpCodes.Ldarg_0);
        if (setter) body.Add(CilOpCodes.Ldarg_1);
        body.Add(CilOpCodes.Call, accessor);
        if (contract.Property == "panel" && !setter)
            InteropEventDebuggerFields.EmitOwnedCast(restored.CilMethodBody, imports,
                accessor.Signature!.ReturnType, propertyType);
        body.Add(CilOpCodes.Ret);
        // Added to the new type before GetOrCreateProperty, which looks up and adds the property
        // on the restored method's declaring type.
        owner.NewType.Methods.Add(restored);
        owner.AddRestoredManagedMethod(source, restored);
        PropertyDefinition property = GetOrCreateProperty(source, restored);
        // Getter and setter restorations share one property, since the second call reuses the
        // property the first created.
        if (setter) property.SetMethod = restored;
        else property.GetMethod = restored;
        entry.Set("native-event-debugger-property-adapter", null,
            "Native weak-key state shared with direct field access; reference results retain independent native roots.");
        return true;
    }
}
