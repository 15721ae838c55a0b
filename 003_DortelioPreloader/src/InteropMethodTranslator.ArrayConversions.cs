/*
 * Handles the array-related steps of translating a method body onto native wrapper types. It
 * widens values loaded from typed array elements and checks every store of a single-dimensional
 * array value: the value must match exactly, or be a proven upcast of native reference vectors at
 * a local store. It also maps ArraySegment members and constrained calls onto their CLR storage
 * type, and looks for one fixed-pinned array buffer pattern. Results go into `body`, or are
 * recorded in `arrayLocalConversions` and `constrainedValueCalls` keyed by the original
 * instruction; rejected cases go through `Fail` or `FailInstruction` with a reason code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Appends a conversion after a typed element load, so the stack value gets the same narrowing
    /// and sign or zero extension the `ldelem` form implies. For example, `ldelem.u2` becomes
    /// `conv.u2`, which keeps the low 16 bits and zero-extends them.
    /// </summary>
    private void EmitArrayLoadConversion(CilCode code)
    {
        // Codes with no case here, such as `ldelem.ref`, `ldelem.r4`, `ldelem.r8` or the generic
        // `ldelem`, add nothing.
        switch (code)
        {
            case CilCode.Ldelem_I1:
                body.Add(CilOpCodes.Conv_I1);
                break;
            case CilCode.Ldelem_U1:
                body.Add(CilOpCodes.Conv_U1);
                break;
            case CilCode.Ldelem_I2:
                body.Add(CilOpCodes.Conv_I2);
                break;
            case CilCode.Ldelem_U2:
                body.Add(CilOpCodes.Conv_U2);
                break;
            case CilCode.Ldelem_I4:
                body.Add(CilOpCodes.Conv_I4);
                break;
            case CilCode.Ldelem_U4:
                body.Add(CilOpCodes.Conv_U4);
                break;
            case CilCode.Ldelem_I8:
                body.Add(CilOpCodes.Conv_I8);
                break;
            case CilCode.Ldelem_I:
                body.Add(CilOpCodes.Conv_I);
                break;
        }
    }

    /// <summary>
    /// Checks every array-typed slot an instruction writes into. For a call or `newobj`, each
    /// parameter is compared with its argument on the evaluation stack. After that, the
    /// instruction's own store target is compared with the value at the top of the stack.
    /// </summary>
    private bool ValidateArrayAssignment(CilInstruction instruction)
    {
        if (instruction.OpCode.Code is CilCode.Call or CilCode.Callvirt or CilCode.Newobj
            && instruction.Operand is IMethodDescriptor { Signature: { } signature } method)
        {
            IList<TypeSignature> parameters = signature.ParameterTypes;
            // Arguments are pushed left to right, so the last parameter is at depth 0. With three
            // parameters, index 0 is checked at depth 2 and index 2 at depth 0.
            for (int index = 0; index < parameters.Count; index++)
                if (!ValidateArrayAssignment(instruction, parameters[index].InstantiateGenericTypes(GenericContext.FromMethod(method)), parameters.Count - index - 1))
                    return false;
        }

        // Picks the declared type the instruction stores into. For `stind.ref`, the address sits
        // one slot below the value, so the target is the address's base type. A `ret` uses the
        // source method's return type. Any other opcode yields null, and the check below accepts
        // null.
        TypeSignature destination = instruction.OpCode.Code switch
        {
            CilCode.Stloc when instruction.Operand is CilLocalVariable local => local.VariableType,
            CilCode.Starg when instruction.Operand is Parameter parameter => parameter.ParameterType,
            CilCode.Stfld or CilCode.Stsfld when instruction.Operand is IFieldDescriptor field => field.Signature?.FieldType.InstantiateGenericTypes(GenericContext.FromField(field)),
            CilCode.Stobj when instruction.Operand is ITypeDefOrRef type => type.ToTypeSignature(),
            CilCode.Stind_Ref when TryGetStackValue(instruction, 1, out var target) && target.Type is ByReferenceTypeSignature reference => reference.BaseType,
            CilCode.Ret => sourceReturnType,
            _ => null
        };
        return ValidateArrayAssignment(instruction, destination, 0);
    }

    /// <summary>
    /// Only single-dimensional array destinations are checked. The value passes if it is the null
    /// constant, has an identical signature, or is assignable by the managed vector lowering.
    /// </summary>
    private bool ValidateArrayAssignment(CilInstruction instruction, TypeSignature destination, int depth)
    {
        if (destination is not SzArrayTypeSignature)
            return true;

        if (TryGetStackValue(instruction, depth, out StackValue value))
        {
            if (value.IsNull
                || SignatureComparer.Default.Equals(value.Type, destination)
                || InteropManagedVectorLowering.CanAssign(context, value.Type, destination))
                return true;
            // An upcast is allowed only for a value stored straight into a local (`stloc` at depth
            // 0). The rewritten local type is recorded against the instruction instead of relying
            // on CLR array covariance.
            if (instruction.OpCode.Code == CilCode.Stloc
                && depth == 0
                && instruction.Operand is CilLocalVariable
                && TryGetNativeReferenceVectorUpcast(value.Type, destination, out TypeSignature rewrittenDestination))
            {
                arrayLocalConversions.Add(instruction, rewrittenDestination);
                return true;
            }
        }
        // This is also reached when no stack value is known for the slot, so an unproven source
        // type fails rather than passing.
        return Fail("unsupported-array-assignment",
            "Array assignment needs the same proven vector signature or a proven closed native reference-vector upcast at stloc; native generic wrappers cannot use CLR array covariance implicitly.",
            instruction);
    }

    /// <summary>
    /// Succeeds when both element types are closed native reference classes and the destination
    /// element is a strict ancestor of the source element. The walk starts at the source's direct
    /// base. For example, with `Derived : Mid : Base`, converting `Derived[]` to `Base[]` checks
    /// `Mid` first and then matches `Base`.
    /// </summary>
    private bool TryGetNativeReferenceVectorUpcast(TypeSignature source, TypeSignature destination, out TypeSignature rewrittenDestination)
    {
        rewrittenDestination = null;
        if (source is not SzArrayTypeSignature sourceArray || destination is not SzArrayTypeSignature destinationArray
            || !TryGetClosedNativeReferenceElement(sourceArray.BaseType, out TypeDefinition definition)
            || !TryGetClosedNativeReferenceElement(destinationArray.BaseType, out TypeDefinition _))
            return false;
        // The visited set stops the walk on a cyclic base chain. The walk also ends at the first
        // base that is null or not a closed native reference type.
        var visited = new HashSet<TypeDefinition> { definition };
        var base_ = definition.BaseType?.ToTypeSignature();
        // The call reassigns `definition` to the current base, so the next step reads that base's
        // own base type.
        while (TryGetClosedNativeReferenceElement(base_, out definition) && visited.Add(definition))
        {
            if (SignatureComparer.Default.Equals(base_, destinationArray.BaseType))
            {
                // Both array signatures must resolve to the reference-array wrapper. Otherwise the
                // match is dropped and no rewritten type is returned.
                TypeSignature rewrittenSource = resolver.Resolve(sourceArray);
                TypeSignature resolvedDestination = resolver.Resolve(destinationArray);
                if (!IsNativeReferenceVectorWrapper(rewrittenSource) || !IsNativeReferenceVectorWrapper(resolvedDestination))
                    return false;
                rewrittenDestination = resolvedDestination;
                return true;
            }
            base_ = definition.BaseType?.ToTypeSignature();
        }
        return false;
    }

    /// <summary>
    /// Accepts only plain type references or core-library types, excluding `System.String`. The
    /// type must resolve to a non-generic class that is not an interface, and the restoration plan
    /// must report no native-identity rejection. If resolution fails, this returns false with
    /// `definition` null.
    /// </summary>
    private bool TryGetClosedNativeReferenceElement(TypeSignature element, out TypeDefinition definition)
    {
        definition = null;
        if (element is not (TypeDefOrRefSignature or CorLibTypeSignature) || element.FullName == "System.String")
            return false;
        definition = element.Resolve();
        return definition is { IsValueType: false, IsInterface: false }
            && definition.GenericParameters.Count == 0
            && InteropRestorationPlan.For(context).GetNativeIdentityRejection(element) == null;
    }

    /// <summary>
    /// True only for a single-argument generic instance of `Il2CppReferenceArray` whose type
    /// argument passes `IsNativeArrayReference`.
    /// </summary>
    private bool IsNativeReferenceVectorWrapper(TypeSignature type)
    {
        return type is GenericInstanceTypeSignature { TypeArguments.Count: 1 } wrapper
            && SignatureComparer.Default.Equals(wrapper.GenericType, imports.Il2CppReferenceArray.ToTypeDefOrRef())
            && IsNativeArrayReference(wrapper.TypeArguments[0]);
    }

    /// <summary>
    /// Emits a call to `CastReference` instantiated with the rewritten vector type, then stores the
    /// result into the local. The returned instruction is the call, the first of the two emitted.
    /// </summary>
    private CilInstruction EmitArrayLocalConversion(CilLocalVariable local, TypeSignature rewritten)
    {
        IMethodDefOrRef method = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.CastReference)));
        CilInstruction value = body.Add(CilOpCodes.Call, method.MakeGenericInstanceMethod(rewritten));
        body.Add(CilOpCodes.Stloc, local);
        return value;
    }

    /// <summary>
    /// Returns false only when the declaring type has no ArraySegment storage. Otherwise it always
    /// returns true, and `TranslatePublicClrContractMethod` decides the result from whether the
    /// member is on the standard list.
    /// </summary>
    private bool TryTranslateArraySegmentMethod(CilOpCode code, IMethodDescriptor method, out CilInstruction translated)
    {
        translated = null;
        if (!InteropArraySegmentLowering.TryGetStorage(context, method.DeclaringType?.ToTypeSignature(), out _, out Type runtimeType))
            return false;
        translated = TranslatePublicClrContractMethod(
            code,
            method,
            runtimeType,
            IsStandardArraySegmentMember(runtimeType, method),
            "managed-array-segment-method-unavailable");
        return true;
    }

    /// <summary>
    /// Recognises members by name, instance or static form and parameter count only. A null
    /// signature is never standard.
    /// </summary>
    private static bool IsStandardArraySegmentMember(Type runtimeType, IMethodDescriptor method)
    {
        MethodSignature signature = method.Signature;
        if (signature == null)
            return false;
        int count = signature.ParameterTypes.Count;
        string name = method.Name;
        // The enumerator admits only three parameterless instance members: `MoveNext`,
        // `get_Current` and `Dispose`.
        if (runtimeType == typeof(ArraySegment<>.Enumerator))
            return signature.HasThis && count == 0
                && name is "MoveNext"
                    or "get_Current"
                    or nameof(IDisposable.Dispose);

        // Constructors take one or three parameters with an array first, as in `(T[])` and `(T[],
        // int, int)`. `Equals` is accepted only for the overload whose parameter is an
        // `ArraySegment`1` instance, so `Equals(object)` is rejected.
        return name switch
        {
            ".ctor" => signature.HasThis && (count == 1 || count == 3) && signature.ParameterTypes[0] is SzArrayTypeSignature,
            "get_Empty" => !signature.HasThis && count == 0,
            "get_Array" or "get_Count" or "get_Offset" or "GetEnumerator" or "ToArray" or "GetHashCode" => signature.HasThis && count == 0,
            "get_Item" => signature.HasThis && count == 1,
            "set_Item" => signature.HasThis && count == 2,
            "Slice" or "CopyTo" => signature.HasThis && (count == 1 || count == 2),
            "Equals" => signature.HasThis && count == 1 && signature.ParameterTypes[0] is GenericInstanceTypeSignature generic
                && generic.GenericType.FullName == "System.ArraySegment`1",
            "op_Implicit" => !signature.HasThis && count == 1 && signature.ParameterTypes[0] is SzArrayTypeSignature,
            "op_Inequality" or "op_Equality" => !signature.HasThis && count == 2,
            _ => false
        };
    }

    /// <summary>
    /// Handles one special case: a constrained `IDisposable.Dispose` call on the ArraySegment
    /// enumerator. When the receiver type declares `IDisposable` and its address on the stack is
    /// exactly that type, the call is bound directly to the receiver's own `Dispose`. Every other
    /// case goes through the general constrained path.
    /// </summary>
    private bool TryTranslateArraySegmentConstrainedCall(CilInstruction prefix, TypeSignature receiver,
        IMethodDescriptor method, CilInstruction call, out CilInstruction translated)
    {
        translated = null;
        if (!InteropArraySegmentLowering.TryGetStorage(context, receiver, out _, out Type runtimeType))
            return false;
        TypeDefinition receiverDefinition = receiver.Resolve();
        MethodDefinition methodDefinition = method.Resolve();
        // `Dispose` has no parameters, so the receiver address is the value at depth 0 below the
        // prefix.
        if (runtimeType == typeof(ArraySegment<>.Enumerator) && method is not MethodSpecification
            && method.Name == nameof(IDisposable.Dispose) && method.DeclaringType?.FullName == typeof(IDisposable).FullName
            && InteropArraySegmentLowering.HasSourceContract(method.DeclaringType.ToTypeSignature().ToTypeDefOrRef())
            && methodDefinition?.DeclaringType?.IsInterface == true && receiverDefinition != null
            && InteropDelegateContracts.HasStandardConvention(method.Signature) && method.Signature.HasThis
            && method.Signature.GenericParameterCount == 0 && method.Signature.ParameterTypes.Count == 0
            && method.Signature.ReturnType.ElementType == ElementType.Void
            && receiverDefinition.Interfaces.Any(i => i.Interface.FullName == typeof(IDisposable).FullName)
            && TryGetStackValue(prefix, 0, out StackValue self)
            && self.Type is ByReferenceTypeSignature selfReference
            && SignatureComparer.Default.Equals(selfReference.BaseType, receiver))
        {
            MethodDefinition[] implementations = receiverDefinition.Methods
                .Where(method => method.Name == nameof(IDisposable.Dispose) && method.Signature?.HasThis == true
                    && method.Signature.GenericParameterCount == 0 && method.Signature.ParameterTypes.Count == 0
                    && method.Signature.ReturnType.ElementType == ElementType.Void)
                .ToArray();
            // Exactly one matching `Dispose` is required. With zero or several matches the general
            // path is used. On a match, the call is recorded against a member reference on the
            // receiver, and a `nop` takes the prefix's place.
            if (implementations.Length == 1)
            {
                constrainedValueCalls.Add(call, new MemberReference(
                    receiver.ToTypeDefOrRef(), implementations[0].Name, implementations[0].Signature));
                translated = body.Add(CilOpCodes.Nop);
                return true;
            }
        }
        return TranslatePublicClrContractConstrainedCall(prefix, receiver, method, call,
            "managed-array-segment-method-unavailable", out translated);
    }

    /// <summary>
    /// The general constrained path for CLR-contract storage. The receiver address must be exactly
    /// the receiver type; the prefix is then kept on the resolved storage type so the call binds
    /// to its public CLR member. Anything else fails under the given reason.
    /// </summary>
    private bool TranslatePublicClrContractConstrainedCall(CilInstruction prefix, TypeSignature receiver,
        IMethodDescriptor method, CilInstruction call, string reason, out CilInstruction translated)
    {
        // The receiver address lies beneath all arguments, so its depth equals the parameter
        // count. With two parameters, the arguments are at depths 0 and 1 and the address is at
        // depth 2.
        TypeSignature resolvedReceiver = resolver.Resolve(receiver);
        if (resolvedReceiver is null || method is MethodSpecification
            || !InteropDelegateContracts.HasStandardConvention(method.Signature) || method.Signature is not { HasThis: true } signature
            || !TryGetStackValue(prefix, signature.ParameterTypes.Count, out StackValue self)
            || self.Type is not ByReferenceTypeSignature selfReference
            || !SignatureComparer.Default.Equals(selfReference.BaseType, receiver))
        {
            // Rejection still returns true. The emitted failing instruction is the translation, so
            // callers never fall back to another path here.
            translated = FailInstruction(reason, "The constrained receiver does not prove its public CLR contract.");
            return true;
        }
        translated = body.Add(CilOpCodes.Constrained, resolvedReceiver.ToTypeDefOrRef());
        return true;
    }

    /// <summary>
    /// Skipped for methods with exception handlers, constructors, and by-ref, pointer or
    /// function-pointer returns. The hash-based buffer search is tried first, and its result wins.
    /// </summary>
    private void FindFixedArrayBuffer(CilMethodBody original)
    {
        if (original.ExceptionHandlers.Count > 0 || sourceMethod.IsConstructor
            || sourceMethod.Signature.ReturnType is ByReferenceTypeSignature or PointerTypeSignature or FunctionPointerTypeSignature)
            return;

        FixedNativeArrayBuffer result = FindFixedHashArrayBuffer(original);
        if (result != null)
        {
            InitializeFixedArrayBuffer(result);
            return;
        }

        // Without a pinned local of array type there is nothing to find.
        if (!original.LocalVariables.Any(local => local.VariableType is PinnedTypeSignature { BaseType: SzArrayTypeSignature }))
            return;
        IList<CilInstruction> source = original.Instructions;
        // Collects every branch target (`entries`) and every jump that is not to the next
        // instruction (`edges`). The pattern below must not be entered from anywhere but its own
        // first instruction.
        var entries = new HashSet<CilInstruction>(ReferenceEqualityComparer.Instance);
        var edges = new List<(int From, int To)>();
        for (int index = 0; index < source.Count; index++)
        {
            if (source[index].Operand is ICilLabel label)
                AddEdge(index, label);
            else if (source[index].Operand is IReadOnlyList<ICilLabel> labels)
                foreach (ICilLabel target in labels)
                    AddEdge(index, target);
        }
        FixedNativeArrayBuffer found = null;
        // Looks for `ldloc pin; ldc.i4 0; ldelema T; conv.i|conv.u; stloc ptr`, where the pinned
        // array's element and the pointer's base both equal `T`. The loop bounds keep the two
        // instructions on each side of `ldelema` inside the list.
        for (int index = 2; index + 2 < source.Count; index++)
        {
            if (source[index].OpCode.Code != CilCode.Ldelema || source[index].Operand is not ITypeDefOrRef arrayType
                || source[index - 2].OpCode.Code != CilCode.Ldloc
                || source[index - 2].Operand is not CilLocalVariable { VariableType: PinnedTypeSignature { BaseType: SzArrayTypeSignature pinnedArray } } pin
                || source[index - 1].OpCode.Code != CilCode.Ldc_I4 || source[index - 1].Operand is not 0
                || source[index + 1].OpCode.Code is not (CilCode.Conv_I or CilCode.Conv_U)
                || source[index + 2].OpCode.Code != CilCode.Stloc
                || source[index + 2].Operand is not CilLocalVariable { VariableType: PointerTypeSignature pointer } pointerLocal
                || !SignatureComparer.Default.Equals(pinnedArray.BaseType, arrayType.ToTypeSignature())
                || !SignatureComparer.Default.Equals(pinnedArray.BaseType, pointer.BaseType)
                || entries.Contains(source[index - 1]) || entries.Contains(source[index])
                || entries.Contains(source[index + 1]) || entries.Contains(source[index + 2])
                || edges.Any(edge => edge.To >= index - 2 && edge.To <= index + 2))
                continue;
            TypeSignature element = resolver.Resolve(pinnedArray.BaseType);
            TypeSignature owner = resolver.Resolve(pinnedArray);
            GenericParameterSignature unmanagedElement = pinnedArray.BaseType as GenericParameterSignature;
            // A generic element counts only if it is a parameter proven unmanaged. Its owner must
            // then resolve to `Il2CppArrayBase`.
            bool generic = unmanagedElement != null && ProvesUnmanagedBufferElement(unmanagedElement);
            if (owner is not GenericInstanceTypeSignature candidateOwner)
                continue;
            if (generic)
            {
                if (element is not GenericParameterSignature
                    || !SignatureComparer.Default.Equals(candidateOwner.GenericType, imports.Il2CppArrayBase.ToTypeDefOrRef()))
                    continue;
            }
            else
            {
                // A non-generic element must be a value type held in `Il2CppStructArray`.
                // Primitives pass directly; any other struct must map to a source type computed as
                // a blittable struct.
                if (element == null || !element.IsValueType
                    || !SignatureComparer.Default.Equals(candidateOwner.GenericType, imports.Il2CppStructArray.ToTypeDefOrRef()))
                    continue;
                bool primitive = element is CorLibTypeSignature { ElementType: ElementType.Boolean or ElementType.Char
                    or ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or ElementType.I4
                    or ElementType.U4 or ElementType.I8 or ElementType.U8 or ElementType.R4 or ElementType.R8
                    or ElementType.I or ElementType.U };
                if (!primitive && FindMappedSourceOwner(pinnedArray.BaseType)?.ComputedTypeSpecifics
                        != InteropTypeContext.TypeSpecifics.BlittableStruct)
                    continue;
            }
            var candidate = new FixedNativeArrayBuffer
            {
                Producer = source[index],
                PointerConversion = source[index + 1],
                SourcePin = pin,
                OwnerType = owner,
                Element = element,
                GenericElement = generic
            };
            // The pointer stored by the pattern must reach a qualifying call. `callPosition` is
            // that call's index, used to bound the clears below.
            if (!TryFindFixedPointerCall(original, index + 2, pointerLocal, pinnedArray.BaseType, entries,
                candidate, out int callPosition))
                continue;

            // Checks every other use of the pinned local. Loads are always allowed, and stores
            // before the pattern are the pinning itself. A later store is allowed only after the
            // call, only as `ldnull; stloc`, and never as a branch target; it is recorded as a
            // clear. Any other opcode on the local rejects the candidate.
            bool valid = true;
            for (int position = 0; position < source.Count; position++)
            {
                if (!ReferenceEquals(source[position].Operand, pin))
                    continue;
                if (source[position].OpCode.Code != CilCode.Ldloc)
                {
                    if (source[position].OpCode.Code != CilCode.Stloc)
                    {
                        valid = false;
                        break;
                    }
                    if (position < index)
                        continue;
                    // The `position == 0` test keeps `source[position - 1]` inside the list.
                    if (position <= callPosition || position == 0 || source[position - 1].OpCode.Code != CilCode.Ldnull
                        || entries.Contains(source[position]) || edges.Any(edge => edge.To == position))
                    {
                        valid = false;
                        break;
                    }
                    candidate.Clears.Add(source[position]);
                }
            }
            if (!valid)
                continue;
            // A second valid pattern abandons the whole search. A buffer is set up only when
            // exactly one pattern qualifies.
            if (found != null)
                return;
            found = candidate;
        }
        if (found == null)
            return;
        InitializeFixedArrayBuffer(found);

        // Only labels that point at an instruction count. Their target is always marked as an
        // entry, and an edge is kept only for a found target that is not the next instruction.
        void AddEdge(int from, ICilLabel label)
        {
            if (label is not CilInstructionLabel { Instruction: { } instruction })
                return;
            int to = source.IndexOf(instruction);
            if (to >= 0 && to != from + 1)
                edges.Add((from, to));
            entries.Add(instruction);
        }
    }
}
