/*
 * Checks how rectangular (multi-dimensional) array values move on the evaluation stack, and plans
 * a narrow rewrite of span-pinning method bodies for interop translation.
 * ValidateRectangularArrayAssignment inspects calls, stores and returns.
 * ValidateRectangularDestination then either accepts a value, records a target type per
 * instruction and per stack depth through AddRectangularConversion, or fails.
 * EmitRectangularConversions later spills the stack down to the deepest recorded depth and reloads
 * it with cast calls inserted. PlanNativeSpanBorrows matches a fixed lowered CIL shape for three
 * UnityEngine methods with a cursor over the nop-free instructions, and publishes
 * nativeSpanBorrows only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

// Owns per-method stack-shape validation and bounded CIL translation for generated interop calls.
internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns the Fail result when a rectangular array value reaches a call argument, receiver,
    /// store or return that cannot take it, and true for any other instruction. Depth 0 is the top
    /// of the evaluation stack.
    /// </summary>
    private bool ValidateRectangularArrayAssignment(CilInstruction instruction)
    {
        if (instruction.OpCode.Code is CilCode.Callvirt or CilCode.Newobj or CilCode.Call
                && instruction.Operand is IMethodDescriptor method && method.Signature is not null)
        {
            // Arguments are pushed left to right, so the last parameter sits at depth 0. With
            // three parameters, position 0 is checked at depth 2 and position 2 at depth 0, after
            // generic parameters are instantiated from the called method.
            for (int position = 0; position < method.Signature.ParameterTypes.Count; position++)
                if (!ValidateRectangularDestination(instruction,
                        method.Signature.ParameterTypes[position].InstantiateGenericTypes(GenericContext.FromMethod(method)),
                        method.Signature.ParameterTypes.Count - position - 1))
                    return false;
            // For an instance call on an array type, the receiver lies beneath all arguments, at a
            // depth equal to the parameter count. Newobj is excluded because its receiver is not
            // on the stack.
            if (instruction.OpCode.Code != CilCode.Newobj && method.Signature.HasThis
                    && method.DeclaringType?.ToTypeSignature() is ArrayTypeSignature rectangular
                    && !ValidateRectangularDestination(instruction, rectangular, method.Signature.ParameterTypes.Count))
                return false;
            // A Set call on a rectangular array stores its last argument, so the stored value is
            // the one at depth 0.
            if (instruction.OpCode.Code != CilCode.Newobj && method.Signature.HasThis
                    && method.DeclaringType?.ToTypeSignature() is ArrayTypeSignature arrayType
                    && method.Signature.HasThis && method.Name == "Set"
                    && InteropRectangularArraySupport.TryResolve(context, imports, arrayType, out TypeSignature?
                           element, out string? arrayFailure))
            {
                InteropRectangularArraySupport.Wrapper wrapper = InteropRectangularArraySupport.Find(context, element!);
                if (!TryGetStackValue(instruction, 0, out StackValue value))
                    return Fail("unsupported-rectangular-value", "The stored element type is not proven.", instruction);
                // A reference-element array accepts null, a reference element type, or a
                // non-generic array that resolves to a native array reference, and any accepted
                // value gets a depth-0 conversion to the wrapper element. A value-element array
                // instead needs a match under the Stelem rules.
                if (wrapper.IsReferenceElement)
                {
                    if (!value.IsNull && (value.Type is GenericParameterSignature
                            || (!InteropRectangularArraySupport.IsReferenceElement(context, value.Type)
                                && (value.Type is not ArrayBaseTypeSignature || !IsNativeArrayReference(resolver.Resolve(value.Type))))))
                        return Fail("unsupported-rectangular-value", "A reference store needs a concrete native reference or string.", instruction);
                    AddRectangularConversion(instruction, 0, wrapper.Element);
                }
                else if (!ArrayValueMatches(value, arrayType.BaseType, CilCode.Stelem))
                    return Fail("unsupported-rectangular-value", "The stored value does not match the native value element.", instruction);
            }
        }
        // Plain stores and ret consume one value at depth 0, so the destination type comes from
        // the operand. Stind_Ref reads the address beneath the value, at depth 1, and takes its
        // pointee type; ret uses the source method's return type.
        if (instruction.OpCode.Code is CilCode.Stloc or CilCode.Starg
                or CilCode.Stfld or CilCode.Stsfld or CilCode.Stobj or CilCode.Stind_Ref or CilCode.Ret)
        {
            TypeSignature? source = instruction.OpCode.Code switch
            {
                CilCode.Stloc => instruction.Operand is CilLocalVariable local ? local.VariableType : null,
                CilCode.Starg => instruction.Operand is Parameter parameter ? parameter.ParameterType : null,
                CilCode.Stfld or CilCode.Stsfld => instruction.Operand is IFieldDescriptor field
                    ? field.Signature?.FieldType.InstantiateGenericTypes(GenericContext.FromField(field)) : null,
                CilCode.Stobj => instruction.Operand is ITypeDefOrRef type ? type.ToTypeSignature() : null,
                CilCode.Stind_Ref => TryGetStackValue(instruction, 1, out StackValue stored)
                    && stored.Type is ByReferenceTypeSignature reference ? reference.BaseType : null,
                CilCode.Ret => sourceReturnType,
                _ => null,
            };
            return ValidateRectangularDestination(instruction, source, 0);
        }

        return true;
    }

    /// <summary>
    /// Only array-type destinations are checked, so any other or null destination passes. A null
    /// value or one with the same rectangular shape passes unchanged, a convertible shape whose
    /// target resolves gets a recorded conversion, and everything else fails.
    /// </summary>
    private bool ValidateRectangularDestination(CilInstruction instruction, TypeSignature? destination, int depth)
    {
        if (destination is not ArrayTypeSignature)
            return true;
        if (TryGetStackValue(instruction, depth, out StackValue value)
                && (value.IsNull || SameRectangularShape(value.Type, destination)))
            return true;
        if (TryGetStackValue(instruction, depth, out value) && CanConvertRectangularShape(value.Type, destination)
                && InteropRectangularArraySupport.TryResolve(context, imports, (ArrayTypeSignature)destination,
                    out TypeSignature? converted, out string? convertedFailure))
        {
            AddRectangularConversion(instruction, depth, converted!);
            return true;
        }

        return Fail("unsupported-rectangular-assignment",
            "Rectangular assignment requires the same native rank and value element, or checked reference covariance.",
            instruction);
    }

    /// <summary>
    /// Conversions are keyed first by instruction, then by stack depth, and a second record for the
    /// same depth replaces the first. The target is imported into the output module before it is
    /// stored.
    /// </summary>
    private void AddRectangularConversion(CilInstruction instruction, int depth, TypeSignature targetType)
    {
        if (!rectangularConversions.TryGetValue(instruction, out Dictionary<int, TypeSignature>? conversions))
            rectangularConversions.Add(instruction, conversions = []);
        conversions[depth] = imports.Module.DefaultImporter.ImportTypeSignature(targetType);
    }

    /// <summary>
    /// A stack entry below the top can only be reached by popping everything above it, so every
    /// depth from 0 to the largest recorded one is spilled, converted or not. Returns the first
    /// emitted instruction, or the FailInstruction result.
    /// </summary>
    private CilInstruction? EmitRectangularConversions(CilInstruction instruction,
        Dictionary<int, TypeSignature> conversions)
    {
        int maximum = conversions.Keys.Max();
        CilLocalVariable?[] locals = new CilLocalVariable?[maximum + 1];
        for (int depth = 0; depth <= maximum; depth++)
        {
            // Every depth up to the maximum needs a proven stack value that is neither
            // by-reference nor pointer, because each non-null one is moved into a local from
            // AddArrayLocal.
            if (!TryGetStackValue(instruction, depth, out StackValue value)
                    || value.Type is ByReferenceTypeSignature || value.Type is PointerTypeSignature)
                return FailInstruction("unsupported-rectangular-conversion-stack",
                    "Covariance conversion cannot spill an unproven stack value or native alias.");
            // Null values get no local: they are dropped with pop and recreated with ldnull, so
            // their type never has to be resolved.
            if (!value.IsNull)
            {
                TypeSignature? type = resolver.Resolve(value.Type);
                if (type == null)
                    return FailInstruction("unsupported-rectangular-conversion-stack",
                        "The conversion stack type is unavailable.");
                locals[depth] = AddArrayLocal(type);
            }
        }

        CilInstruction? first = null;
        for (int depth = 0; depth <= maximum; depth++)
        {
            // Spilling runs from depth 0 upward, so the top value is stored first.
            CilInstruction popped = locals[depth] == null ? body.Add(CilOpCodes.Pop)
                : body.Add(CilOpCodes.Stloc, locals[depth]!);
            if (first == null)
                first = popped;
        }
        // Reloading runs from the deepest value back to depth 0, which restores the original
        // order. With maximum 1 and stack [a, b], the sequence is stloc b, stloc a, ldloc a, ldloc
        // b. A depth with a recorded conversion gets a CastReference call instantiated with its
        // target type.
        for (int depth = maximum; depth >= 0; depth--)
        {
            if (locals[depth] == null)
                body.Add(CilOpCodes.Ldnull);
            else
                body.Add(CilOpCodes.Ldloc, locals[depth]!);
            if (conversions.TryGetValue(depth, out TypeSignature? converted))
            {
                IMethodDefOrRef helper = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                    typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.CastReference))!);
                body.Add(CilOpCodes.Call, helper.MakeGenericInstanceMethod(converted));
            }
        }

        return first;
    }

    /// <summary>
    /// Only three source methods are handled. Any other method, or one whose first parameter is not
    /// ReadOnlySpan`1, returns true with no plan. From the guard block on, every rejection returns
    /// through Pass and nativeSpanBorrows stays unset.
    /// </summary>
    private bool PlanNativeSpanBorrows(CilMethodBody original)
    {
        // Resources and Gizmos both apply the same source guards, but recognize different lowered shapes.
        bool resources = sourceMethod.DeclaringType!.FullName == "UnityEngine.Resources"
            && sourceMethod.Name == "InstanceIDsToValidArray";
        bool gizmosStrip = sourceMethod.Name == "DrawLineStrip";
        bool gizmos = sourceMethod.DeclaringType!.FullName == "UnityEngine.Gizmos"
            && (gizmosStrip || sourceMethod.Name == "DrawLineList");
        IList<TypeSignature> sourceParameters = sourceMethod.Signature!.ParameterTypes;
        if (!resources && !gizmos)
            return true;
        if (sourceParameters.Count == 0
                || sourceParameters[0] is not GenericInstanceTypeSignature spanSignature
                || spanSignature.GenericType is not { } spanReference || spanReference.FullName != "System.ReadOnlySpan`1")
            return true;
        // Resources and DrawLineStrip need two parameters, and DrawLineStrip's second must be
        // bool; DrawLineList needs one. The method must also be static, non-generic, void, of
        // standard convention, without exception handlers, and from UnityEngine.CoreModule.
        if (sourceMethod.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule" || !sourceMethod.IsStatic
                || sourceMethod.GenericParameters.Count != 0 || !InteropDelegateContracts.HasStandardConvention(sourceMethod.Signature)
                || sourceMethod.Signature.ReturnType.ElementType != ElementType.Void || original.ExceptionHandlers.Count != 0
                || sourceParameters.Count != (resources || gizmosStrip ? 2 : 1)
                || gizmosStrip && sourceParameters[1].ElementType != ElementType.Boolean)
            return Pass();

        // Resources borrows both parameters: position 0 is read-only and position 1 is a writable
        // Span`1. Gizmos borrows only its first parameter. Each span's target parameter must
        // already be that span's native value wrapper.
        NativeSpanBorrow[] borrows = new NativeSpanBorrow[resources ? 2 : 1];
        for (int position = 0; position < borrows.Length; position++)
        {
            bool readOnly = position == 0;
            if (sourceParameters[position] is not GenericInstanceTypeSignature span
                    || !span.IsValueType || span.GenericType.FullName != (readOnly ? "System.ReadOnlySpan`1" : "System.Span`1")
                    || !InteropArraySegmentLowering.HasSourceContract(span.GenericType) || span.TypeArguments.Count != 1
                    || !TryGetNativeValueWrapper(span, out TypeSignature? wrapper)
                    || !SignatureComparer.Default.Equals(TargetParameter(sourceMethod.Parameters[position]).ParameterType, wrapper)
                    || !HasNativeSpanElement(span.TypeArguments[0], resources, readOnly))
                return Pass();
            borrows[position] = new NativeSpanBorrow { Parameter = sourceMethod.Parameters[position],
                SourceType = span, SourceElement = span.TypeArguments[0], Wrapper = wrapper!, ReadOnly = readOnly };
        }

        // Nops are removed so that the match sees consecutive instructions; branch targets are
        // checked against the original list later.
        CilInstruction[] source = [.. original.Instructions.Where(static instruction => instruction.OpCode.Code != CilCode.Nop)];
        // The instruction just before the first GetPinnableReference call starts the pinning
        // sequence. If no such call exists, FindIndex gives -1, so lowered becomes -2 and the
        // method is rejected. The stack must be empty at that point.
        int lowered = Array.FindIndex(source, instruction => instruction.OpCode.Code == CilCode.Call
            && instruction.Operand is IMethodDescriptor { Name: "GetPinnableReference" }) - 1;
        if (lowered < 0 || !inputStacks.TryGetValue(source[lowered], out List<StackValue>? loweredStack)
                || loweredStack?.Count != 0)
            return Pass();
        // Reject every borrow before publishing a plan.
        int cursor = lowered;
        HashSet<CilLocalVariable> seenPins = [];
        // For each borrow, in parameter order, the match is ldarga, the span getter call, stloc
        // into a pinned byref of the source element, ldloc of that pin, conv.u, and stloc into a
        // pointer local of the same element. seenPins keeps every pin and pointer local distinct
        // across borrows.
        foreach (NativeSpanBorrow borrow in borrows)
        {
            if (!Operand(CilCode.Ldarga, borrow.Parameter) || cursor >= source.Length
                    || source[cursor].OpCode.Code != CilCode.Call
                    || source[cursor].Operand is not IMethodDescriptor getterCandidate
                    || !BindNativeSpanGetter(getterCandidate, borrow))
                return Pass();
            borrow.Instruction = source[cursor++];
            if (cursor >= source.Length || source[cursor].Operand is not CilLocalVariable
                {
                    VariableType: PinnedTypeSignature { BaseType: ByReferenceTypeSignature reference }
                } pin || !SignatureComparer.Default.Equals(reference.BaseType, borrow.SourceElement)
                || !seenPins.Add(pin) || !Operand(CilCode.Stloc, pin) || !Operand(CilCode.Ldloc, pin)
                || !Operand(CilCode.Conv_U) || cursor >= source.Length
                || source[cursor].Operand is not CilLocalVariable { VariableType: PointerTypeSignature address } pointer
                || !SignatureComparer.Default.Equals(address.BaseType, borrow.SourceElement)
                || !seenPins.Add(pointer) || !Operand(CilCode.Stloc, pointer))
                return Pass();
            borrow.Pin = pin;
            borrow.Pointer = pointer;
        }
        // Each pointer is then loaded in borrow order. For Resources it is followed by a call
        // accepted by IsSpanPointerConversion, and PointerArgument matches whatever else belongs
        // to that argument.
        foreach (NativeSpanBorrow borrow in borrows)
        {
            if (!Operand(CilCode.Ldloc, borrow.Pointer!))
                return Pass();
            if (resources)
            {
                if (cursor >= source.Length || source[cursor].Operand is not IMethodDescriptor conversion
                        || !IsSpanPointerConversion(conversion) || !Operand(CilCode.Call))
                    return Pass();
            }
            if (!PointerArgument(borrow))
                return Pass();
        }
        // DrawLineStrip passes its bool parameter after the pointers. The call matched next must
        // be one that IsNativeSpanConsumer accepts for these borrows.
        if (gizmosStrip && !Operand(CilCode.Ldarg, sourceMethod.Parameters[1]))
            return Pass();
        if (cursor >= source.Length || source[cursor].Operand is not IMethodDescriptor consumer
            || !IsNativeSpanConsumer(consumer, borrows, resources, gizmosStrip) || !Operand(CilCode.Call))
            return Pass();
        // Unpin from newest to oldest, then require the final ret.
        for (int position = borrows.Length - 1; position >= 0; position--)
            if (!Operand(CilCode.Ldc_I4, 0) || !Operand(CilCode.Conv_U) || !Operand(CilCode.Stloc, borrows[position].Pin!))
                return Pass();
        // Nothing may follow the ret: the cursor must end exactly at the end of the nop-free list.
        if (!Operand(CilCode.Ret) || cursor != source.Length)
            return Pass();
        // Instructions before the pinning sequence may only form the span guards: constants,
        // comparisons, bool scratch locals, length calls on borrowed parameters, forward branches,
        // the guard exception's construction and throw, and a ret on an empty stack. Any other
        // opcode rejects the method.
        for (int position = 0; position < lowered; position++)
        {
            CilInstruction instruction = source[position];
            switch (instruction.OpCode.Code)
            {
                case CilCode.Ldc_I4: case CilCode.And: case CilCode.Ldstr: case CilCode.Throw:
                case CilCode.Ceq: case CilCode.Cgt_Un: break;
                case CilCode.Ldarga:
                    // An ldarga here must name a borrowed parameter and be followed at once by a
                    // call accepted by IsNativeSpanLength. The pre-increment skips that call.
                    NativeSpanBorrow? borrow = borrows.FirstOrDefault(item => item.Parameter == instruction.Operand);
                    if (borrow == null || position + 1 >= lowered || source[position + 1].OpCode.Code != CilCode.Call
                        || source[++position].Operand is not IMethodDescriptor length || !IsNativeSpanLength(length, borrow))
                        return Pass();
                    break;
                case CilCode.Ldloc: case CilCode.Stloc:
                    if (instruction.Operand is not CilLocalVariable scratch || scratch.VariableType.ElementType != ElementType.Boolean)
                        return Pass();
                    break;
                case CilCode.Br: case CilCode.Brfalse:
                    // Accept only a forward jump that lands before the pin or on the final return.
                    if (instruction.Operand is not CilInstructionLabel label || label.Instruction == null)
                        return Pass();
                    // The label is found in the original list, which still holds nops, and then
                    // moved past them. Landing on source[lowered] itself is allowed, a later
                    // target must be the final ret, and a target at or before the branch is
                    // rejected.
                    int target = original.Instructions.IndexOf(label.Instruction);
                    if (target < 0)
                        return Pass();
                    while (target < original.Instructions.Count && original.Instructions[target].OpCode.Code == CilCode.Nop)
                        target++;
                    if (target >= original.Instructions.Count || target <= original.Instructions.IndexOf(instruction)
                        || target > original.Instructions.IndexOf(source[lowered])
                            && !ReferenceEquals(original.Instructions[target], source[^1]))
                        return Pass();
                    break;
                case CilCode.Newobj:
                    if (instruction.Operand is not IMethodDescriptor guard || !IsSpanGuardException(guard))
                        return Pass();
                    break;
                case CilCode.Ret:
                    if (inputStacks.TryGetValue(instruction, out List<StackValue>? stack) && stack?.Count == 0)
                        break;
                    return Pass();
                default:
                    return Pass();
            }
        }

        // Roots are created only after every check has passed, so a rejected method gets no extra
        // locals. InitializeLocals makes the new locals start zeroed.
        foreach (NativeSpanBorrow borrow in borrows)
            borrow.Root = AddArrayLocal(borrow.Wrapper);
        target.CilMethodBody!.InitializeLocals = true;
        nativeSpanBorrows = borrows;
        return true;

        // The scanner shares this method's cursor over the nop-free source.
        bool Operand(CilCode code, object? operand = null)
        {
            // The scanner gets a copy of the cursor, and whatever Old leaves there is written
            // back. Each match attempt therefore moves the same cursor that the surrounding checks
            // index directly.
            LinearScanner e = new() { source = source, cursor = cursor };
            bool matched = Old(code, operand, ref e);
            cursor = e.cursor;
            return matched;
        }

        bool PointerArgument(NativeSpanBorrow borrow)
        {
            // Uses the same cursor hand-off as Operand, with the borrow passed to Old instead of
            // an opcode.
            LinearScanner e = new() { source = source, cursor = cursor };
            bool matched = Old(borrow, ref e);
            cursor = e.cursor;
            return matched;
        }

        bool Pass()
        {
            // Pass hands Old a default scanner, with no source and cursor zero, and returns
            // whatever Old returns.
            LinearScanner e = default;
            return Old(ref e);
        }
    }

    /// <summary>
    /// Returns true only when the source element resolves to a blittable target with no native
    /// identity rejection and fits one of the two shapes below.
    /// </summary>
    private bool HasNativeSpanElement(TypeSignature source, bool resources, bool readOnly)
    {
        // The target element must be an exact unmanaged mirror; unchanged primitives need their source element too.
        TypeSignature? element = resolver.Resolve(source);
        if (element == null || !IsBlittableAddressValue(source, element)
            || InteropRestorationPlan.For(context).GetNativeIdentityRejection(source) != null)
            return false;
        // Resources needs an int element for the read-only span and a bool element for the
        // writable one, each resolving to the same primitive.
        if (resources)
            return source is CorLibTypeSignature && element is CorLibTypeSignature
                && source.ElementType == (readOnly ? ElementType.I4 : ElementType.Boolean)
                && element.ElementType == source.ElementType;
        // Gizmos accepts only a mapped Vector3 mirror with three float axes at their source offsets.
        InteropTypeContext? owner = FindMappedSourceOwner(source);
        if (source is TypeDefOrRefSignature && source.FullName == "UnityEngine.Vector3"
            && InteropRestoredTypeSupport.GetAssemblyName(source) == "UnityEngine.CoreModule"
            && owner?.OriginalType?.FullName == "UnityEngine.Vector3" && owner.NewType == element.Resolve()
            && owner.NewType.IsExplicitLayout
            && owner.NewType.ClassLayout is null or { ClassSize: 0 or 12, PackingSize: 0 or 4 or 8 }
            && owner.OriginalType.ClassLayout is null or { ClassSize: 0 or 12, PackingSize: 0 or 4 or 8 })
        {
            // Both types need exactly three instance fields without marshal info or RVA data, but
            // names, offsets and float type are checked on the mirror only. Each axis sits at its
            // index times four bytes, so x is at 0, y at 4 and z at 8, which fills the 12-byte
            // class size.
            FieldDefinition[] fields = [.. owner.NewType.Fields.Where(static field => !field.IsStatic)],
                originalFields = [.. owner.OriginalType.Fields.Where(static field => !field.IsStatic)];
            string[] axes = ["x", "y", "z"];
            return fields.Length == 3 && originalFields.Length == 3
                && fields.Concat(originalFields).All(static field => !field.HasFieldMarshal && field.MarshalDescriptor == null && field.FieldRva == null)
                && axes.Select((name, index) => fields.Any(field => field.Name == name && field.FieldOffset == index * 4
                    && field.Signature!.FieldType is CorLibTypeSignature { ElementType: ElementType.R4 })).All(static matches => matches);
        }

        // Any other element type is rejected.
        return false;
    }
}
