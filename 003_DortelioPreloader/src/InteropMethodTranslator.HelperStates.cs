/*
 * Helpers lifted out of larger translation methods, each taking a ref struct that carries the
 * enclosing method's state, so repeated calls share one dictionary, set or cursor. They remap
 * exception-boundary and branch labels into a copied catch body, step back over instructions to
 * find a value's producer, turn label pairs into copy ranges, record try-graph edges, pick one
 * generated comparer method and emit a delegate over it, and match expected CIL shapes in order.
 * Problems are reported through Fail or FailInstruction with a code and a message. The nested
 * classes and records hold what those passes collect about shared catch bodies, fixed native array
 * buffers and native span borrows.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator {
    /// <summary>
    /// A null label succeeds with a null clone. An end label on the original boundary becomes the
    /// copied end. A label on a copied instruction is re-pointed at its copy through e.mapped. Any
    /// other label is outside the copied body, so the clone fails.
    /// </summary>
    private bool TryCloneLabel(ICilLabel? label, bool end, out ICilLabel? cloned, ref CloneBoundary e) {
        cloned = null;
        if (label is null) return true;
        // Only end labels are compared with the original end, so a start label there must still be
        // found in e.mapped.
        if (end && SameExceptionBoundary(label, e.originalEnd)) {
            cloned = e.copiedEnd;
            return true;
        }
        if (label is CilInstructionLabel { Instruction: { } original } && e.mapped.TryGetValue(original, out var copy)) {
            cloned = new CilInstructionLabel(copy);
            return true;
        }
        return Fail("unsupported-shared-native-handler-boundary", "A nested exception boundary is outside its copied body.");
    }

    /// <summary>
    /// Only instruction labels can be cloned. A target inside the copy is re-pointed at its copy.
    /// </summary>
    private bool TryCloneBranchLabel(CilInstruction instruction, ICilLabel label, out ICilLabel? cloned, ref CloneBoundary e) {
        cloned = null;
        if (label is not CilInstructionLabel { Instruction: { } original }) return Fail("unsupported-shared-native-handler-label", "A copied catch contains an unresolved label.");
        // An unmapped leave keeps its original target, because leave may exit to code outside the
        // copy. Any other branch out of the body fails.
        if (e.mapped.TryGetValue(original, out var copy)) cloned = new CilInstructionLabel(copy);
        else if (instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S) cloned = new CilInstructionLabel(original);
        else return Fail("unsupported-shared-native-handler-branch", "A copied catch branches outside its source body.");
        return true;
    }

    /// <summary>
    /// Moves the shared cursor back at least one step, skipping nops. With [ldloc, nop, nop, call]
    /// and cursor 3, the cursor ends at 0 and ldloc is returned. A further call takes it to -1 and
    /// returns null, because cursor state persists in i.
    /// </summary>
    private static CilInstruction? ReferenceProducer(ref ReferenceFlowAnalyzer e, ref Located i) {
        do i.cursor--; while (i.cursor >= 0 && e.code[i.cursor].OpCode.Code == CilCode.Nop);
        return i.cursor < 0 ? null : e.code[i.cursor];
    }

    private static void AddBoundary(ICilLabel? label, ref ReferenceFlowAnalyzer e) {
        // Labels that are not instruction labels add no boundary. The set compares by reference,
        // so distinct but equal-looking instructions are kept apart.
        if (label is CilInstructionLabel { Instruction: { } boundary }) e.boundaries.Add(boundary);
    }

    /// <summary>
    /// Both labels must resolve against the same position map, with the code's end label available
    /// to the lookup. The start must be strictly before the end, so empty or inverted ranges are
    /// rejected and range stays default.
    /// </summary>
    private static bool TryGetCopyRange(ICilLabel from, ICilLabel to, out CatchRange range, ref CopyOrderer e) {
        range = default;
        if (!TryGetCopyPosition(from, e.positions, e.code.EndLabel, out var start)
            || !TryGetCopyPosition(to, e.positions, e.code.EndLabel, out var end)
            || start >= end)
            return false;
        range = new(start, end);
        return true;
    }

    /// <summary>
    /// Records an edge from index from to the target's index in e.source. Non-instruction labels
    /// and targets not found in source are ignored silently. entries deduplicates targets, but
    /// edges can gain repeated pairs.
    /// </summary>
    private static void AddTry(int from, ICilLabel label, ref TryGraph e) {
        if (label is not CilInstructionLabel { Instruction: { } target }) return;
        int destination = e.source.IndexOf(target);
        if (destination < 0) return;
        e.entries.Add(target);
        e.edges.Add((from, destination));
    }

    private bool TryPrepareCollectionReference(out CilInstruction? failure) {
        failure = FailInstruction("managed-collection-receiver", "Collection dispatch requires a proven CLR receiver and the exact source interface contract.");
        return true;
    }

    private bool TryPrepareCollectionReferenceOperation(out CilInstruction? failure) {
        failure = FailInstruction("managed-collection-reference-operation", "This operation would mix an unproven or native reference with CLR collection storage.");
        return true;
    }

    /// <summary>
    /// Filters the native comparer's methods by name, instance-ness, no generic parameters,
    /// standard convention, virtual when instance, a method-info pointer field and a non-empty new
    /// body. It then compares the substituted signature of a reference on comparerType. The result
    /// is non-null only if exactly one candidate matches.
    /// </summary>
    private IMethodDescriptor? SingleGeneratedMethod(string name, bool instance, TypeSignature result, TypeSignature[] parameters, ref ComparerCallContext e) {
        IMethodDescriptor? method = null;
        foreach (var context in e.nativeComparer.Methods) {
            var candidate = context.OriginalMethod;
            if (candidate.Name != name || candidate.Signature is not { } sig || sig.HasThis != instance || candidate.GenericParameters.Count != 0 || !InteropDelegateContracts.HasStandardConvention(candidate.Signature)) continue;
            if (instance && !candidate.IsVirtual || context.NonGenericMethodInfoPointerField is null || context.NewMethod.CilMethodBody?.Instructions.Count is not > 0) continue;
            var candidateSignature = new MemberReference(e.comparerType.ToTypeDefOrRef(), context.NewMethod.Name, context.NewMethod.Signature);
            if (!MatchesSubstitutedCallSignature(candidateSignature, result, parameters)) continue;
            // A second match makes the choice ambiguous, so nothing is returned rather than the
            // first import.
            if (method is not null) return null;
            method = imports.Module.DefaultImporter.ImportMethod(candidateSignature);
        }
        return method;
    }

    private void EmitDelegateFactory(TypeSignature delegateType, IMethodDescriptor targetMethod, ref ComparerCallContext e) {
        // Builds a delegate bound to the comparer local: target object, then the function pointer,
        // then the (object, IntPtr) constructor. Ldftn is used, not ldvirtftn, so the call target
        // is the method given and is not dispatched virtually.
        body.Add(CilOpCodes.Ldloc, e.comparer);
        body.Add(CilOpCodes.Ldftn, targetMethod);
        body.Add(CilOpCodes.Newobj, new MemberReference(delegateType.ToTypeDefOrRef(), ".ctor", MethodSignature.CreateInstance(e.corlib.Void, e.corlib.Object, e.corlib.IntPtr)));
    }

    private CilInstruction UnsupportedNativeComparer(ref ComparerCallContext e) => FailInstruction("managed-dictionary-native-comparer", "The exact native default-comparer wrappers are unavailable. CLR wrapper or pointer equality is not a substitute.");

    private bool Old(CilCode code, object? operand, ref LinearScanner e) {
        // Matches the opcode exactly, with no short-form folding, and checks the operand with
        // Equals only when one is given. The cursor moves only on a match.
        if (e.cursor >= e.source.Length || e.source[e.cursor].OpCode.Code != code || operand is not null && !Equals(e.source[e.cursor].Operand, operand)) return false;
        e.cursor++;
        return true;
    }

    private bool Old(NativeSpanBorrow borrow, ref LinearScanner e) {
        // Expects ldarga of the borrowed parameter, in its long form only, followed by a call
        // whose method passes IsNativeSpanLength. If the later checks fail after ldarga matched,
        // the cursor stays one past it.
        return Old(CilCode.Ldarga, borrow.Parameter, ref e) && e.cursor < e.source.Length && e.source[e.cursor] is { Operand: IMethodDescriptor getter } && IsNativeSpanLength(getter, borrow) && Old(CilCode.Call, null, ref e);
    }

    /// <summary>
    /// Always reports the span contract failure and does not touch the cursor.
    /// </summary>
    private bool Old(ref LinearScanner e) => Fail("native-span-borrow-contract", "The native span requires an exact fixed-reference flow into its synchronous Unity pointer consumer.");

    /// <summary>
    /// Folds only the listed short forms into their long opcode for comparison. For example,
    /// Ldloc_1 gives Ldloc, while Ldloc_3, Ldarg_1 and Ldc_I4_0 come back unchanged.
    /// </summary>
    internal static CilCode OpenCode(CilInstruction instruction) => instruction.OpCode.Code switch {
        CilCode.Ldarg_0 or CilCode.Ldarg_S => CilCode.Ldarg,
        CilCode.Ldc_I4_1 or CilCode.Ldc_I4_S => CilCode.Ldc_I4,
        CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_S => CilCode.Ldloc,
        CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_S => CilCode.Stloc,
        CilCode.Brfalse_S => CilCode.Brfalse,
        CilCode.Br_S => CilCode.Br,
        _ => instruction.OpCode.Code,
    };

    /// <summary>
    /// Each field keeps its first value, so the earliest failing instruction and the earliest
    /// detail survive later rejections. They may come from different calls.
    /// </summary>
    private void reject(CilInstruction instruction, string detail, ref ReferenceFailureState e) {
        if (referenceFailure is null) referenceFailure = instruction;
        if (referenceFailureDetail is null) referenceFailureDetail = detail;
    }

    /// <summary>
    /// Source clauses, catch types, entry type and source children are fixed at construction.
    /// Handlers, Children and Payload start null and are filled in afterwards.
    /// </summary>
    private sealed class SharedCatchBody(List<CilExceptionHandler> clauses, List<TypeSignature> catchTypes, TypeSignature entryType, List<CilExceptionHandler> children) {
        internal readonly List<CilExceptionHandler> Clauses = clauses;
        internal readonly List<TypeSignature> CatchTypes = catchTypes;
        internal readonly TypeSignature EntryType = entryType;
        internal readonly List<CilExceptionHandler> SourceChildren = children;
        internal List<CilExceptionHandler>? Handlers;
        internal List<CilExceptionHandler>? Children;
        internal List<CilInstruction>? Payload;
    }

    /// <summary>
    /// Half-open interval [Start, End). Using (2,5), position 5 is not contained, and (5,8) does
    /// not overlap it.
    /// </summary>
    private readonly record struct CatchRange(int Start, int End) {
        internal bool Contains(int position) => position >= this.Start && position < this.End;
        internal bool Contains(CatchRange other) => other.Start >= this.Start && other.End <= this.End;
        internal bool Overlaps(CatchRange other) => this.Start < other.End && other.Start < this.End;
    }

    /// <summary>
    /// A clause may cover several regions. With no regions it fits every parent and overlaps
    /// nothing.
    /// </summary>
    private sealed class CatchCopyClause(CilExceptionHandler handler, int index, CatchRange[] regions) {
        internal readonly CilExceptionHandler Handler = handler;
        internal readonly int Index = index;
        internal readonly CatchRange[] Regions = regions;
        internal bool Fits(CatchRange parent) {
            foreach (var x in Regions) if (!parent.Contains(x)) return false;
            return true;
        }
        internal bool Overlaps(CatchRange other) {
            foreach (var x in Regions) if (x.Overlaps(other)) return true;
            return false;
        }
    }

    private sealed record ArrayInitializer(TypeSignature Element, ElementType Storage, int Width, byte[] Data);

    /// <summary>
    /// Working state for a fixed native array rewrite. Each field stays null until the matching
    /// instruction or local is found or created.
    /// </summary>
    private sealed class FixedNativeArrayBuffer {
        internal CilInstruction? Producer;
        internal CilInstruction? PointerConversion;
        internal CilLocalVariable? SourcePin;
        internal TypeSignature? OwnerType;
        internal TypeSignature? Element;
        internal CilInstruction? OutputAddress;
        internal TypeSignature? OutputElement;
        internal CilLocalVariable? OutputPin;
        internal bool GenericElement;
        internal CilInstruction? OffsetLoad;
        internal Parameter? OffsetParameter;
        internal CilLocalVariable? OffsetCount;
        internal CilLocalVariable? Owner;
        internal CilLocalVariable? Index;
        internal CilLocalVariable? Handle;
        internal CilLocalVariable? Data;
        /// <summary>
        /// Reference equality keeps identical-looking instructions apart as separate entries.
        /// </summary>
        internal readonly HashSet<CilInstruction> OffsetOperations = new(ReferenceEqualityComparer.Instance);
        internal readonly HashSet<CilInstruction> Clears = new(ReferenceEqualityComparer.Instance);
    }

    private sealed class NativeSpanBorrow {
        /// <summary>
        /// Old(NativeSpanBorrow, ...) matches ldarga against this parameter.
        /// </summary>
        internal Parameter? Parameter;
        internal TypeSignature? SourceType;
        internal TypeSignature? SourceElement;
        internal TypeSignature? Wrapper;
        internal CilInstruction? Instruction;
        internal InteropMethodContext? Getter;
        internal CilLocalVariable? Pin;
        internal CilLocalVariable? Pointer;
        internal CilLocalVariable? Root;
        internal bool ReadOnly;
    }

    // State of the lifted local functions above, one struct per enclosing method.
    private struct CloneBoundary {
        /// <summary>
        /// Maps each original instruction to its copy. Labels are re-pointed through this map.
        /// </summary>
        internal Dictionary<CilInstruction, CilInstruction> mapped;
        internal ICilLabel originalEnd;
        internal ICilLabel? copiedEnd;
    }

    /// <summary>
    /// Holds the instruction list walked by ReferenceProducer and the boundary instructions
    /// collected by AddBoundary.
    /// </summary>
    private struct ReferenceFlowAnalyzer {
        internal IList<CilInstruction> code;
        internal HashSet<CilInstruction> boundaries;

        internal ReferenceFlowAnalyzer(IList<CilInstruction> code) {
            this.code = code;
            boundaries = new(ReferenceEqualityComparer.Instance);
        }
    }

    private struct Located {
        /// <summary>
        /// Shared between successive ReferenceProducer calls, so each call continues further back.
        /// </summary>
        internal int cursor;
    }

    private struct CopyOrderer {
        internal CilInstructionCollection code;
        internal Dictionary<CilInstruction, int> positions;
    }

    private struct TryGraph {
        internal List<CilInstruction> source;
        internal HashSet<CilInstruction> entries;
        internal List<(int From, int To)> edges;

        internal TryGraph(List<CilInstruction> source) {
            this.source = source;
            entries = new(ReferenceEqualityComparer.Instance);
            edges = new();
        }
    }

    private struct LinearScanner {
        internal CilInstruction[] source;
        /// <summary>
        /// Index of the next instruction to match. It advances only on successful matches.
        /// </summary>
        internal int cursor;
    }

    private struct ComparerCallContext {
        internal CorLibTypeFactory corlib;
        internal CilLocalVariable comparer;
        internal TypeSignature comparerType;
        internal InteropTypeContext nativeComparer;
    }

    private struct ScopedTypeInterpreter {
        internal MethodSpecification? specification;

        internal ScopedTypeInterpreter(MethodSpecification? specification) => this.specification = specification;
    }

    private struct ReferenceFailureState {
    }

    /// <summary>
    /// Without a specification, the address element is read directly. With one, the source must
    /// carry a scoped method argument. A generic parameter succeeds only if resolving it yields the
    /// same generic parameter. element keeps the resolved value even when false is returned.
    /// </summary>
    private bool TryResolveScopedAddressableType(TypeSignature? source, out TypeSignature? element, ref ScopedTypeInterpreter e) {
        element = null;
        if (e.specification is null) return TryGetAddressElement(source, out element);
        if (!HasScopedMethodArgument(source)) return false;
        if (source is not GenericParameterSignature) return TryGetAddressElement(source, out element);
        element = resolver.Resolve(source);
        return element is GenericParameterSignature && SignatureComparer.Default.Equals(element, source);
    }
}
