/*
 * Rewrites IL that touches non-blittable structs so it works on the reference-type wrappers that
 * replace them. A type counts as such a struct only when TryGetNativeValueWrapper finds a restored
 * reference type that the mapping records as a non-blittable struct. Loads of parameters, locals,
 * fields, duplicated values and ldobj results get a copy call after them. Constructor and instance
 * calls spill their arguments to locals, turn the receiver address into its wrapper object, reload
 * everything and keep the wrapper alive afterwards. Planning and validation methods check exact
 * stack types first, and the emit paths call Fail when a shape is not supported.
 */
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator {
    /// <summary>
    /// Handles only a plain `call` to a non-generic instance constructor with a standard calling
    /// convention on a wrapped struct. Once the call is recognized, later failures still return
    /// true and leave translated null, so no other translation is tried.
    /// </summary>
    private bool TryTranslateTypedValueConstructor(CilOpCode code, IMethodDescriptor method, out CilInstruction translated) {
        translated = null; var definition = method.Resolve();
        var owner = method.DeclaringType?.ToTypeSignature();
        if (code.Code != CilCode.Call || definition == null || !definition.IsConstructor ||
            definition.IsStatic || method is MethodSpecification ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature!) || !TryGetNativeValueWrapper(owner!, out var wrapper))
            return false;
        var restored = context.GetContextForNewType(wrapper.Resolve()!).TryGetRestoredValueConstructor(definition);
        InteropMethodContext generated = null!;
        // A restored initializer on the wrapper takes priority. The generated value constructor is
        // needed only when no restored initializer exists.
        if (restored == null && !TryGetNativeValueConstructor(method, out _, out generated)) return false;
        if (!NativeMethodStorageCompatible(code, method)) return true;
        var parameters = method.Signature!.ParameterTypes
            .Select(parameter => parameter.InstantiateGenericTypes(GenericContext.FromMethod(method))).ToArray();
        // The last parameter is on top of the stack, so the depth is counted from the end. With
        // three parameters, index 0 is checked at depth 2.
        for (var index = 0; index < parameters.Length; index++) if (!NativeValueArgumentMatches(currentInstruction, parameters.Length - index - 1, parameters[index])) {
            Fail("unsupported-native-constructor-argument", "The in-place initializer requires exact argument storage types.", currentInstruction); return true;
        }
        // The Nop is returned as the translated instruction. Anything that targets the original
        // call then lands at the start of the spill sequence.
        var alignment = body.Add(CilOpCodes.Nop);
        if (!EmitNativeValueReceiver(owner!, parameters, out var ownerLocal, allowValue: false)) return true;
        restored ??= InteropMethodBodies.GetValueConstructorInitializer(generated);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(new MemberReference(
            wrapper.ToTypeDefOrRef()!, restored.Name, restored.Signature!)));
        EmitAddressKeepAlive(ownerLocal);
        translated = alignment; return true;
    }

    /// <summary>
    /// Builds the reference-analysis plan for a constructor invoked by `newobj` or `call`. For
    /// `call`, consumed[0] is the receiver and the arguments start at index 1. For `newobj`, the
    /// arguments start at index 0.
    /// </summary>
    private bool TryPlanNativeConstructorReferenceCall(CilInstruction instruction, IMethodDescriptor method,
        ReferenceOrigins[] consumed, out ReferenceUse use) {
        use = null!;
        var newObject = instruction.OpCode.Code == CilCode.Newobj;
        var firstArgument = newObject ? 0 : 1;
        if ((instruction.OpCode.Code != CilCode.Newobj && instruction.OpCode.Code != CilCode.Call) ||
            !TryCreateNativeValueConstructor(method, out var call) || consumed.Length != call.Parameters.Length + firstArgument) return false;
        var owner = method.DeclaringType!.ToTypeSignature();
        var ownerIsWrapper = TryGetNativeValueWrapper(owner, out var owningWrapper);
        if (newObject) {
            if (!ownerIsWrapper) return false;
            call.CreatesReceiver = true;
        } else if (consumed[0] is not null) {
            if (!TryGetWritableCallLocation(consumed[0], owner, out _, true)) return false;
            call.ReferenceReceiver = true;
        } else {
            if (!ownerIsWrapper || !TryGetStackValue(instruction, call.Parameters.Length, out var receiver) ||
                receiver.Type is not ByReferenceTypeSignature native ||
                !SignatureComparer.Default.Equals(native.BaseType, owner)) return false;
            call.Receiver = call.Owner;
        }

        if (ownerIsWrapper) {
            if (!TryGetNativeValueConstructor(method, out owningWrapper, out var generated)) return false;
            call.ValueMethod = generated; call.NativeReferences = new bool[call.Parameters.Length];
        }
        for (var index = 0; index < call.Parameters.Length; index++) {
            var parameter = method.Signature!.ParameterTypes[index].InstantiateGenericTypes(GenericContext.FromMethod(method));
            var origin = consumed[index + firstArgument];
            // By-ref parameters accept a writable tracked location. They accept an untracked exact
            // stack value only for wrapped owners. Value parameters must not come from a tracked
            // reference and must match exactly.
            if (parameter is ByReferenceTypeSignature byRef) {
                if (origin is not null) {
                    if (!TryGetWritableCallLocation(origin, byRef.BaseType, out _, ownerIsWrapper)) return false;
                    if (ownerIsWrapper) call.NativeReferences![index] = true;
                } else if (!ownerIsWrapper ||
                    !NativeValueArgumentMatches(instruction, call.Parameters.Length - index - 1, parameter)) {
                    return false;
                }
            } else if (origin is not null || !NativeValueArgumentMatches(instruction, call.Parameters.Length - index - 1, parameter)) return false;
        }
        use = new ReferenceUse { Call = call }; return true;
    }

    /// <summary>
    /// Compares the stack value at the given depth with a parameter. By-ref parameters need an
    /// exact, non-null match. A null argument fits only a non-value-type parameter. Otherwise the
    /// types must be equal, or the parameter has array storage and both sides share the same
    /// numeric stack category.
    /// </summary>
    private bool NativeValueArgumentMatches(CilInstruction instruction, int depth, TypeSignature parameter)
        => TryGetStackValue(instruction, depth, out var argument) && (parameter is ByReferenceTypeSignature
            ? !argument.IsNull && SignatureComparer.Default.Equals(argument.Type, parameter)
            : argument.IsNull ? !InteropTypeReferences.IsValueType(parameter)
            : SignatureComparer.Default.Equals(argument.Type, parameter) ||
              (ArrayStorageType(parameter).HasValue &&
               NumericStackValue(argument.Type).Type is not null &&
               SameStackValue(NumericStackValue(argument.Type), NumericStackValue(parameter))));

    /// <summary>
    /// Accepts only named or generic-instance types, and never System.Enum. The raw restored type
    /// must be a resolvable reference type with as many generic parameters as the source has type
    /// arguments. Its mapping must link it to an original value type computed as
    /// NonBlittableStruct.
    /// </summary>
    private bool TryGetNativeValueWrapper(TypeSignature source, out TypeSignature wrapper) {
        wrapper = null!;
        if ((source is not TypeDefOrRefSignature && source is not GenericInstanceTypeSignature) ||
            source.FullName == "System.Enum") return false;
        var restored = resolver.ResolveRaw(source, true);
        var restoredType = restored?.Resolve();
        if (restored is null || restored.IsValueType || restoredType is null ||
            restoredType.GenericParameters.Count != ((source as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0)) return false;
        var mapped = FindMappedSourceOwner(source);
        if (mapped?.NewType != restoredType || mapped.OriginalType is not { IsValueType: true } ||
            mapped.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.NonBlittableStruct) return false;
        wrapper = imports.Module.DefaultImporter.ImportTypeSignature(restored); return true;
    }
    /// <summary>
    /// Calls the named static generic helper on InteropNativeValueStorage, instantiated over the
    /// wrapper type.
    /// </summary>
    private CilInstruction EmitValueStorageCall(string name, TypeSignature wrapper) => body.Add(CilOpCodes.Call,
        ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropNativeValueStorage).GetMethod(name)!)).MakeGenericInstanceMethod(wrapper));

    /// <summary>
    /// Also accepts a generic parameter of the source method or its declaring type, if its index is
    /// in range and it is not a reference generic. Such a parameter resolves to a rewritten type
    /// whose copy goes through the generic helper.
    /// </summary>
    private bool TryGetNativeValueCopy(TypeSignature source, out TypeSignature rewritten) {
        if (TryGetNativeValueWrapper(source, out rewritten)) return true;
        if (source is not GenericParameterSignature generic) return false;
        var generics = generic.ParameterType == GenericParameterType.Method
            ? sourceMethod.GenericParameters : sourceMethod.DeclaringType!.GenericParameters;
        if (generic.Index < 0 || generic.Index >= generics.Count || IsReferenceGeneric(generic)) return false;
        rewritten = resolver.Resolve(source);
        return rewritten is not null;
    }

    /// <summary>
    /// Generic parameters use InteropGenericValueSupport.CopyValue. Concrete wrappers use the Copy
    /// storage helper.
    /// </summary>
    private CilInstruction EmitNativeValueCopy(TypeSignature rewritten)
        => rewritten is GenericParameterSignature ? body.Add(CilOpCodes.Call,
            ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropGenericValueSupport).GetMethod("CopyValue")!))
                .MakeGenericInstanceMethod(rewritten)) : EmitValueStorageCall("Copy", rewritten);

    /// <summary>
    /// True only for the `this` parameter of a method whose receiver is a by-ref to a wrapped
    /// struct.
    /// </summary>
    private bool IsNativeValueThis(Parameter parameter) => parameter == sourceMethod.Parameters.ThisParameter &&
        SourceParameterType(parameter) is ByReferenceTypeSignature byRef && TryGetNativeValueWrapper(byRef.BaseType, out _);

    /// <summary>
    /// In instance methods of wrapped structs, checks every call that passes a by-ref to the
    /// struct's own type. Instructions already planned as reference uses or address consumers are
    /// skipped. Any other such call must pass PreservesNativeValueThisArguments, or validation
    /// stops with Fail's result.
    /// </summary>
    private bool ValidateNativeValueThisWrites(CilMethodBody original) {
        if (sourceMethod.IsStatic || !IsNativeValueThis(sourceMethod.Parameters.ThisParameter)) return true;
        var self = ((ByReferenceTypeSignature)SourceParameterType(sourceMethod.Parameters.ThisParameter)).BaseType;
        foreach (var instruction in original.Instructions) {
            if (referenceUses.ContainsKey(instruction) || addressConsumers.ContainsKey(instruction)) continue;
            if (instruction.OpCode.Code is not CilCode.Call and not CilCode.Callvirt ||
                instruction.Operand is not IMethodDescriptor method || method.Signature is null ||
                !method.Signature.ParameterTypes.Any(parameter => parameter.InstantiateGenericTypes(GenericContext.FromMethod(method)) is ByReferenceTypeSignature byRef &&
                    SignatureComparer.Default.Equals(byRef.BaseType, self))) continue;
            if (!PreservesNativeValueThisArguments(instruction, method, self)) return Fail("unsupported-native-value-this-write",
                "A ref call involving boxed this requires exact arguments and a generated in-place native wrapper or internal-call bridge; other restored or overridable CLR callees need their own preservation contract.", instruction);
        }
        return true;
    }

    private void CopyNativeValueParameters() {
        // Collects every parameter and local whose address is taken anywhere in the source body.
        foreach (var instruction in sourceMethod.CilMethodBody!.Instructions)
            if (instruction.OpCode.Code is CilCode.Ldarga or CilCode.Ldloca) nativeValueAddressedSlots.Add(instruction.Operand!);
        foreach (var parameter in sourceMethod.Parameters) {
            // Only parameters of wrapped types whose address is taken are replaced with a copy at
            // method entry. Parameters that are only read by value are copied at each load
            // instead.
            if (!TryGetNativeValueCopy(SourceParameterType(parameter), out var rewritten) || !nativeValueAddressedSlots.Contains(parameter)) continue;
            var local = TargetParameter(parameter); body.Add(CilOpCodes.Ldarg, local); EmitNativeValueCopy(rewritten); body.Add(CilOpCodes.Starg, local);
        }
    }

    /// <summary>
    /// Assignments are tried first. Each remaining branch emits a load and then a copy call, except
    /// `this` of a wrapped struct. It is loaded by address, so calls on it act on the receiver
    /// itself.
    /// </summary>
    private bool TryTranslateNativeValueStorage(CilInstruction instruction, out CilInstruction? copy) {
        if (TryTranslateNativeValueAssignment(instruction, out copy)) return true;
        copy = null;
        if (instruction.OpCode.Code == CilCode.Ldarg && instruction.Operand is Parameter parameter) {
            if (IsNativeValueThis(parameter)) { copy = body.Add(CilOpCodes.Ldarga, TargetParameter(parameter)!); return true; }
            if (!TryGetNativeValueCopy(SourceParameterType(parameter), out var argument)) return false;
            copy = body.Add(CilOpCodes.Ldarg, TargetParameter(parameter)!); EmitNativeValueCopy(argument); return true;
        }
        if (instruction.OpCode.Code == CilCode.Ldloc && instruction.Operand is CilLocalVariable variable && TryGetNativeValueCopy(variable.VariableType, out var local)) {
            copy = body.Add(CilOpCodes.Ldloc, locals[variable]); EmitNativeValueCopy(local); return true;
        }
        if (instruction.OpCode.Code == CilCode.Dup && TryGetStackValue(instruction, 0, out var duplicated) &&
            TryGetNativeValueCopy(duplicated.Type, out var duplicatedCopy)) {
            // Copying after dup leaves two stack entries that refer to separate wrapper objects.
            copy = body.Add(CilOpCodes.Dup); EmitNativeValueCopy(duplicatedCopy); return true;
        }
        if (instruction.Operand is ITypeDefOrRef loadedType && instruction.OpCode.Code == CilCode.Ldobj && TryGetNativeValueCopy(loadedType.ToTypeSignature(), out var loadedRewritten)) {
            // When validation fails, true is still returned with copy null, so the instruction
            // counts as handled.
            if (!ValidateNativeValueStoragePrefix() || !ValidateNativeValueLocation(instruction, 0, loadedType.ToTypeSignature())) return true;
            copy = body.Add(CilOpCodes.Ldobj, loadedRewritten.ToTypeDefOrRef()); EmitNativeValueCopy(loadedRewritten); return true;
        }
        if (instruction.Operand is IFieldDescriptor field && instruction.OpCode.Code is CilCode.Ldfld or CilCode.Stfld or CilCode.Ldsfld or CilCode.Stsfld) {
            var owner = field.DeclaringType?.ToTypeSignature(); var value = field.Signature?.FieldType.InstantiateGenericTypes(GenericContext.FromField(field));
            // boxedOwner covers instance field access on a wrapped struct. directValue covers any
            // field whose own type is wrapped. Either case is enough to take this path.
            bool boxedOwner = instruction.OpCode.Code is CilCode.Ldfld or CilCode.Stfld && TryGetNativeValueWrapper(owner!, out _);
            bool directValue = TryGetNativeValueWrapper(value!, out var directWrapper);
            if (!boxedOwner && !directValue) return false;
            if (!ValidateNativeValueStoragePrefix()) return true;
            if (directValue && instruction.OpCode.Code is CilCode.Stfld or CilCode.Stsfld &&
                !ValidateNativeValueStack(instruction, value!)) return true;
            var alignment = body.Add(CilOpCodes.Nop); CilLocalVariable? address = null;
            // For stfld, the stored value is spilled as the single argument. allowValue lets the
            // receiver be the struct value itself instead of its address.
            if (boxedOwner && !EmitNativeValueReceiver(owner!, instruction.OpCode.Code == CilCode.Stfld ? [value!] : [], out address, allowValue: true)) return true;
            var translated = TranslateField(instruction.OpCode, field);
            if (translated is null) return true;
            if (directValue && translated.OpCode.Code is CilCode.Stfld or CilCode.Stsfld) RewriteNativeValueFieldStore(translated, directWrapper);
            if (address is not null) EmitAddressKeepAlive(address);
            // A wrapped value loaded from a field is copied, so the caller does not share the
            // object stored in the field.
            if (directValue && translated.OpCode.Code is CilCode.Ldfld or CilCode.Ldsfld) EmitValueStorageCall("Copy", directWrapper);
            copy = alignment; return true;
        }
        return false;
    }

    /// <summary>
    /// Calls that are static, non-call, or on unwrapped owners go through plain TranslateMethod.
    /// Constructors go to TranslateNativeValueConstructor. Other instance calls get the receiver
    /// conversion and a keep-alive, and return null on failure.
    /// </summary>
    private CilInstruction? TranslateValueAwareMethod(CilOpCode code, IMethodDescriptor method) {
        var owner = method.DeclaringType?.ToTypeSignature();
        if (code.Code is not CilCode.Call and not CilCode.Callvirt ||
            method.Signature?.HasThis != true || !TryGetNativeValueWrapper(owner!, out _))
            return TranslateMethod(code, method);
        if (method.Name == ".ctor") return TranslateNativeValueConstructor(code, method);
        var alignment = body.Add(CilOpCodes.Nop);
        var parameters = method.Signature!.ParameterTypes
            .Select(type => type.InstantiateGenericTypes(GenericContext.FromMethod(method))).ToArray();
        if (!EmitNativeValueReceiver(owner!, parameters, out var receiver, allowValue: false) ||
            TranslateMethod(code, method) is null) return null;
        EmitAddressKeepAlive(receiver);
        return alignment;
    }

    /// <summary>
    /// The receiver sits below all arguments, at depth parameters.Length. Unless allowValue accepts
    /// the exact struct value, it must be a by-ref to the exact source owner.
    /// </summary>
    private bool EmitNativeValueReceiver(TypeSignature sourceOwner, TypeSignature[] parameters,
        out CilLocalVariable owner, bool allowValue = false) {
        owner = null!; if (!TryGetNativeValueWrapper(sourceOwner, out var wrapper) ||
            !TryGetStackValue(currentInstruction, parameters.Length, out var receiver))
            return Fail("unsupported-native-value-receiver", "The native value receiver type is unresolved.", currentInstruction);
        var directValue = allowValue && SignatureComparer.Default.Equals(receiver.Type, sourceOwner);
        if (!directValue && (receiver.Type is not ByReferenceTypeSignature byRef ||
            !SignatureComparer.Default.Equals(byRef.BaseType, sourceOwner)))
            return Fail("unsupported-native-value-receiver", "A native value call requires its exact mutable CLR location.", currentInstruction);
        var arguments = new CilLocalVariable[parameters.Length];
        for (var index = 0; index < arguments.Length; index++) {
            var argument = resolver.Resolve(parameters[index]);
            // Function pointers, unresolved types and most pointers cannot be spilled. A pointer
            // is allowed only as the sole argument of an eligible field store.
            if (argument is null || argument is FunctionPointerTypeSignature || argument is PointerTypeSignature pointer &&
                (parameters.Length != 1 || !CanSpillNativeValueFieldPointer(parameters[index], pointer)))
                return Fail("unsupported-native-value-argument", "The receiver conversion cannot spill this argument representation.", currentInstruction);
            arguments[index] = AddArrayLocal(argument!);
        }
        // Arguments are stored from last to first because the last one is on top. With receiver,
        // a, b on the stack, b is stored, then a, which leaves the receiver exposed.
        for (var index = arguments.Length - 1; index >= 0; index--) body.Add(CilOpCodes.Stloc, arguments[index]);
        // A receiver address is turned into its wrapper object by the Receiver helper. A direct
        // value is stored as it is.
        if (!directValue) EmitValueStorageCall("Receiver", wrapper);
        // The wrapper is kept in a local so the caller can emit a keep-alive on it after the call,
        // then reloaded together with the arguments in their original order.
        owner = AddArrayLocal(wrapper); body.Add(CilOpCodes.Stloc, owner); body.Add(CilOpCodes.Ldloc, owner);
        foreach (var argument in arguments) body.Add(CilOpCodes.Ldloc, argument);
        return true;
    }

    /// <summary>
    /// Allows a pointer spill only for stfld of a pointer to a primitive or void element that is
    /// unchanged by rewriting. The value on the stack must have exactly the source pointer type.
    /// </summary>
    private bool CanSpillNativeValueFieldPointer(TypeSignature source, PointerTypeSignature rewritten) {
        if (currentInstruction.OpCode.Code != CilCode.Stfld || source is not PointerTypeSignature { BaseType: CorLibTypeSignature sourceElement } ||
            rewritten.BaseType is not CorLibTypeSignature rewrittenElement || sourceElement.ElementType != rewrittenElement.ElementType ||
            sourceElement.ElementType is not (ElementType.Void or ElementType.Boolean or ElementType.Char or
                ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or
                ElementType.I4 or ElementType.U4 or ElementType.I8 or ElementType.U8 or
                ElementType.R4 or ElementType.R8 or ElementType.I or ElementType.U)) return false;
        return TryGetStackValue(currentInstruction, 0, out var value) && SignatureComparer.Default.Equals(value.Type, source);
    }
}
