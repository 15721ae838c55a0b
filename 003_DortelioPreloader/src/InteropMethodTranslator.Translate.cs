/*
 * Copies an original method's CIL body into a target method, remapping locals, parameters, branch
 * labels and operands through an unstrip type resolver, and records the first failure with the
 * source offset, opcode and operand. TranslateMethod gives the target a fresh body and a new
 * translator. Translate snapshots the source instructions, copies locals, tries whole-method
 * rewrites, then runs analysis passes that fill the instruction-keyed tables below. Only then does
 * it translate each instruction in order, patch branch labels, copy exception handlers and finish
 * pending buffers. The tables are keyed by source instruction identity, so a decision made during
 * analysis is found again when that same instruction object is translated.
 */
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Il2CppInterop.Common;
using Il2CppInterop.Common.Attributes;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Per-instruction plans filled by the Find and Plan passes in Translate and read by
    /// TranslateInstruction; reference-equality keys keep two source instructions with equal
    /// contents apart.
    /// </summary>
    private readonly Dictionary<CilInstruction, CilInstruction> exceptionEntryPrefixes =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, ArrayInitializer> arrayInitializers =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<CilInstruction> arrayInitializerCalls = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, TypeSignature> arrayLocalConversions =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, Type> constrainedCollectionCalls =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, CilInstruction> rectangularAddressConsumers =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<CilInstruction> consumedRectangularAddresses =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, Dictionary<int, TypeSignature>> rectangularConversions =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, DelegateFactory> delegateConstructors =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, DelegateFactory> delegatePointers =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, TypeSignature> delegateTargetBoxes =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, (TypeSignature Signature, string Export)> unmanagedDelegateCalls =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, TypeSignature> convertedConstrainedReceivers =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<CilInstruction> constrainedGenericCalls = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, IMethodDescriptor> constrainedValueCalls =
        new();
    /// <summary>
    /// Maps each source local to its resolved copy in the target body, filled in declaration order
    /// so indices match.
    /// </summary>
    private readonly Dictionary<CilLocalVariable, CilLocalVariable> locals = new();
    /// <summary>
    /// Maps each source instruction to the first instruction emitted for it; branch labels and
    /// exception handlers are resolved through this after the main loop.
    /// </summary>
    private readonly Dictionary<CilInstruction, CilInstruction> instructions = new();
    /// <summary>
    /// Pairs each source label with an empty target label; the target is filled only after every
    /// instruction has been translated, so forward branches resolve too.
    /// </summary>
    private readonly List<(CilInstructionLabel Source, CilInstructionLabel Target)> labels = new();
    /// <summary>
    /// Snapshot taken before ExpandMacros, so diagnostics report the original offset, opcode and
    /// operand even after macro expansion changes the opcode.
    /// </summary>
    private readonly Dictionary<CilInstruction, (int Offset, CilOpCode OpCode, object? Operand)> sourceInstructions =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, List<StackValue>> inputStacks = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, NativeJobInstruction> nativeJobInstructions =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, AddressOperation> addressOperations =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, AddressOperation> addressConsumers =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, AddressOperation> referenceProducers =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, ReferenceUse> referenceUses =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<CilInstruction> referencePrefixes = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<CilInstruction, SharedStaticFactory> sharedStaticFactories =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<object?> nativeValueAddressedSlots = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Requires target.CilMethodBody to be set already, because body caches its instruction
    /// collection; TranslateMethod assigns the body before constructing the translator.
    /// </summary>
    private InteropMethodTranslator(
        MethodDefinition target,
        InteropTypeContext type,
        InteropRuntimeReferences imports)
    {
        this.target = target;
        // Syncs the parameter list with the signature so TargetParameter can find parameters by
        // signature index.
        target.Parameters.PullUpdatesFromMethodSignature();
        ownerType = type;
        context = type.AssemblyContext.GlobalContext;
        this.imports = imports;
        resolver = new InteropUnstripTypeResolver(context, imports);
        body = target.CilMethodBody!.Instructions;
    }

    /// <summary>
    /// Returns true with no failure when the original has no body, since there is nothing to
    /// translate.
    /// </summary>
    internal static bool TranslateMethod(
        MethodDefinition original,
        MethodDefinition target,
        InteropTypeContext type,
        InteropRuntimeReferences imports,
        out InteropTranslationFailure? failure)
    {
        failure = null;
        if (original.CilMethodBody is null)
            return true;
        if (IsAnimationScriptPlayableMethod(original))
        {
            // Animation script playable methods must pass contract validation and keep their job
            // constraints on the first target generic parameter before any body is built.
            if (!ValidateAnimationScriptPlayableMethod(
                    original,
                    target,
                    type,
                    new InteropUnstripTypeResolver(type.AssemblyContext.GlobalContext, imports),
                    out _,
                    out var constraintFailure) ||
                !HasAnimationJobConstraints(target.GenericParameters[0]))
            {
                failure = new InteropTranslationFailure(
                    "animation-job-contract",
                    constraintFailure ?? "The target job constraints were not restored.",
                    null,
                    string.Empty,
                    string.Empty);
                return false;
            }
        }
        // Starts from an empty body that carries over only InitializeLocals; locals and
        // instructions are added by Translate.
        target.CilMethodBody = new CilMethodBody
        {
            InitializeLocals = original.CilMethodBody.InitializeLocals
        };
        var translator = new InteropMethodTranslator(target, type, imports);
        var ok = translator.Translate(original.CilMethodBody);
        // Copied even on success, where it stays null.
        failure = translator.failure;
        return ok;
    }
    /// <summary>
    /// Step order matters: analysis must finish before the per-instruction loop, labels can only be
    /// patched after every instruction exists, and handlers are copied after label patching.
    /// </summary>
    private bool Translate(CilMethodBody original)
    {
        sourceMethod = original.Owner;
        foreach (var sourceInstruction in original.Instructions)
        {
            sourceInstructions.Add(
                sourceInstruction,
                (sourceInstruction.Offset, sourceInstruction.OpCode, sourceInstruction.Operand));
        }

        // GetJobData and SetJobData are rebuilt entirely by TranslateAnimationJobData, before
        // locals are copied.
        if (IsAnimationScriptPlayableMethod(sourceMethod) &&
            (string?)sourceMethod.Name is "GetJobData" or "SetJobData")
            return TranslateAnimationJobData();

        foreach (var local in original.LocalVariables)
        {
            // A local that fails validation or resolution stops the whole method; no partial body
            // is kept as a success.
            if (!ValidateManagedGenericUse(local.VariableType)) return false;
            var type = resolver.Resolve(local.VariableType);
            if (type is null)
                return Fail(
                    "unresolved-local-type",
                    $"Could not resolve local variable {locals.Count} type: {FormatDiagnostic(local.VariableType)}",
                    operand: local.VariableType);
            var copy = new CilLocalVariable(type);
            target.CilMethodBody!.LocalVariables.Add(copy);
            locals.Add(local, copy);
        }
        // Expansion turns short forms such as ldloc.0 or br.s into long forms with explicit
        // operands, so the default operand branch below sees locals, parameters and labels as
        // objects.
        original.Instructions.ExpandMacros();
        // Whole-method rewrites; the first one that matches completes the translation and skips
        // the generic path.
        if (TryTranslateProfilerRecorderArray(original)) return true;
        if (TryTranslateJobRun(original)) return true;
        if (TryTranslateJobSchedule(original)) return true;
        if (TryTranslateTransformJobSchedule(original)) return true;
        if (TryTranslateParticleJobSchedule(original)) return true;
        // Sets the managed collection and managed reference mismatch flags checked just below.
        FindArrayOperands(original);
        if (managedCollectionStackMismatch)
            return Fail("managed-collection-stack-join",
                "A stack merge would erase the distinction between CLR collection references and native objects.");
        if (managedReferenceStackMismatch)
            return Fail(
                "managed-reference-stack-join",
                "A stack merge requires a shared managed base without erasing native identity boundaries.");
        if (!PlanNativeSpanBorrows(original))
            return false;
        // Hash buffer methods are also rebuilt whole once a factory is found.
        var genericHashBufferFactory = FindGenericHashBuffer(original);
        if (genericHashBufferFactory is not null)
            return TranslateGenericHashBuffer(original, genericHashBufferFactory);
        var hash128ValueBufferFactory = FindHash128ValueBuffer(original);
        if (hash128ValueBufferFactory is not null)
            return TranslateHash128ValueBuffer(original, hash128ValueBufferFactory);
        // Analysis passes that only fill the tables; their results take effect inside
        // TranslateInstruction.
        FindFixedArrayBuffer(original);
        FindUnmanagedDelegateCalls(original);
        if (!FindDelegateFactories(original)) return false;
        if (!FindNativeJobRegistrations(original)) return false;
        if (!FindSharedStaticFactories(original)) return false;
        FindRectangularArrayOperands(original);
        FindAddressOperations(original);
        FindArrayInitializers(original);
        if (!ValidateNativeValueThisWrites(original))
            return false;
        // Runs before the loop, so anything it emits precedes the first translated instruction.
        CopyNativeValueParameters();
        foreach (var instruction in original.Instructions)
        {
            // Read by FailInstruction so failures raised deep inside translation carry this
            // instruction's offset and opcode.
            currentInstruction = instruction;
            if (!ValidateArrayAssignment(instruction) ||
                !ValidateManagedStorageAssignment(instruction) ||
                !ValidateRectangularArrayAssignment(instruction))
                return false;
            var translated = TranslateInstruction(instruction);
            if (translated is null) return false;
            // Add throws on a duplicate key, so each source instruction is translated exactly
            // once.
            instructions.Add(instruction, translated);
        }
        foreach (var label in labels)
            label.Target.Instruction = instructions[label.Source.Instruction!];
        if (!CopyExceptionHandlers(original)) return false;
        CompleteFixedArrayBuffer();
        CompleteNativeSpanBorrows();
        return CompleteSharedCatchBodies();
    }
    /// <summary>
    /// The Try handlers run in a fixed order and the first to claim the instruction wins, so moving
    /// one changes which rewrite applies to instructions that several handlers recognise.
    /// </summary>
    private CilInstruction? TranslateInstruction(CilInstruction instruction)
    {
        if (TryTranslateNativeSpanBorrow(instruction, out var nativeSpan))
            return nativeSpan;
        if (TryTranslateNativeJobInstruction(instruction, out var nativeJob))
            return nativeJob;
        if (TryTranslateSharedStaticFactory(instruction, out var sharedStaticFactory))
            return sharedStaticFactory;
        if (TryTranslateFixedArrayBuffer(instruction, out var fixedArrayBuffer))
            return fixedArrayBuffer;
        if (TryTranslateUnmanagedDelegateCall(instruction, out var unmanagedDelegateCall))
            return unmanagedDelegateCall;
        if (TryTranslateDelegateInstruction(instruction, out var delegateInstruction))
            return delegateInstruction;
        if (TryTranslateRectangularInstruction(instruction, out var rectangularInstruction))
            return rectangularInstruction;
        if (TryTranslateManagedVectorInstruction(instruction, out var managedVectorInstruction))
            return managedVectorInstruction;
        if (TryTranslateAddressOperation(instruction, out var addressInstruction))
            return addressInstruction;
        if (TryTranslateNativeValueStorage(instruction, out var nativeValueStorage))
            return nativeValueStorage;
        if (TryTranslateManagedCollectionInstruction(instruction, out var managedCollectionInstruction))
            return managedCollectionInstruction;
        if (TryTranslateNativeReferenceIdentity(instruction, out var nativeReferenceIdentity))
            return nativeReferenceIdentity;
        var code = instruction.OpCode;
        if (code.Code == CilCode.Constrained)
            return TranslateConstrainedReference(instruction);
        // Emits a nop instead of nothing so the instruction still maps to a target for branches
        // and handlers.
        if (constrainedGenericCalls.Contains(instruction))
            return body.Add(CilOpCodes.Nop);
        if (constrainedValueCalls.TryGetValue(instruction, out var constrainedValueTarget))
            return TranslateValueAwareMethod(CilOpCodes.Call, constrainedValueTarget);
        if (arrayInitializers.TryGetValue(instruction, out var initializer))
            return EmitArrayInitializer(initializer);
        // Same placeholder rule for calls whose work was folded into an emitted array initializer.
        if (arrayInitializerCalls.Contains(instruction))
            return body.Add(CilOpCodes.Nop);

        var operand = instruction.Operand;
        // Operandless opcodes get their own mapping, including array element access and length.
        if (operand is null) return TranslateOperandless(instruction.OpCode);
        switch (code.OperandType)
        {
            case CilOperandType.InlineField:
                return TranslateField(instruction.OpCode, (IFieldDescriptor)operand);
            case CilOperandType.InlineMethod:
                return TranslateValueAwareMethod(instruction.OpCode, (IMethodDescriptor)operand);
            case CilOperandType.InlineType:
                return TranslateType(instruction.OpCode, (ITypeDefOrRef)operand);
            case CilOperandType.InlineSig:
                return FailInstruction(
                    "unsupported-indirect-signature",
                    "Indirect call signatures are not supported.");
            case CilOperandType.InlineTok:
                return TranslateToken(operand);
            // Each switch target gets its own deferred label, in source order, so case indices are
            // preserved.
            case CilOperandType.InlineSwitch when operand is IReadOnlyList<ICilLabel> switchTargets:
                var targets = new List<ICilLabel>(switchTargets.Count);
                foreach (var switchTarget in switchTargets)
                {
                    if (switchTarget is not CilInstructionLabel sourceTarget)
                        return FailInstruction(
                            "unsupported-switch-label",
                            $"Switch target {targets.Count} is not an instruction label.");
                    targets.Add(CopyBranchLabel(sourceTarget));
                }
                return body.Add(instruction.OpCode, targets);
            default:
                // Strings and primitive constants carry no metadata reference and are copied as
                // they are.
                if (operand is string or AsmResolver.Utf8String || operand.GetType().IsPrimitive)
                {
                    var copy = new CilInstruction(instruction.OpCode, operand);
                    body.Add(copy);
                    return copy;
                }
                if (operand is Parameter sourceParameter)
                    return body.Add(instruction.OpCode, TargetParameter(sourceParameter));
                // A local access may be replaced by a conversion planned during array analysis;
                // otherwise it is redirected to the copied local.
                if (operand is CilLocalVariable sourceLocal)
                    return arrayLocalConversions.TryGetValue(instruction, out var converted)
                        ? EmitArrayLocalConversion(locals[sourceLocal], converted)
                        : body.Add(instruction.OpCode, locals[sourceLocal]);
                if (operand is CilInstructionLabel sourceLabel)
                    return body.Add(instruction.OpCode, CopyBranchLabel(sourceLabel));
                return FailInstruction(
                    "unsupported-operand",
                    "Unsupported instruction operand kind: " + operand.GetType().FullName);
        }
    }

    /// <summary>
    /// Source and target parameters are different objects, so the mapping goes by position in the
    /// method signature.
    /// </summary>
    private Parameter TargetParameter(Parameter source) =>
        target.Parameters.GetBySignatureIndex(source.MethodSignatureIndex);

    /// <summary>
    /// Keeps only the first failure; later calls return false without overwriting it, so the report
    /// names the earliest cause.
    /// </summary>
    private bool Fail(
        string reason,
        string detail,
        CilInstruction? instruction = null,
        object? operand = null)
    {
        if (failure is not null) return false;
        int? offset = null;
        string opCode = string.Empty;
        if (instruction is not null &&
            sourceInstructions.TryGetValue(instruction, out var sourceInstruction))
        {
            offset = sourceInstruction.Offset;
            opCode = FormatDiagnostic(sourceInstruction.OpCode);
            // An explicitly passed operand wins over the instruction's own.
            operand ??= sourceInstruction.Operand;
        }
        failure = new InteropTranslationFailure(
            reason,
            detail,
            offset,
            opCode,
            FormatDiagnostic(operand));
        return false;
    }

    /// <summary>
    /// Returns null so a translation step can return this result directly to signal failure.
    /// </summary>
    private CilInstruction? FailInstruction(string reason, string detail)
    {
        Fail(reason, detail, currentInstruction);
        return null;
    }

    /// <summary>
    /// Any exception from ToString becomes a placeholder, so building a failure report cannot
    /// throw.
    /// </summary>
    private static string FormatDiagnostic(object? value)
    {
        try { return value?.ToString() ?? string.Empty; }
        catch (Exception) { return "<unavailable>"; }
    }

    private CilInstructionLabel CopyBranchLabel(CilInstructionLabel source)
    {
        var copy = new CilInstructionLabel();
        labels.Add((source, copy));
        return copy;
    }
    private CilInstruction? TranslateOperandless(CilOpCode code)
    {
        switch (code.Code)
        {
            case CilCode.Ldlen:
                // ldlen becomes a call to the Il2Cpp array length getter, and conv.u turns its int
                // result into the native unsigned int ldlen would push; the call is returned so
                // branches land on it.
                var length = body.Add(
                    CilOpCodes.Callvirt,
                    imports.Module.DefaultImporter.ImportMethod(imports.Il2CppArrayBase_get_Length.Value));
                body.Add(CilOpCodes.Conv_U);
                return length;
            case CilCode.Conv_Ovf_I_Un:
            case CilCode.Conv_Ovf_U_Un:
            case CilCode.Conv_I:
            case CilCode.Conv_Ovf_I:
            case CilCode.Conv_Ovf_U:
            case CilCode.Conv_U:
                // Every pointer-size conversion must pass the native pointer check before it is
                // copied.
                if (!ValidateNativePointerConversion()) return null;
                return body.Add(code);
            // The translated call may emit extra checks after it, which would break a tail call,
            // so the prefix is refused.
            case CilCode.Tailcall:
                return FailInstruction(
                    "unsupported-tail-contract",
                    "A translated call can require native identity checks and does not preserve a tail-call contract.");
            // Relies on the CilCode ordering: ldelem.i1 through ldelem.ref and stelem.i through
            // stelem.ref are contiguous, while the typed ldelem and stelem have operands and do
            // not arrive here.
            case >= CilCode.Ldelem_I1 and <= CilCode.Ldelem_Ref:
                return TranslateArrayAccess(false, null);
            case >= CilCode.Stelem_I and <= CilCode.Stelem_Ref:
                return TranslateArrayAccess(true, null);
            default:
                // Any other operandless opcode is copied unchanged.
                return body.Add(code);
        }
    }
}
