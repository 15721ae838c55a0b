/*
 * Translates CLR single-dimension array (vector) instructions, and calls on native array storage
 * types, from the source method body into the body being built. Anything the code cannot prove is
 * rejected through Fail or FailInstruction. Vector opcodes first go through
 * TryGetManagedVectorSource, which finds the array type from a newarr operand or from the
 * evaluation stack at an opcode-specific depth. ValidateManagedVectorInstruction then checks them
 * before they are emitted again with an imported element type. Constrained calls on native storage
 * are bound to one exact implementation, recorded in constrainedValueCalls under the call
 * instruction, and the prefix becomes a nop. Each Try method returns false when the instruction is
 * not its concern, and true once it has emitted a translation or a rejection.
 */
namespace Dortelio.Preloader;

using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using GenericParameterAttributes = AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes;
using MethodImplAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Handles prefixes and vector opcodes. Returning false lets other translators try the
    /// instruction. Returning true means this code owns it, even when translated is left null after
    /// a failed validation.
    /// </summary>
    private bool TryTranslateManagedVectorInstruction(
        CilInstruction instruction,
        out CilInstruction? translated)
    {
        translated = null;
        // Prefixes carry Meta flow control. A prefix is claimed only when the run of prefixes it
        // starts ends at an instruction on a managed vector, so prefixes on other instructions
        // fall through untouched.
        if (instruction.OpCode.FlowControl == CilFlowControl.Meta)
        {
            CilInstructionCollection instructions = sourceMethod!.CilMethodBody!.Instructions;
            int prefixIndex   = instructions.IndexOf(instruction);
            int vectorIndex = prefixIndex + 1;
            // Skips every consecutive prefix to reach the instruction they apply to. For example,
            // with readonly. at 5 and ldelema at 6, vectorIndex ends at 6.
            while (vectorIndex < instructions.Count
                && instructions[vectorIndex].OpCode.FlowControl == CilFlowControl.Meta)
            {
                vectorIndex++;
            }
            // Running off the end of the body, or reaching a non-vector instruction, means the
            // prefix belongs to some other translator.
            if (vectorIndex >= instructions.Count
                || !TryGetManagedVectorSource(
                    instructions[vectorIndex],
                    out _,
                    out _))
            {
                return false;
            }
            // Accepts only the exact pair readonly. ldelema, with the prefix directly before the
            // ldelema. A second prefix makes prefixIndex differ from vectorIndex - 1, and that
            // case is rejected. The ldelema is validated here, and again when it is translated
            // itself.
            if (instruction.OpCode.Code != CilCode.Readonly
                || prefixIndex != vectorIndex - 1
                || instructions[vectorIndex].OpCode.Code != CilCode.Ldelema
                || !ValidateManagedVectorInstruction(
                    instructions[vectorIndex],
                    out _))
            {
                translated = FailInstruction(
                    "unsupported-managed-vector-prefix",
                    "Only a single readonly. prefix immediately preceding an exact CLR-vector ldelema is supported.");
                return true;
            }
            // Only the prefix is emitted here; the ldelema that follows is emitted by its own pass
            // through the code below.
            translated = body.Add(CilOpCodes.Readonly);
            return true;
        }
        // Ordinary instructions are claimed only when they act on a proven managed vector.
        if (!TryGetManagedVectorSource(instruction, out _, out _))
        {
            return false;
        }
        // On a failed validation the method returns true with translated still null, so the
        // instruction does not fall through to another translator.
        if (!ValidateManagedVectorInstruction(instruction, out TypeSignature element))
        {
            return true;
        }
        // newarr, ldelema, ldelem and stelem carry a type token, so they get the resolved element
        // type imported into the target module. ldlen and the typed ldelem_X and stelem_X forms
        // keep their opcode alone.
        translated = instruction.OpCode.Code is CilCode.Newarr
            or CilCode.Ldelema
            or CilCode.Ldelem
            or CilCode.Stelem
            ? body.Add(
                instruction.OpCode,
                imports.Module.DefaultImporter.ImportTypeSignature(element).ToTypeDefOrRef())
            : body.Add(instruction.OpCode);
        return true;
    }

    /// <summary>
    /// Reports the vector type an instruction works on and its element type. newarr builds the
    /// vector from its element operand, for example Int32 to Int32[]. Other opcodes read the type
    /// of the stack value at the depth ManagedVectorOperandDepth gives.
    /// InteropManagedVectorLowering decides whether the vector counts as managed.
    /// </summary>
    private bool TryGetManagedVectorSource(
        CilInstruction instruction,
        out TypeSignature sourceVector,
        out TypeSignature? sourceElement)
    {
        sourceElement = null;
        if (instruction.OpCode.Code == CilCode.Newarr)
        {
            if (instruction.Operand is not ITypeDefOrRef elementType)
            {
                // No element type token means there is no vector to report; the null-forgiving
                // assignment only satisfies the out parameter.
                sourceVector = null!;
                return false;
            }
            sourceVector = elementType.ToTypeSignature().MakeSzArrayType();
        }
        else
        {
            int depth = ManagedVectorOperandDepth(instruction.OpCode.Code);
            // A negative depth marks opcodes that have no array operand, so they are never treated
            // as vector instructions.
            if (depth.CompareTo(0) < 0
                || !TryGetStackValue(instruction, depth, out StackValue source))
            {
                sourceVector = null!;
                return false;
            }
            sourceVector = source.Type;
        }
        return InteropManagedVectorLowering.TryGetElement(
            context,
            sourceVector,
            out sourceElement);
    }

    /// <summary>
    /// Gives how far below the top of the stack the array reference sits, with 0 as the top. ldlen
    /// takes only the array, so its depth is 0. ldelem takes array then index, so the array is 1
    /// deep. stelem takes array, index and value, so the array is 2 deep. Every other opcode gives
    /// -1, newarr included, which has its own path.
    /// </summary>
    private static int ManagedVectorOperandDepth(CilCode code) => code switch
    {
        CilCode.Ldlen => 0,
        CilCode.Ldelema
        or CilCode.Ldelem
        or CilCode.Ldelem_I
        or CilCode.Ldelem_Ref
        or CilCode.Ldelem_I1
        or CilCode.Ldelem_I2
        or CilCode.Ldelem_I4
        or CilCode.Ldelem_I8
        or CilCode.Ldelem_U1
        or CilCode.Ldelem_U2
        or CilCode.Ldelem_U4
        or CilCode.Ldelem_R4
        or CilCode.Ldelem_R8 => 1,
        CilCode.Stelem
        or CilCode.Stelem_I
        or CilCode.Stelem_Ref
        or CilCode.Stelem_I1
        or CilCode.Stelem_I2
        or CilCode.Stelem_I4
        or CilCode.Stelem_I8
        or CilCode.Stelem_R4
        or CilCode.Stelem_R8 => 2,
        _ => -1
    };

    /// <summary>
    /// Proves that the vector, the element, the opcode, the index and any stored value agree, both
    /// before and after resolution. On success, element holds the resolved element type that the
    /// emitter imports.
    /// </summary>
    private bool ValidateManagedVectorInstruction(
        CilInstruction instruction,
        out TypeSignature element)
    {
        element = null!;
        if (!TryGetManagedVectorSource(
            instruction,
            out TypeSignature sourceVector,
            out TypeSignature? sourceElement))
        {
            return Fail(
                "unsupported-managed-vector-signature",
                "The source CLR vector is not proven.",
                instruction);
        }

        CilCode code = instruction.OpCode.Code;
        bool referenceOpcode =
            code is CilCode.Ldelem_Ref or CilCode.Stelem_Ref;
        // A null storage type leaves the later storage comparison unchecked; only a recovered
        // storage kind must survive resolution.
        System.Nullable<ElementType> elementType = ArrayStorageType(sourceElement);
        // newarr, ldlen and ldelema carry no storage-specific opcode form, so only the typed load
        // and store forms are checked against the element's storage.
        if (code is not CilCode.Newarr
            and not CilCode.Ldlen
            and not CilCode.Ldelema
            && !ArrayOpcodeMatches(code, sourceElement, elementType))
        {
            return Fail(
                "unsupported-managed-vector-opcode",
                "The element opcode must match the CLR vector's value, enum or reference storage.",
                instruction);
        }
        if (!ValidateManagedVectorPrefix(instruction))
        {
            return false;
        }

        TypeSignature? resolvedVector;
        // newarr has no stack operand to read, so its vector and element are resolved straight
        // from the operand-derived signatures.
        if (code == CilCode.Newarr)
        {
            resolvedVector = resolver.Resolve(sourceVector);
            element = resolver.Resolve(sourceElement);
        }
        else if (!TryGetArrayOperand(
            instruction,
            ManagedVectorOperandDepth(code),
            out SzArrayTypeSignature actualSource,
            out resolvedVector,
            out element)
            || !SignatureComparer.Default.Equals(actualSource, sourceVector)
            || !SignatureComparer.Default.Equals(actualSource.BaseType, sourceElement))
        {
            return Fail(
                "unsupported-managed-vector-signature",
                "The actual source vector and resolved element types are not proven.",
                instruction);
        }
        // Resolution must keep the element a value type or a reference type as it was. Reference
        // opcodes must not touch value-type elements. The resolved array's element must equal the
        // resolved element, and a known storage kind must stay the same.
        if (element is null
            || element.IsValueType != sourceElement.IsValueType
            || (referenceOpcode && element.IsValueType)
            || resolvedVector is not SzArrayTypeSignature resolvedArray
            || !SignatureComparer.Default.Equals(
                resolvedArray.BaseType,
                element)
            || (elementType is
                {
                    } recoveredElement
                && !recoveredElement.Equals(ArrayStorageType(element))))
        {
            return Fail(
                "unsupported-managed-vector-signature",
                "The resolved vector must preserve its element's value or reference representation.",
                instruction);
        }
        // ldlen needs no index, value or type operand, so it is complete once the vector itself is
        // proven.
        if (code is CilCode.Ldlen)
        {
            return true;
        }

        if (code is CilCode.Newarr or CilCode.Ldelema or CilCode.Ldelem or
            CilCode.Stelem)
        {
            // The type token must be the source element exactly, not a compatible or resolved
            // type.
            if (instruction.Operand is not ITypeDefOrRef operandType
                || !SignatureComparer.Default.Equals(
                    operandType.ToTypeSignature(),
                    sourceElement))
            {
                return Fail(
                    "unsupported-managed-vector-element",
                    "The explicit element operand must exactly match the source vector element.",
                    instruction);
            }
        }
        // Only stelem forms have depth 2. For them the index sits one below the stored value. For
        // newarr, ldelem and ldelema, slot 0 holds the length or the index.
        bool storesValue = ManagedVectorOperandDepth(code) == 2;
        // A null or non-integer stack value is rejected. Only Int32 or native int is accepted
        // after numeric normalization.
        if (!TryGetStackValue(instruction, storesValue ? 1 : 0, out StackValue index)
            || index.IsNull
            || NumericStackValue(index.Type).Type?.ElementType is not
                (ElementType.I4 or ElementType.I))
        {
            return Fail(
                "unsupported-managed-vector-index",
                "The vector length or index must be a proven Int32 or native integer.",
                instruction);
        }
        if (storesValue)
        {
            // A null value may be stored only into a reference element. A non-null value must
            // resolve. Value-type elements need ArrayValueMatches against the opcode. Reference
            // elements need a proven CLR assignment to the source element.
            if (!TryGetStackValue(instruction, 0, out StackValue value)
                || (value.IsNull
                    ? element.IsValueType
                    : resolver.Resolve(value.Type) is null
                        || (element.IsValueType
                            ? !ArrayValueMatches(value, sourceElement, code)
                            : !InteropManagedVectorLowering.CanAssignElement(
                                context,
                                value.Type,
                                sourceElement))))
            {
                return Fail(
                    "unsupported-managed-vector-store",
                    "The stored value must have a proven CLR assignment to the vector element.",
                    instruction);
            }
        }
        return true;
    }

    /// <summary>
    /// Allows an instruction with no prefix. Otherwise it requires readonly. directly before an
    /// ldelema with no further prefix before that. It also requires that no branch or exception
    /// region boundary targets the ldelema, since reaching it directly would skip the prefix.
    /// </summary>
    private bool ValidateManagedVectorPrefix(CilInstruction instruction)
    {
        // A label is interior when it resolves to this very instruction, compared by reference.
        bool IsInterior(ICilLabel? label) => label is CilInstructionLabel
        {
            Instruction: { } target
        } && ReferenceEquals(target, instruction);

        bool RejectInterior() => Fail(
            "unsupported-managed-vector-prefix-boundary",
            "A branch or exception boundary cannot enter or split readonly. ldelema.",
            instruction);

        CilMethodBody sourceBody = sourceMethod!.CilMethodBody!;
        CilInstructionCollection bodyInstructions = sourceBody.Instructions;
        int index = bodyInstructions.IndexOf(instruction);
        // When the instruction is first in the body or the one before is not a prefix, there is
        // nothing to check.
        if (index == 0 || bodyInstructions[index - 1].OpCode.FlowControl !=
                CilFlowControl.Meta)
        {
            return true;
        }
        if (instruction.OpCode.Code != CilCode.Ldelema
            || bodyInstructions[index - 1].OpCode.Code != CilCode.Readonly
            || (index > 1 && bodyInstructions[index - 2].OpCode.FlowControl ==
                CilFlowControl.Meta))
        {
            return Fail(
                "unsupported-managed-vector-prefix",
                "Only a single readonly. prefix is supported on CLR-vector ldelema.",
                instruction);
        }

        // Checks single branch targets and switch target lists alike.
        foreach (CilInstruction bodyInstruction in bodyInstructions)
        {
            if (IsInterior(bodyInstruction.Operand as ICilLabel)
                || bodyInstruction.Operand is IReadOnlyList<ICilLabel> labels
                    && labels.Any(IsInterior))
            {
                return RejectInterior();
            }
        }
        // A try, handler or filter boundary starting or ending at the ldelema would put the prefix
        // and the ldelema in different regions.
        foreach (CilExceptionHandler handler in sourceBody.ExceptionHandlers)
        {
            if (IsInterior(handler.TryStart) || IsInterior(handler.TryEnd)
                || IsInterior(handler.HandlerStart)
                || IsInterior(handler.HandlerEnd)
                || IsInterior(handler.FilterStart))
            {
                return RejectInterior();
            }
        }
        return true;
    }

    /// <summary>
    /// Handles a constrained prefix whose receiver is native array storage. Only Object.GetHashCode
    /// and IDisposable.Dispose are accepted. They must take no arguments, and the receiver pointer
    /// on the stack must be a managed reference to the receiver type. Any other call on such
    /// storage is rejected rather than passed on.
    /// </summary>
    private bool TryTranslateNativeArrayConstrainedCall(
        CilInstruction prefix,
        TypeSignature receiver,
        IMethodDescriptor method,
        CilInstruction call,
        out CilInstruction? translated)
    {
        translated = null;
        // Receivers that are not native array storage are left to other translators.
        if (!InteropNativeArrayLowering.TryGetStorage(
                context,
                receiver,
                out _,
                out Type? storageDefinition))
        {
            return false;
        }
        TypeDefinition? receiverDefinition = receiver.Resolve();
        MethodDefinition? resolvedMethod = method.Resolve();
        if (method is MethodSpecification
            || receiverDefinition is null
            || !InteropDelegateContracts.HasStandardConvention(method.Signature)
            || !method.Signature.HasThis
            || method.Signature.GenericParameterCount != 0
            || method.Signature.ParameterTypes.Count != 0
            || !TryGetStackValue(prefix, 0, out StackValue receiverPointer)
            || receiverPointer.Type is not ByReferenceTypeSignature receiverByReference
            || !SignatureComparer.Default.Equals(
                receiverByReference.BaseType,
                receiver))
        {
            return RejectConstrainedCall(out translated);
        }

        // The name alone selects the GetHashCode rules; every other name must then pass as
        // IDisposable.Dispose.
        bool translatesHashCode = method.Name == "GetHashCode";
        if (translatesHashCode)
        {
            CorLibTypeFactory corLibrary = sourceMethod!
                .DeclaringModule!.CorLibTypeFactory;
            // GetHashCode is allowed only on array or slice storage. It must be declared on the
            // core library's Object under one of the four core assembly names, return Int32, and
            // resolve to Object's public, non-abstract virtual instance method with the same
            // signature.
            if (storageDefinition != typeof(InteropNativeArrayStorage<>)
                    && storageDefinition != typeof(InteropNativeSliceStorage<>)
                || !SignatureComparer.Default.Equals(
                    method.DeclaringType,
                    corLibrary.Object.Type)
                || InteropRestoredTypeSupport.GetAssemblyName(
                    method.DeclaringType!.ToTypeSignature()) is not
                    ("mscorlib" or "netstandard" or "System.Runtime" or "System.Private.CoreLib")
                || !SignatureComparer.Default.Equals(
                    method.Signature.ReturnType,
                    corLibrary.Int32)
                || resolvedMethod is not
                    { IsPublic: true, IsVirtual: true, IsStatic: false, IsAbstract: false }
                || resolvedMethod.GenericParameters.Count != 0
                || resolvedMethod.Name != method.Name
                || !SignatureComparer.Default.Equals(
                    resolvedMethod.DeclaringType,
                    corLibrary.Object.Type.Resolve())
                || !SignatureComparer.Default.Equals(
                    resolvedMethod.Signature,
                    method.Signature))
            {
                return RejectConstrainedCall(out translated);
            }
        }
        else if (method.Name != "Dispose"
            || method.DeclaringType?.FullName != "System.IDisposable"
            || InteropRestoredTypeSupport.GetAssemblyName(
                method.DeclaringType.ToTypeSignature()) is not
                ("mscorlib" or "netstandard" or "System.Runtime" or "System.Private.CoreLib")
            || resolvedMethod?.DeclaringType?.IsInterface != true
            || method.Signature.ReturnType.ElementType != ElementType.Void
            || !receiverDefinition.Interfaces.Any(implementation =>
                implementation.Interface is { } contract
                    && SignatureComparer.Default.Equals(
                        contract.ToTypeSignature(),
                        method.DeclaringType)))
        {
            return RejectConstrainedCall(out translated);
        }
        // Exactly one virtual method with the same name and signature must exist on the receiver,
        // and for GetHashCode it must not be newslot. With none or several, the direct target
        // would be guessed, so the call is rejected.
        MethodDefinition[] implementations = receiverDefinition.Methods
            .Where(candidate => candidate.IsVirtual
                && (!translatesHashCode || !candidate.IsNewSlot)
                && candidate.Name == method.Name
                && SignatureComparer.Default.Equals(
                    candidate.Signature,
                    method.Signature))
            .ToArray();
        if (implementations.Length != 1)
        {
            return RejectConstrainedCall(out translated);
        }
        MethodDefinition implementation = implementations[0];
        // An overriding GetHashCode must be a plain IL method. It is also rejected when the
        // receiver declares an explicit method implementation for Object.GetHashCode, because then
        // that body, not the name match, would be the real target.
        if (translatesHashCode && (
            !implementation.IsVirtual
            || implementation.IsNewSlot
            || implementation.ImplAttributes != MethodImplAttributes.IL
            || receiverDefinition.MethodImplementations.Any(
                contract => contract.Body is { } declaration
                    && IsInheritedObjectGetHashCode(
                        sourceMethod!.DeclaringModule!,
                        declaration))))
        {
            return RejectConstrainedCall(out translated);
        }
        // The direct target is a member reference on the receiver type with the implementation's
        // name and signature, stored under the call instruction.
        constrainedValueCalls.Add(
            call,
            new MemberReference(
                receiver.ToTypeDefOrRef(),
                implementation.Name,
                implementation.Signature));
        // The constrained prefix is replaced by a nop.
        translated = body.Add(CilOpCodes.Nop);
        return true;
    }

    /// <summary>
    /// The call belongs to native array storage but breaks its contract, so it fails instead of
    /// falling through.
    /// </summary>
    private bool RejectConstrainedCall(out CilInstruction? translated)
    {
        translated = FailInstruction(
            "native-array-constrained-call",
            "A constrained call on native array storage requires Object.GetHashCode or IDisposable.Dispose with one exact implementation.");
        return true;
    }

    /// <summary>
    /// Object.GetHashCode of the module's core library: an instance Int32 method with no
    /// parameters.
    /// </summary>
    private static bool IsInheritedObjectGetHashCode(ModuleDefinition module, IMethodDescriptor declaration)
    {
        return declaration.Name == "GetHashCode"
            && SignatureComparer.Default.Equals(declaration.DeclaringType, module.CorLibTypeFactory.Object.Type)
            && declaration.Signature is { HasThis: true, GenericParameterCount: 0 } signature
            && signature.ParameterTypes.Count == 0
            && SignatureComparer.Default.Equals(signature.ReturnType, module.CorLibTypeFactory.Int32);
    }

    /// <summary>
    /// Tries the more specific slice and array translators in order, so the first one that claims
    /// the call wins. The remaining storage calls are bound by reflection to one public method or
    /// constructor of the runtime storage type, instantiated over the resolved generic source type.
    /// </summary>
    private bool TryTranslateNativeArrayStorageMethod(
        CilOpCode code,
        IMethodDescriptor method,
        out CilInstruction? translated)
    {
        translated = null;
        if (TryTranslateNativeSliceView(code, method, out translated))
        {
            return true;
        }
        if (TryTranslateNativeSliceUtility(code, method, out translated))
        {
            return true;
        }
        if (TryTranslateNativeArrayValue(code, method, out translated))
        {
            return true;
        }
        if (TryTranslateNativeArrayView(code, method, out translated))
        {
            return true;
        }
        if (TryTranslateNativeArrayPointer(code, method, out translated))
        {
            return true;
        }
        // Methods whose declaring type is not native storage are not this method's concern.
        TypeSignature? source = method.DeclaringType?.ToTypeSignature();
        if (source is null
            || !InteropNativeArrayLowering.TryGetStorage(
                context,
                source,
                out TypeSignature nativeElement,
                out Type? storageDefinition))
        {
            return false;
        }
        MethodDefinition? physicalMethod = method.Resolve();
        // Only call and newobj of public, concrete, non-P/Invoke methods with bodies and the
        // standard convention are accepted. Anything else on storage is failed outright.
        if ((code.Code != CilCode.Call && code.Code != CilCode.Newobj)
            || physicalMethod is not { IsPublic: true, IsAbstract: false, IsPInvokeImpl: false, HasMethodBody: true }
            || !InteropDelegateContracts.HasStandardConvention(method.Signature))
        {
            translated = FailInstruction(
                "native-array-storage-call",
                "This array operation has no direct CLR storage contract.");
            return true;
        }

        if (resolver.Resolve(source) is not GenericInstanceTypeSignature genericSource)
        {
            return RejectNativeArrayMethod(out translated);
        }

        // The method's generic context is substituted into the return type and each parameter
        // type, and each result is resolved. One unresolvable type rejects the whole call.
        GenericContext substitution = GenericContext.FromMethod(method);
        TypeSignature? instantiatedReturn = ResolveStorageCallType(
            method.Signature!.ReturnType.InstantiateGenericTypes(substitution));
        TypeSignature?[] instantiatedParameters =
            [.. method.Signature.ParameterTypes
                .Select(parameter => ResolveStorageCallType(
                    parameter.InstantiateGenericTypes(substitution)))];
        if (instantiatedReturn is null
            || instantiatedParameters.Any(parameter => parameter is null))
        {
            return RejectNativeArrayMethod(out translated);
        }
        TypeSignature?[] methodArguments = method is MethodSpecification specification
            ? [.. specification.Signature!.TypeArguments
                .Select(argument => resolver.Resolve(argument))]
            : [];
        // Dispose taking one JobHandle is a special case. The storage method it binds to is
        // matched as a generic method with one type argument set to that handle type, so
        // methodArguments is replaced by that single argument.
        if (method.Name == "Dispose" && instantiatedParameters.Length != 0)
        {
            if (code.Code != CilCode.Call || storageDefinition != typeof(InteropNativeArrayStorage<>)
                || physicalMethod.IsStatic
                || !method.Signature.HasThis
                || physicalMethod.ImplAttributes != MethodImplAttributes.IL
                || method is MethodSpecification
                || physicalMethod.GenericParameters.Count != 0
                || physicalMethod.Signature!.GenericParameterCount != 0
                || method.Signature.GenericParameterCount != 0 || instantiatedParameters.Length != 1
                || physicalMethod.Signature.ParameterTypes.Count != 1
                || !IsStorageJobHandle(method.Signature.ParameterTypes[0])
                || !IsStorageJobHandle(method.Signature.ReturnType)
                || !IsStorageJobHandle(physicalMethod.Signature.ParameterTypes[0])
                || !IsStorageJobHandle(physicalMethod.Signature.ReturnType)
                || !HasStorageJobHandleLayout(instantiatedParameters[0]!)
                || !SignatureComparer.Default.Equals(instantiatedReturn, instantiatedParameters[0]))
            {
                return RejectNativeArrayMethod(out translated);
            }
            methodArguments = [instantiatedParameters[0]];
        }
        // Every method type argument must meet the struct and new() constraints; an unresolved
        // argument is rejected.
        if (methodArguments.Any(
            argument => argument is null || !SatisfiesSpecialConstraints(
                argument,
                GenericParameterAttributes.NotNullableValueTypeConstraint
                    | GenericParameterAttributes.DefaultConstructorConstraint)))
        {
            return RejectNativeArrayMethod(out translated);
        }

        // Constructors are looked up for newobj of a constructor, and public methods declared on
        // the storage type with the same name for everything else.
        IEnumerable<MethodBase> candidates = physicalMethod.IsConstructor
            ? storageDefinition.GetConstructors(
                BindingFlags.Instance | BindingFlags.Public).Cast<MethodBase>()
            : storageDefinition.GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.DeclaredOnly)
                .Where(candidate => candidate.Name == method.Name)
                .Cast<MethodBase>();
        IMethodDescriptor? matched = null;
        foreach (MethodBase candidate in candidates)
        {
            // A candidate is skipped when its static-ness disagrees with the call's HasThis, or
            // when its generic arity differs from methodArguments. For example, Dispose(JobHandle)
            // has one argument, so only one-parameter generic methods remain.
            if (candidate.IsStatic == ((CallingConventionSignature)method.Signature)!.HasThis
                || (candidate is MethodInfo generic
                    ? generic.GetGenericArguments().Length
                    : 0) != methodArguments.Length)
            {
                continue;
            }
            IMethodDescriptor imported = imports.Module.DefaultImporter.ImportMethod(candidate);
            // The imported candidate is re-declared on the resolved generic source type, so its
            // signature is checked and emitted for that instantiation.
            IMethodDescriptor callTarget = new MemberReference(
                ((TypeSignature)genericSource).ToTypeDefOrRef(),
                imported.Name,
                imported.Signature!);
            if (methodArguments.Length != 0)
            {
                callTarget = ((IMethodDefOrRef)callTarget).MakeGenericInstanceMethod(methodArguments!);
            }
            if (!MatchesSubstitutedCallSignature(
                callTarget,
                instantiatedReturn,
                instantiatedParameters!))
            {
                continue;
            }
            // A second matching candidate makes the binding ambiguous, so the call is rejected
            // rather than bound to the first match.
            if (matched is not null)
            {
                return RejectNativeArrayMethod(out translated);
            }
            matched = callTarget;
        }
        if (matched is null)
        {
            return RejectNativeArrayMethod(out translated);
        }
        // The opcode is kept and only the target changes to the single matched storage member.
        translated = body.Add(code, imports.Module.DefaultImporter.ImportMethod(matched));
        return true;
    }

    /// <summary>
    /// Accepts only the value type Unity.Jobs.JobHandle whose defining assembly is
    /// UnityEngine.CoreModule, matched by full name.
    /// </summary>
    private static bool IsStorageJobHandle(TypeSignature? type)
    {
        return type is TypeDefOrRefSignature { IsValueType: true, FullName: "Unity.Jobs.JobHandle" }
            && InteropRestoredTypeSupport.GetAssemblyName(type) == "UnityEngine.CoreModule";
    }
}
