/*
 * Rewrites the exception handling of a translated method body so that it can catch and throw
 * native exception objects as well as managed exceptions. A catch of a native type becomes a
 * filter clause: the filter matches the caught object against each catch type and stores the match
 * in a new local, and the handler entry converts that local to the entry type before the original
 * handler code runs. A throw of a value that does not derive from System.Exception is rewritten
 * into a wrapping call followed by a throw, after checks that the type has a native exception
 * identity. Several clauses that share one handler body get their own filter and a copy of that
 * body, inserted after the shared body. The members share the original-to-translated
 * `instructions` map, the `exceptionEntryPrefixes` map of handler entries to their inserted
 * prefixes, and the `exceptionBridgeLocals` record of filter locals; `CompleteSharedCatchBodies`
 * stops that recording before it creates its own prefixes.
 */
namespace Dortelio.Preloader;

using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Memory;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Inserts a filter-and-conversion prefix in front of the translated handler entry and returns
    /// its filter start and handler start through the out labels. Returns false through Fail when
    /// the handler entry is not an instruction label with a translation, or when another clause has
    /// already put a prefix at the same entry.
    /// </summary>
    private bool LowerNativeCatch(
        CilExceptionHandler handler,
        IReadOnlyList<TypeSignature> catchTypes,
        TypeSignature entryType,
        out ICilLabel filterStart,
        out ICilLabel handlerStart)
    {
        // The out labels are assigned placeholders first because every failing path must assign
        // them before returning.
        filterStart = handlerStart = null!;

        if (handler.HandlerStart is not CilInstructionLabel { Instruction: { } entry }
            || !instructions.TryGetValue(entry, out var marshal))
        {
            return Fail(
                "unsupported-exception-boundary",
                "A native catch requires an instruction-backed handler entry.");
        }

        // Each original entry may carry only one prefix, since `TryCopyBoundary` redirects that
        // entry to the single instruction stored in `exceptionEntryPrefixes`.
        if (exceptionEntryPrefixes.ContainsKey(entry))
        {
            return Fail(
                "unsupported-shared-native-handler",
                "A native handler cannot share another clause's filter conversion entry.",
                entry);
        }

        // The prefix goes directly before the translated entry (`marshal`), so the conversion at
        // the end of the prefix falls through into the original handler code.
        var prefix = CreateNativeCatchPrefix(catchTypes, entryType, out filterStart, out handlerStart);
        var index = body.IndexOf(marshal);
        foreach (var instruction in prefix)
            body.Insert(index++, instruction);

        // Recording `prefix[0]` lets `TryCopyBoundary` point this clause's boundaries at the
        // filter start instead of at the old handler entry.
        exceptionEntryPrefixes.Add(entry, prefix[0]);
        return true;
    }

    /// <summary>
    /// Builds the instruction list for a filter clause and its handler entry. The filter expects
    /// the caught object on the stack and leaves 1 or 0 for endfilter. The handler part loads the
    /// matched value from a new local and calls GetNativeException instantiated with `entryType`.
    /// `filterStart` labels the first instruction and `handlerStart` labels the `ldloc` that
    /// follows the filter's endfilter.
    /// </summary>
    private List<CilInstruction> CreateNativeCatchPrefix(
        IReadOnlyList<TypeSignature> catchTypes,
        TypeSignature entryType,
        out ICilLabel filterStart,
        out ICilLabel handlerStart)
    {
        // Each call adds a fresh local of type Exception to the target body. The filter writes the
        // matched value into it and the handler reads it back.
        var pointer = new CilLocalVariable(imports.Module.DefaultImporter.ImportTypeSignature(typeof(Exception)));
        target.CilMethodBody!.LocalVariables.Add(pointer);
        var marshal = ImportExceptionHelper(nameof(InteropExceptionSupport.GetNativeException), entryType);
        var prefix = new List<CilInstruction>();

        CilInstruction matched;
        // With one catch type, the helper's result goes straight to endfilter. The helper takes
        // the caught object and the address of the local.
        if (catchTypes.Count == 1)
        {
            prefix.Add(new CilInstruction(CilOpCodes.Ldloca, pointer));
            prefix.Add(new CilInstruction(
                CilOpCodes.Call,
                ImportExceptionHelper(
                    nameof(InteropExceptionSupport.TryMatchNativeException),
                    catchTypes[0])));
            prefix.Add(new CilInstruction(CilOpCodes.Endfilter));
        }
        else
        {
            // `takeMatch` and `selectFilter` are created before the loop so that each type test
            // can branch forward to them.
            var takeMatch = new CilInstruction(CilOpCodes.Pop);
            var selectFilter = new CilInstruction(CilOpCodes.Endfilter);
            foreach (var caught in catchTypes)
            {
                // `dup` keeps a copy of the caught object for the next test. After N failed tests,
                // one copy is still left on the stack.
                prefix.Add(new CilInstruction(CilOpCodes.Dup));
                prefix.Add(new CilInstruction(CilOpCodes.Ldloca, pointer));
                prefix.Add(new CilInstruction(
                    CilOpCodes.Call,
                    ImportExceptionHelper(
                        nameof(InteropExceptionSupport.TryMatchNativeException),
                        caught)));
                // Control reaches `takeMatch` on the first type that matches, so earlier catch
                // types take precedence. For types [A, B], an object that matches B fails the A
                // test, falls through to the B test, and branches to `takeMatch`.
                prefix.Add(new CilInstruction(CilOpCodes.Brtrue, new CilInstructionLabel(takeMatch)));
            }

            // When no type matched, this drops the leftover copy and pushes 0. Both paths reach
            // endfilter with exactly one int32 on the stack.
            prefix.Add(new CilInstruction(CilOpCodes.Pop));
            prefix.Add(new CilInstruction(CilOpCodes.Ldc_I4_0));
            prefix.Add(new CilInstruction(CilOpCodes.Br, new CilInstructionLabel(selectFilter)));
            // On a match, `takeMatch` pops the leftover copy before pushing 1.
            prefix.Add(takeMatch);
            prefix.Add(new CilInstruction(CilOpCodes.Ldc_I4_1));
            prefix.Add(selectFilter);
        }

        // The handler region begins at this `ldloc`, which follows the filter's endfilter. The
        // conversion result is then on the stack when the original handler code starts.
        matched = new CilInstruction(CilOpCodes.Ldloc, pointer);
        prefix.Add(matched);
        prefix.Add(new CilInstruction(CilOpCodes.Call, marshal));
        filterStart = new CilInstructionLabel(prefix[0]);
        handlerStart = new CilInstructionLabel(matched);

        // The mapping from the filter start to its local is kept only while
        // `recordExceptionBridgeLocals` is set. `ValidateCatchLocals` uses it to find the locals
        // that belong to prefixes inside a body that will be copied.
        if (recordExceptionBridgeLocals)
        {
            (exceptionBridgeLocals ??=
                    new Dictionary<CilInstruction, IReadOnlyList<CilLocalVariable>>(ReferenceEqualityComparer.Instance))
                .Add(prefix[0], [pointer]);
        }

        return prefix;
    }

    /// <summary>
    /// Returns true only when the first non-nop instruction of the original handler is `pop`,
    /// meaning the handler discards the caught object at once.
    /// </summary>
    private static bool DiscardsCaughtException(CilMethodBody original, CilExceptionHandler handler)
    {
        // A handler start that is not an instruction label, or that is not found in the original
        // list, counts as not discarding.
        if (handler.HandlerStart is not CilInstructionLabel { Instruction: { } start })
            return false;

        var index = original.Instructions.IndexOf(start);
        if (index < 0)
            return false;

        var handlerEnd = handler.HandlerEnd as CilInstructionLabel;
        // Scanning stops at the handler end. A handler made only of nops therefore yields false,
        // and so does running off the end of the list.
        for (; index < original.Instructions.Count; index++)
        {
            var instruction = original.Instructions[index];
            if (ReferenceEquals(instruction, handlerEnd?.Instruction))
                return false;

            if (instruction.OpCode.Code != CilCode.Nop)
                return instruction.OpCode.Code == CilCode.Pop;
        }

        return false;
    }

    /// <summary>
    /// For each `throw` in the original body whose value does not derive from System.Exception,
    /// checks that the value's type has a native exception identity. It then turns the translated
    /// `throw` into a wrapping call and inserts a new `throw` after it.
    /// </summary>
    private bool LowerExceptionThrows(CilMethodBody original)
    {
        var exception = imports.Module.DefaultImporter.ImportTypeSignature(typeof(Exception));

        foreach (var instruction in original.Instructions)
        {
            if (instruction.OpCode.Code != CilCode.Throw)
                continue;

            // The type on top of the stack must be the same on every path into the `throw`.
            // Otherwise the method fails, because no single wrapper can be chosen.
            if (!TryGetStackValue(instruction, 0, out var thrown))
            {
                return Fail(
                    "unsupported-throw-value",
                    "The thrown value type is not proven on every incoming stack path.",
                    instruction);
            }

            // A `throw` of a null literal is left unchanged.
            if (thrown.IsNull)
                continue;

            var resolved = resolver.Resolve(thrown.Type);
            // Values that already derive from managed System.Exception keep their original
            // `throw`.
            if (!HasExceptionBase(resolved, exception))
            {
                var corLib = thrown.Type as CorLibTypeSignature;
                // A plain `object` thrown value is accepted without the native Exception base
                // check, and it uses the object-wrapping helper.
                var nativeObject = corLib is { ElementType: AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Object };
                var rejection = GetNativeExceptionRejection(thrown.Type, resolved, nativeObject);
                if (rejection is not null)
                    return Fail("unsupported-native-throw", rejection, instruction, thrown.Type);

                // The lookup must still give a `throw`. If an earlier step already rewrote this
                // instruction, rewriting it again would produce a wrong body.
                var lowered = instructions[instruction];
                if (lowered.OpCode.Code != CilCode.Throw)
                {
                    return Fail(
                        "unsupported-throw-lowering",
                        "The translated throw has already been replaced.",
                        instruction);
                }

                // The `throw` instruction object is changed in place rather than replaced, so
                // branch and handler labels that point at it stay valid. The object case calls
                // WrapNativeExceptionObject instantiated with the rewritten mscorlib Exception
                // type; other cases call the non-generic WrapNativeException.
                lowered.OpCode = CilOpCodes.Call;
                lowered.Operand = nativeObject
                    ? ImportExceptionHelper(
                        nameof(InteropExceptionSupport.WrapNativeExceptionObject),
                        context.GetAssemblyByName("mscorlib")
                            .GetTypeByName(typeof(Exception).FullName!).NewType.ToTypeSignature())
                    : imports.Module.DefaultImporter.ImportMethod(
                        typeof(InteropExceptionSupport).GetMethod(nameof(InteropExceptionSupport.WrapNativeException))!);
                // The inserted `throw` follows the wrapping call and throws the value that the
                // call returns.
                body.Insert(body.IndexOf(lowered) + 1, new CilInstruction(CilOpCodes.Throw));
            }
        }

        return true;
    }

    /// <summary>
    /// Maps one clause boundary label from the original body to the translated body. A null source
    /// succeeds with a null copy.
    /// </summary>
    private bool TryCopyBoundary(
        ICilLabel? source,
        CilMethodBody original,
        bool allowEnd,
        string boundary,
        out ICilLabel? copy)
    {
        copy = null;
        if (source is null)
            return true;

        if (source is CilInstructionLabel { Instruction: { } instruction })
        {
            // When `allowEnd` is set and the target instruction has a native-catch prefix, the
            // label goes to that prefix. A boundary at the old handler entry then covers the
            // inserted filter too. Otherwise the label goes to the translated instruction, and the
            // lookup throws if that instruction has no translation.
            copy = new CilInstructionLabel(
                allowEnd && exceptionEntryPrefixes.TryGetValue(instruction, out var prefix)
                    ? prefix
                    : instructions[instruction]);
            return true;
        }

        // The original end label maps to the translated end label only for boundaries that may lie
        // past the last instruction.
        if (allowEnd && ReferenceEquals(source, original.Instructions.EndLabel))
        {
            copy = body.EndLabel;
            return true;
        }

        // The clause number in the message is the count of handlers already in the target, which
        // is the index the clause being built would get.
        return Fail(
            "unsupported-exception-boundary",
            $"Exception handler {target.CilMethodBody!.ExceptionHandlers.Count} {boundary} is not an instruction label"
            + (allowEnd ? " or the source end label." : "."),
            null,
            source.GetType().FullName);
    }

    /// <summary>
    /// Returns null when the pair of source type and rewritten type can stand for a native
    /// exception, and otherwise a rejection message. `catchObject` skips only the check that the
    /// rewritten type derives from the rewritten mscorlib Exception.
    /// </summary>
    private string? GetNativeExceptionRejection(
        TypeSignature? sourceType,
        TypeSignature? rewritten,
        bool catchObject = false)
    {
        if (sourceType is null || rewritten is null)
            return "The exception type could not be resolved.";

        var restoration = InteropRestorationPlan.For(context);
        if (restoration.ContainsManagedOnlyStorage(sourceType))
            return "A managed-only exception type has no native exception identity.";

        var identity = restoration.GetNativeIdentityRejection(sourceType);
        if (identity is not null)
            return identity;

        // The mscorlib Exception mapping must exist with an original type and a class pointer
        // field. Without them, no native exception wrapper is backed by metadata.
        var native = context.TryGetAssemblyByName("mscorlib")?.TryGetTypeByName(typeof(Exception).FullName!);
        if (native?.OriginalType is null || native.ClassPointerFieldRef is null)
        {
            return
                "The exception type or its generic constraints do not prove a metadata-backed native exception wrapper.";
        }

        // A non-generic source type passes this part directly. A generic parameter needs a
        // constraint that passes these checks in turn.
        var parameter = sourceType as GenericParameterSignature;
        var constrained = parameter is null
            || HasNativeExceptionConstraint(parameter, []);

        // All remaining conditions must hold together. The rewritten type must derive from
        // Il2CppObjectBase in every case, and from the rewritten Exception unless `catchObject` is
        // set.
        return constrained
               && (catchObject || HasExceptionBase(rewritten, native.NewType.ToTypeSignature()))
               && HasExceptionBase(rewritten, imports.Il2CppObjectBase)
            ? null
            : "The exception type or its generic constraints do not prove a metadata-backed native exception wrapper.";
    }

    /// <summary>
    /// True when any constraint of the parameter, as declared on `sourceMethod`, is either a native
    /// exception type or another parameter with such a constraint.
    /// </summary>
    private bool HasNativeExceptionConstraint(
        GenericParameterSignature parameter,
        HashSet<(GenericParameterType Owner, int Index)> visited)
    {
        // The set of (owner kind, index) pairs ends cycles. Meeting a parameter a second time
        // returns false, as in `T : U, U : T`.
        if (!visited.Add((parameter.ParameterType, parameter.Index)))
            return false;

        var original = GetExceptionGenericParameter(parameter, sourceMethod);
        if (original is null)
            return false;

        // A single qualifying constraint is enough. Each non-parameter constraint goes through the
        // full rejection check without `catchObject`.
        foreach (var constraint in original.Constraints)
        {
            var constraintType = constraint.Constraint?.ToTypeSignature();
            if (constraintType is GenericParameterSignature next)
            {
                if (HasNativeExceptionConstraint(next, visited))
                    return true;
            }
            else if (constraintType is not null
                     && GetNativeExceptionRejection(constraintType, resolver.Resolve(constraintType)) is null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks the base-type chain of `type`, and the constraints of generic parameters, looking for
    /// a signature equal to `expectedBase`. Value types never match.
    /// </summary>
    private bool HasExceptionBase(TypeSignature? type, TypeSignature expectedBase)
    {
        return Visit(type, new HashSet<TypeDefinition>(), new HashSet<(GenericParameterType Owner, int Index)>());

        bool Visit(TypeSignature? current, HashSet<TypeDefinition> definitions, HashSet<(GenericParameterType Owner, int Index)> parameters)
        {
            if (current is null || current.IsValueType)
                return false;

            if (SignatureComparer.Default.Equals(current, expectedBase))
                return true;

            // Generic parameters are resolved against `target`, not `sourceMethod`, because these
            // signatures belong to the translated method. Any one constraint that reaches the base
            // is enough.
            if (current is GenericParameterSignature parameter)
            {
                if (!parameters.Add((parameter.ParameterType, parameter.Index)))
                    return false;

                var original = GetExceptionGenericParameter(parameter, target);
                if (original is null)
                    return false;

                foreach (var constraint in original.Constraints)
                {
                    if (Visit(constraint.Constraint?.ToTypeSignature(), definitions, parameters))
                        return true;
                }
                return false;
            }

            // Array, pointer, by-ref and other signature kinds stop the walk with false.
            if (current is not TypeDefOrRefSignature and not GenericInstanceTypeSignature)
                return false;

            var definition = current.Resolve();
            if (definition is null || !definitions.Add(definition))
                return false;

            var instance = current as GenericInstanceTypeSignature;
            // The number of type arguments must match the definition's generic parameter count,
            // which is zero for non-generic types. Otherwise the base type could not be
            // instantiated correctly.
            if (definition.GenericParameters.Count != (instance?.TypeArguments.Count ?? 0))
                return false;

            // For `Derived<int> : Base<T>`, the base signature is instantiated to `Base<int>`
            // before the walk goes on.
            var baseType = definition.BaseType?.ToTypeSignature();
            if (baseType is not null && instance is not null)
                baseType = baseType.InstantiateGenericTypes(GenericContext.FromType(instance));

            return Visit(baseType, definitions, parameters);
        }
    }

    /// <summary>
    /// Maps a generic parameter signature to its declaration on the method or on the method's
    /// declaring type. Returns null for a negative or out-of-range index, or for a null method.
    /// </summary>
    private static GenericParameter? GetExceptionGenericParameter(GenericParameterSignature parameter, MethodDefinition? method)
    {
        if (parameter.Index < 0 || method is null)
            return null;

        if (parameter.ParameterType == GenericParameterType.Method)
            return parameter.Index < method.GenericParameters.Count ? method.GenericParameters[parameter.Index] : null;

        return parameter.ParameterType == GenericParameterType.Type
            && method.DeclaringType is not null
            && parameter.Index < method.DeclaringType.GenericParameters.Count
            ? method.DeclaringType.GenericParameters[parameter.Index]
            : null;
    }

    /// <summary>
    /// Imports the named public generic method of InteropExceptionSupport into the target module
    /// and instantiates it with the imported `argument`. The method must exist, or the
    /// null-forgiven lookup fails at the call.
    /// </summary>
    private IMethodDescriptor ImportExceptionHelper(string name, TypeSignature argument)
    {
        return ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                typeof(InteropExceptionSupport).GetMethod(name)!))
            .MakeGenericInstanceMethod(imports.Module.DefaultImporter.ImportTypeSignature(argument));
    }

    /// <summary>
    /// Gives the position of a clause boundary within a copied region. The region's end label maps
    /// to `positions.Count`, one past the last instruction; instruction labels map through
    /// `positions`, and any other label fails.
    /// </summary>
    private static bool TryGetCopyPosition(
        ICilLabel label,
        Dictionary<CilInstruction, int> positions,
        ICilLabel end,
        out int position)
    {
        if (ReferenceEquals(label, end))
        {
            position = positions.Count;
            return true;
        }

        position = -1;
        return label is CilInstructionLabel { Instruction: { } instruction } && positions.TryGetValue(instruction, out position);
    }

    /// <summary>
    /// For every group of clauses that share one handler body, captures that body once and then
    /// gives each clause after the first its own filter prefix and copied body. It returns false as
    /// soon as a validation or copy step fails.
    /// </summary>
    private bool CompleteSharedCatchBodies()
    {
        if (sharedCatchBodies is null)
            return true;

        // First pass: validate the region of the representative handler, and snapshot its nested
        // clauses and instructions while the body is still unchanged.
        foreach (var shared in sharedCatchBodies)
        {
            var representative = shared.Handlers[0];
            var handlerEntry = ((CilInstructionLabel)shared.Clauses[0].HandlerStart).Instruction!;
            var handlerEntryLabel = new CilInstructionLabel(instructions[handlerEntry]);
            // The representative's region, from its filter start to its handler end, is checked to
            // yield the nested clauses emitted inside it.
            if (!ValidateHandlerCopyRegion(
                    target.CilMethodBody!, shared.Handlers, representative.FilterStart,
                    representative.HandlerEnd, handlerEntryLabel, null, false, out var emittedChildren))
                return false;

            // The nested clauses found in the emitted body must be exactly the translations of the
            // source subtree, compared by reference. Otherwise a copy would duplicate clauses that
            // do not belong to this catch, or leave some out.
            var emittedChildrenSet = new HashSet<CilExceptionHandler>(ReferenceEqualityComparer.Instance);
            foreach (var child in shared.SourceChildren!)
                emittedChildrenSet.Add(translatedExceptionHandlers![child]);
            if (!emittedChildrenSet.SetEquals(emittedChildren))
            {
                return Fail(
                    "unsupported-shared-native-handler-lowering",
                    "A copied catch's emitted clauses differ from its source-owned subtree.");
            }

            // The nested clauses are stored as detached copies, so later changes to the live
            // clauses' labels do not alter the template.
            shared.Children = emittedChildren.ConvertAll(SnapshotCatchClause);

            // The payload covers the translated handler entry up to the handler end. If the
            // handler end is the end label, the payload runs to the end of the body.
            var bodyStart = body.IndexOf(handlerEntryLabel.Instruction!);
            var bodyEnd = ReferenceEquals(representative.HandlerEnd, body.EndLabel)
                ? body.Count
                : body.IndexOf(((CilInstructionLabel)representative.HandlerEnd).Instruction!);
            shared.Payload = new List<CilInstruction>(bodyEnd - bodyStart);
            for (var i = bodyStart; i < bodyEnd; i++)
                shared.Payload.Add(body[i]);

            // The payload must be captured before any copy exists, since `ValidateCatchLocals`
            // compares it against the whole current body.
            if (!ValidateCatchLocals(shared.Payload))
                return false;
        }

        // Recording stops here, so prefixes created for the copies below are not added to
        // `exceptionBridgeLocals`.
        recordExceptionBridgeLocals = false;

        // Insert every new native filter after the last offset-dependent lowering step.
        foreach (var shared in sharedCatchBodies)
        {
            // The copies go where the representative's handler ends, so each group's insertion
            // position is fixed before that group's instructions are added.
            var handlerEnd = shared.Handlers[0].HandlerEnd;
            var insertAt = ReferenceEquals(handlerEnd, body.EndLabel)
                ? body.Count
                : body.IndexOf(((CilInstructionLabel)handlerEnd).Instruction!);
            var insert = new List<CilInstruction>();
            var additional = new List<(ICilLabel filter, ICilLabel handlerEntry, List<CilInstruction> prefix)>();

            // Each handler after the first gets a prefix for its own catch type. All handlers in
            // the group share the entry type.
            for (var i = 1; i < shared.Handlers.Count; i++)
            {
                var prefix = CreateNativeCatchPrefix(
                    [shared.CatchTypes[i]],
                    shared.EntryType,
                    out var catchFilter,
                    out var catchEntry);
                additional.Add((catchFilter, catchEntry, prefix));
            }

            // Clauses whose try or handler ends at the old handler end, including the
            // representative, are moved to end at the first new filter. This keeps the inserted
            // copies outside them.
            var first = additional[0];
            foreach (var alias in target.CilMethodBody!.ExceptionHandlers)
            {
                if (SameExceptionBoundary(alias.TryEnd, handlerEnd))
                    alias.TryEnd = first.filter;
                if (SameExceptionBoundary(alias.HandlerEnd, handlerEnd))
                    alias.HandlerEnd = first.filter;
            }

            // For handlers A, B and C, the insertion is [prefix B, body B, prefix C, body C]. B
            // ends at C's filter, and C ends at the old handler end.
            for (var index = 0; index < additional.Count; index++)
            {
                var source = shared.Handlers[index + 1];
                var end = index + 1 < additional.Count ? additional[index + 1].filter : handlerEnd;
                if (!TryCopyCatchBody(shared.Payload!, shared.Children!, handlerEnd, end, out var copiedBody,
                        out var children))
                    return false;

                insert.AddRange(additional[index].prefix);
                insert.AddRange(copiedBody);
                // Each copied nested clause is inserted just before its enclosing clause in the
                // handler list, so inner clauses come before the clause that contains them.
                var sourceIndex = target.CilMethodBody!.ExceptionHandlers.IndexOf(source);
                foreach (var child in children)
                    target.CilMethodBody.ExceptionHandlers.Insert(sourceIndex++, child);
                // The existing clause object is re-pointed at its own filter, entry and end rather
                // than replaced. References to it therefore stay valid.
                source.FilterStart = additional[index].filter;
                source.HandlerStart = additional[index].handlerEntry;
                source.HandlerEnd = end;
            }

            // Instructions are inserted only after all labels for this group are set, and they are
            // inserted in order starting at `insertAt`.
            foreach (var instruction in insert)
                body.Insert(insertAt++, instruction);
        }
        return true;
    }

    /// <summary>
    /// Returns false when a filter local that belongs to a prefix inside `payload` is used by an
    /// instruction outside `payload`. Returns true when nothing was recorded.
    /// </summary>
    private bool ValidateCatchLocals(List<CilInstruction> payload)
    {
        if (exceptionBridgeLocals is null)
            return true;

        // Membership is tested by reference because equal-looking instructions at different places
        // are distinct.
        var copiedInstructions = new HashSet<CilInstruction>(payload, ReferenceEqualityComparer.Instance);
        var generatedLocals = new HashSet<CilLocalVariable>(ReferenceEqualityComparer.Instance);
        foreach (var (instruction, locals) in exceptionBridgeLocals)
        {
            if (!copiedInstructions.Contains(instruction))
                continue;

            foreach (var local in locals)
                generatedLocals.Add(local);
        }

        // Every instruction in the current body is checked, including those before and after the
        // payload.
        foreach (var instruction in body)
        {
            if (instruction.Operand is CilLocalVariable local
                && generatedLocals.Contains(local)
                && !copiedInstructions.Contains(instruction))
            {
                return Fail(
                    "unsupported-shared-native-handler-local",
                    "A nested exception bridge local escapes its copied body.");
            }
        }

        return true;
    }

    /// <summary>
    /// The new clause shares the source's label and type objects, so only the clause's own fields
    /// are independent of the source.
    /// </summary>
    private static CilExceptionHandler SnapshotCatchClause(CilExceptionHandler handler) => new()
    {
        HandlerType = handler.HandlerType, ExceptionType = handler.ExceptionType,
        TryStart = handler.TryStart, TryEnd = handler.TryEnd,
        HandlerStart = handler.HandlerStart, HandlerEnd = handler.HandlerEnd,
        FilterStart = handler.FilterStart,
    };
}
