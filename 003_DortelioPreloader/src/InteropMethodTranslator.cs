/*
 * Copies a method body's exception clauses into the target method. Catches and filters whose
 * caught type resolves to a non-managed exception type become filter clauses, and these convert
 * the thrown object before the source filter or handler runs. CopyExceptionHandlers drives the
 * work: TryResolveCatchType classifies each clause, TryGetNativeHandlerGroup merges clauses that
 * share one handler entry, and LowerNativeFilter or LowerNativeCatch inserts the conversion code.
 * Emitted clauses follow the source clause order. When a native group is not contiguous in the
 * clause table, the source-to-emitted clause map and the wrapper locals are kept in fields. Any
 * unsupported layout ends translation through Fail.
 */
using System;
using System.Collections.Generic;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using CilInstructionCollection = AsmResolver.DotNet.Code.Cil.CilInstructionCollection;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Maps each source clause to the clause emitted for it, compared by reference. It exists only
    /// when recordExceptionBridgeLocals is set, and clauses folded into an adjacent group map to
    /// their group's first emitted clause.
    /// </summary>
    private Dictionary<CilExceptionHandler, CilExceptionHandler> translatedExceptionHandlers;
    /// <summary>
    /// Keyed by the first instruction of a filter wrapper and holding that wrapper's exception and
    /// entry locals, in that order; filled only while recordExceptionBridgeLocals is set.
    /// </summary>
    private Dictionary<CilInstruction, IReadOnlyList<CilLocalVariable>> exceptionBridgeLocals;
    /// <summary>
    /// Raised in CopyExceptionHandlers as soon as one native handler group is not contiguous in the
    /// clause table; nothing shown here clears it.
    /// </summary>
    private bool recordExceptionBridgeLocals;
    /// <summary>
    /// One entry per non-adjacent native group, holding its clauses, their native types, the entry
    /// type and the validated copy labels; Handlers is assigned only after every clause has been
    /// emitted.
    /// </summary>
    private List<SharedCatchBody> sharedCatchBodies;
    private FixedNativeArrayBuffer fixedArrayBuffer;
    private NativeSpanBorrow[] nativeSpanBorrows;
    private readonly MethodDefinition target;
    private readonly InteropTypeContext ownerType;
    private readonly InteropRewriteContext context;
    private readonly InteropRuntimeReferences imports;
    private readonly InteropUnstripTypeResolver resolver;
    private readonly CilInstructionCollection body;
    private CilInstruction currentInstruction;
    private InteropTranslationFailure failure;
    private MethodDefinition sourceMethod;
    private TypeSignature sourceReturnType;
    private TypeSignature sourceObjectType;
    private bool managedCollectionStackMismatch;
    private bool managedReferenceStackMismatch;
    private const string AnimationPlayableName = "UnityEngine.Animations.AnimationScriptPlayable";
    private const string AnimationJobName = "UnityEngine.Animations.IAnimationJob";
    private const string AnimationHandleName = "UnityEngine.Playables.PlayableHandle";
    private const string AnimationGraphName = "UnityEngine.Playables.PlayableGraph";
    private CilInstruction referenceFailure;
    private string referenceFailureDetail;
    private AddressOperation[] scopedParameters;
    private List<ScopedCallDraft> scopedCallDrafts;

    /// <summary>
    /// Puts a wrapper before the translated filter start and a prefix before the translated
    /// handler, so both source blocks receive a converted value instead of the raw thrown object.
    /// Both prefixes are registered in exceptionEntryPrefixes against the source instructions they
    /// precede.
    /// </summary>
    private bool LowerNativeFilter(CilMethodBody original, CilExceptionHandler handler, TypeSignature entryType,
        out ICilLabel filterStart, out ICilLabel handlerStart)
    {
        filterStart = handlerStart = null;
        if (handler.FilterStart is not CilInstructionLabel { Instruction: { } sourceStart }
            || handler.HandlerStart is not CilInstructionLabel { Instruction: { } sourceHandler }
            || !instructions.TryGetValue(sourceStart, out var translatedStart)
            || !instructions.TryGetValue(sourceHandler, out var translatedHandler))
            return Fail("unsupported-exception-boundary",
                "A source filter requires instruction-backed filter and handler entries.", null);
        // The filter must fill the exact span up to the handler. For example, a filter at index 10
        // with its handler at 15 gives end 14, which must be the endfilter.
        int start = original.Instructions.IndexOf(sourceStart), end = original.Instructions.IndexOf(sourceHandler) - 1;
        if (start < 0 || end < start || original.Instructions[end].OpCode.Code != CilCode.Endfilter)
            return Fail("unsupported-exception-filter-layout",
                "A source filter must end immediately before its handler.", sourceStart);
        // Only the final instruction may be endfilter, because every wrapper exit branches to that
        // single translated endfilter.
        for (int i = start; i < end; i++)
            if (original.Instructions[i].OpCode.Code == CilCode.Endfilter)
                return Fail("unsupported-exception-filter-layout",
                    "A source filter requires one terminal endfilter.", original.Instructions[i]);
        // Each source entry can carry only one prefix, so a filter or handler start that already
        // has one is rejected.
        if (exceptionEntryPrefixes.ContainsKey(sourceStart) || exceptionEntryPrefixes.ContainsKey(sourceHandler))
            return Fail("unsupported-shared-native-filter",
                "A source filter cannot share its conversion entry with another clause.", sourceStart);
        // Two new locals carry state from the filter to the handler: exception receives the out
        // value of TryMatchNativeException, and entry holds the converted filter value.
        var exception = new CilLocalVariable(imports.Module.DefaultImporter
            .ImportTypeSignature(typeof(Exception)));
        var entry = new CilLocalVariable(entryType);
        target.CilMethodBody.LocalVariables.Add(exception);
        target.CilMethodBody.LocalVariables.Add(entry);
        var match = ImportExceptionHelper("TryMatchNativeException", entryType);
        var exact = ImportExceptionHelper("GetNativeException", entryType);
        var common = new CilInstructionLabel(instructions[original.Instructions[end]]);
        CilInstruction valid = new(CilOpCodes.Ldloc, exception);
        CilInstruction invalid = new(CilOpCodes.Ldloc, exception);
        // Stack trace with the thrown object on entry: entry is cleared, and the object is
        // duplicated for the match call. A false result pops it and the filter yields 0. A true
        // result with a non-null exception local pops it and the filter yields 1. A true result
        // with a null local passes the object and that null to GetNativeException, and the result
        // is stored in entry and left on the stack for the source filter.
        CilInstruction[] wrapper =
        [
            new(CilOpCodes.Ldnull), new(CilOpCodes.Stloc, entry), new(CilOpCodes.Dup),
            new(CilOpCodes.Ldloca, exception), new(CilOpCodes.Call, match),
            new(CilOpCodes.Brtrue, new CilInstructionLabel(valid)),
            new(CilOpCodes.Pop), new(CilOpCodes.Ldc_I4_0), new(CilOpCodes.Br, common), valid,
            new(CilOpCodes.Brfalse, new CilInstructionLabel(invalid)),
            new(CilOpCodes.Pop), new(CilOpCodes.Ldc_I4_1), new(CilOpCodes.Br, common), invalid,
            new(CilOpCodes.Call, exact), new(CilOpCodes.Dup), new(CilOpCodes.Stloc, entry)
        ];
        // Inserting at the translated start places the wrapper ahead of the source filter code,
        // and the returned label points at the wrapper rather than at that code.
        int insertAt = body.IndexOf(translatedStart);
        foreach (var instruction in wrapper) body.Insert(insertAt++, instruction);
        filterStart = new CilInstructionLabel(wrapper[0]);
        exceptionEntryPrefixes.Add(sourceStart, wrapper[0]);
        if (recordExceptionBridgeLocals)
            (exceptionBridgeLocals ??= new Dictionary<CilInstruction, IReadOnlyList<CilLocalVariable>>(
                    ReferenceEqualityComparer.Instance))
                .Add(wrapper[0], new[] { exception, entry });
        // The handler prefix pushes exception and entry and calls GetNativeFilterException, so the
        // source handler body starts with that call's result on the stack.
        var converted = new CilInstruction(CilOpCodes.Ldloc, exception);
        insertAt = body.IndexOf(translatedHandler);
        body.Insert(insertAt++, converted);
        body.Insert(insertAt++, new CilInstruction(CilOpCodes.Ldloc, entry));
        body.Insert(insertAt, new CilInstruction(CilOpCodes.Call,
            ImportExceptionHelper("GetNativeFilterException", entryType)));
        handlerStart = new CilInstructionLabel(converted);
        exceptionEntryPrefixes.Add(sourceHandler, converted);
        return true;
    }

    /// <summary>
    /// Collects every clause whose handler starts at the same instruction as handler. It reports
    /// whether they sit contiguously in the clause table starting at handler, and picks one entry
    /// type that all their native catch types share.
    /// </summary>
    private bool TryGetNativeHandlerGroup(CilMethodBody original, CilExceptionHandler handler,
        Dictionary<CilExceptionHandler, TypeSignature> nativeTypes,
        out List<CilExceptionHandler> group, out TypeSignature entryType, out bool adjacent)
    {
        group = new List<CilExceptionHandler>();
        entryType = nativeTypes[handler];
        adjacent = true;
        int firstClause = original.ExceptionHandlers.IndexOf(handler);
        foreach (var clause in original.ExceptionHandlers)
            if (SameExceptionBoundary(handler.HandlerStart, clause.HandlerStart))
            {
                // The one exemption is handler itself found first. Every other member must be a
                // typed catch with a native type and the same try start, try end and handler end,
                // so a filter never shares its handler.
                if ((group.Count != 0 || !ReferenceEquals(handler, clause))
                    && (handler.HandlerType != CilExceptionHandlerType.Exception
                        || clause.HandlerType != CilExceptionHandlerType.Exception
                        || nativeTypes[clause] is null || !SameExceptionBoundary(handler.TryStart, clause.TryStart)
                        || !SameExceptionBoundary(handler.TryEnd, clause.TryEnd)
                        || !SameExceptionBoundary(handler.HandlerEnd, clause.HandlerEnd)))
                    return Fail("unsupported-shared-native-handler",
                        "Shared native catches must protect the same try and complete handler range.",
                        (handler.HandlerStart as CilInstructionLabel)?.Instruction);
                // Adjacent stays true only if each member's table index is the first index plus
                // the members already collected. For example, clauses at 3 and 4 are adjacent, but
                // clauses at 3 and 5 are not.
                adjacent &= original.ExceptionHandlers.IndexOf(clause) == firstClause + group.Count;
                group.Add(clause);
            }
        if (group.Count <= 1) return true;
        bool same = true;
        foreach (var clause in group)
            same &= SignatureComparer.Default.Equals(entryType, nativeTypes[clause]);
        // Members with identical native types keep the first clause's type as the entry type, so
        // no common base is needed.
        if (same) return true;
        TypeSignature common = null;
        // Without a discarded value, the common type comes from the handler's first non-nop
        // instruction: a Stloc to a local gives that local's type, a castclass gives its type, and
        // anything else leaves common null and fails below.
        if (DiscardsCaughtException(original, handler))
            common = original.Owner.DeclaringModule.CorLibTypeFactory.Object;
        else if (handler.HandlerStart is CilInstructionLabel { Instruction: { } begin })
        {
            var end = (handler.HandlerEnd as CilInstructionLabel)?.Instruction;
            for (int i = original.Instructions.IndexOf(begin);
                 i >= 0 && i < original.Instructions.Count; i++)
            {
                var instruction = original.Instructions[i];
                if (ReferenceEquals(instruction, end)) break;
                CilLocalVariable local;
                if (instruction.OpCode.Code == CilCode.Nop) continue;
                if (instruction.OpCode.Code == CilCode.Stloc
                    && (local = instruction.Operand as CilLocalVariable) is not null)
                {
                    common = local.VariableType;
                    break;
                }
                if (instruction.OpCode.Code != CilCode.Castclass
                    || instruction.Operand is not ITypeDefOrRef type) break;
                common = type.ToTypeSignature();
                break;
            }
        }
        // The chosen source type is resolved into the native type system, and the result must pass
        // the rejection check and be a base of every member's native type.
        entryType = resolver.Resolve(common);
        if (common is null || entryType is null
            || GetNativeExceptionRejection(common, entryType, true) is not null)
            return Fail("unsupported-shared-native-handler-value",
                "Different native catches require a discarded value or an initial store or cast to a proven common native base.");
        foreach (var clause in group)
            if (!HasExceptionBase(nativeTypes[clause], entryType))
                return Fail("unsupported-shared-native-handler-value",
                    "The shared handler entry type is not a proven base of every native catch type.");
        return true;
    }

    /// <summary>
    /// Two labels count as the same boundary when they are the same object or both point at the
    /// same instruction.
    /// </summary>
    private static bool SameExceptionBoundary(ICilLabel left, ICilLabel right)
    {
        return ReferenceEquals(left, right)
            || left is CilInstructionLabel { Instruction: { } a } && right is CilInstructionLabel { Instruction: { } b }
            && ReferenceEquals(a, b);
    }

    /// <summary>
    /// A body without clauses skips all grouping work, yet LowerExceptionThrows still runs on both
    /// paths.
    /// </summary>
    private bool CopyExceptionHandlers(CilMethodBody original)
    {
        if (original.ExceptionHandlers.Count == 0)
            return LowerExceptionThrows(original);
        var nativeCatchTypes = new Dictionary<CilExceptionHandler, ITypeDefOrRef>();
        var nativeTypes = new Dictionary<CilExceptionHandler, TypeSignature>();
        var sourceFilterEntries = new Dictionary<CilExceptionHandler, (ICilLabel FilterStart, ICilLabel HandlerStart)>();
        var nativeClauses = new HashSet<CilExceptionHandler>();
        var handlerGroups = new List<(List<CilExceptionHandler> Group, TypeSignature EntryType, bool Adjacent)>();
        var groupedClauses = new HashSet<CilExceptionHandler>();
        // Every clause is classified before any grouping. For native clauses the managed type
        // stays null, and for managed and finally clauses the native type stays null.
        foreach (var handler in original.ExceptionHandlers)
            if (!TryResolveCatchType(original, handler, out var exceptionType, out var nativeCatchType))
                return false;
            else
            {
                nativeCatchTypes.Add(handler, exceptionType);
                nativeTypes.Add(handler, nativeCatchType);
            }
        // Each clause with a native type that no earlier group took starts a new group; managed
        // catch, finally and fault clauses are never grouped.
        foreach (var handler in original.ExceptionHandlers)
        {
            if (groupedClauses.Contains(handler) || nativeTypes[handler] is null) continue;
            if (!TryGetNativeHandlerGroup(original, handler, nativeTypes,
                    out var group, out var entryType, out bool adjacent))
                return false;
            handlerGroups.Add((group, entryType, adjacent));
            recordExceptionBridgeLocals |= !adjacent;
            foreach (var clause in group) groupedClauses.Add(clause);
        }
        var discardedHandlerSources = null as Dictionary<CilExceptionHandler, CilExceptionHandler>;
        // For adjacent groups, every member after the first is mapped to the first in
        // discardedHandlerSources, and that map is passed to ValidateHandlerCopyRegion.
        if (recordExceptionBridgeLocals)
        {
            discardedHandlerSources = new Dictionary<CilExceptionHandler, CilExceptionHandler>(
                ReferenceEqualityComparer.Instance);
            foreach (var registration in handlerGroups)
            {
                var group = registration.Group;
                if (registration.Adjacent)
                    for (int i = 1; i < group.Count; i++)
                        discardedHandlerSources.Add(group[i], group[0]);
            }
        }
        for (int groupIndex = 0; groupIndex < handlerGroups.Count; groupIndex++)
        {
            var (group, entryType, adjacent) = handlerGroups[groupIndex];
            var first = group[0];
            List<CilExceptionHandler> labels = null;
            // A non-adjacent group must pass ValidateHandlerCopyRegion over the first clause's
            // handler range, which also yields the labels stored with its shared body.
            if (!adjacent && !ValidateHandlerCopyRegion(original, group, first.HandlerStart,
                    first.HandlerEnd, first.HandlerStart, discardedHandlerSources, true, out labels))
                return false;
            List<TypeSignature> nativeTypesForGroup = group.ConvertAll(clause => nativeTypes[clause]);
            // An adjacent catch group is lowered once with every member's native type. A
            // non-adjacent group passes only the first type, because its other members keep their
            // own emitted clauses.
            if (first.HandlerType == CilExceptionHandlerType.Filter
                ? !LowerNativeFilter(original, first, entryType,
                    out var filterStart, out var filterHandlerStart)
                : !LowerNativeCatch(first, adjacent
                        ? nativeTypesForGroup
                        : new[] { nativeTypesForGroup[0] }, entryType,
                    out filterStart, out filterHandlerStart))
                return false;
            sourceFilterEntries.Add(first, (filterStart, filterHandlerStart));
            // Members after the first in an adjacent group are dropped from the output. In a
            // non-adjacent group they reuse the first member's filter and handler labels.
            for (int i = 1; i < group.Count; i++)
                if (adjacent) nativeClauses.Add(group[i]);
                else sourceFilterEntries.Add(group[i], (filterStart, filterHandlerStart));
            if (!adjacent)
            {
                (sharedCatchBodies ??= new()).Add(new SharedCatchBody(group,
                    nativeTypesForGroup, entryType, labels));
            }
        }
        if (recordExceptionBridgeLocals)
            translatedExceptionHandlers =
                new Dictionary<CilExceptionHandler, CilExceptionHandler>(ReferenceEqualityComparer.Instance);
        // Clauses are emitted in source order. A converted clause becomes a Filter that uses the
        // inserted labels, and its ExceptionType comes from nativeCatchTypes, which is null for
        // native clauses.
        foreach (var source in original.ExceptionHandlers)
        {
            if (nativeClauses.Contains(source)) continue;
            if (!TryCopyBoundary(source.TryStart, original, false, "TryStart", out var tryStart)
                || !TryCopyBoundary(source.TryEnd, original, true, "TryEnd", out var tryEnd)
                || !TryCopyBoundary(source.HandlerStart, original, false, "HandlerStart", out var handlerStart)
                || !TryCopyBoundary(source.HandlerEnd, original, true, "HandlerEnd", out var handlerEnd)
                || !TryCopyBoundary(source.FilterStart, original, false, "FilterStart", out var filterStart))
                return false;
            bool converted = sourceFilterEntries.TryGetValue(source, out var native);
            var destination = new CilExceptionHandler
            {
                HandlerType = converted ? CilExceptionHandlerType.Filter : source.HandlerType,
                TryStart = tryStart, TryEnd = tryEnd,
                HandlerStart = converted ? native.HandlerStart : handlerStart, HandlerEnd = handlerEnd,
                FilterStart = converted ? native.FilterStart : filterStart,
                ExceptionType = nativeCatchTypes[source]
            };
            target.CilMethodBody.ExceptionHandlers.Add(destination);
            translatedExceptionHandlers?.Add(source, destination);
        }
        // Dropped adjacent members are mapped to the clause emitted for their group's first
        // member, so every source clause has a mapping.
        if (translatedExceptionHandlers is not null)
            foreach (var (group, _, adjacent) in handlerGroups)
                if (adjacent)
                    for (int i = 1; i < group.Count; i++)
                        translatedExceptionHandlers.Add(group[i], translatedExceptionHandlers[group[0]]);
        // The emitted clauses are looked up for each shared body only after all clauses exist, in
        // the same order as the body's source clauses.
        if (sharedCatchBodies is not null)
            foreach (var body in sharedCatchBodies)
                body.Handlers = body.Clauses.ConvertAll(clause => translatedExceptionHandlers[clause]);
        return LowerExceptionThrows(original);
    }

    /// <summary>
    /// Returns the managed catch type to emit and, separately, the native type to convert. A clause
    /// with a native type gets no managed type here.
    /// </summary>
    private bool TryResolveCatchType(CilMethodBody original, CilExceptionHandler handler,
        out ITypeDefOrRef exceptionType, out TypeSignature nativeCatchType)
    {
        exceptionType = null;
        nativeCatchType = null;
        var pseudoRegionInstruction = (handler.HandlerStart as CilInstructionLabel)?.Instruction;
        // A filter always receives the resolved native form of object as its native type, so
        // CopyExceptionHandlers sends it through LowerNativeFilter.
        if (handler.HandlerType == CilExceptionHandlerType.Filter)
        {
            var originalObject =
                original.Owner.DeclaringModule.CorLibTypeFactory.Object;
            nativeCatchType = resolver.Resolve(originalObject);
            string rejection = GetNativeExceptionRejection(
                originalObject, nativeCatchType, true);
            if (rejection is not null)
                return Fail("unsupported-exception-filter", rejection, pseudoRegionInstruction);
            return true;
        }
        // Finally and fault clauses succeed with both outputs null and are copied unchanged.
        if (handler.HandlerType == CilExceptionHandlerType.Finally
            || handler.HandlerType == CilExceptionHandlerType.Fault)
            return true;
        if (handler.HandlerType != CilExceptionHandlerType.Exception || handler.ExceptionType is null)
            return Fail("unsupported-exception-handler", "The exception handler has no supported catch type.",
                pseudoRegionInstruction, handler.ExceptionType);
        var sourceType = handler.ExceptionType.ToTypeSignature();
        var sourceCorLib = sourceType as CorLibTypeSignature;
        bool objectCatch = sourceCorLib?.ElementType == ElementType.Object;
        bool systemException = sourceType.FullName == "System.Exception"
            && InteropRestoredTypeSupport.GetAssemblyName(sourceType) == "mscorlib";
        // A catch of object or mscorlib System.Exception whose value the handler discards becomes
        // a plain managed catch of the target module's object or Exception.
        if ((objectCatch || systemException) && DiscardsCaughtException(original, handler))
        {
            exceptionType = objectCatch
                ? imports.Module.CorLibTypeFactory.Object.ToTypeDefOrRef()
                : imports.Module.DefaultImporter.ImportType(typeof(Exception));
            return true;
        }
        var nativeSource = resolver.Resolve(sourceType);
        var managedExceptionBase = imports.Module.DefaultImporter
            .ImportTypeSignature(typeof(Exception));
        // A resolved type that has managed Exception as a base stays a managed typed catch, with
        // no conversion.
        if (HasExceptionBase(nativeSource, managedExceptionBase))
        {
            exceptionType = nativeSource.ToTypeDefOrRef();
            return true;
        }
        // Any other type must pass the rejection check and then becomes the native catch type,
        // leaving exceptionType null.
        var backingRejection = GetNativeExceptionRejection(sourceType, nativeSource, objectCatch);
        if (backingRejection is not null)
            return Fail("unsupported-typed-catch", backingRejection, pseudoRegionInstruction,
                handler.ExceptionType);
        nativeCatchType = nativeSource;
        return true;
    }

}
