/*
 * Rewrites IL that takes the address of a field or array element, or that passes such addresses by
 * reference to an internal call, into code that works through locals and accessor calls. An
 * address-producing instruction is split in two. EmitAddressOwner spills the owner and any index
 * into locals and runs checks or class initialization, leaving no address on the stack.
 * EmitAddressConsumer later reloads those locals and calls a getter, setter or array accessor in
 * place of the instruction that used the address. The TryGet methods decide whether an instruction
 * qualifies and record an AddressOperation linking both halves, so the owner half must be emitted
 * first because it assigns the locals the consumer reads.
 */
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator {
    /// <summary>
    /// Tries the translations in a fixed order: scoped reference uses first, then registered
    /// address producers, then registered address consumers. On success copy is the first emitted
    /// instruction; with no match it is null and false is returned.
    /// </summary>
    private bool TryTranslateAddressOperation(CilInstruction instruction, out CilInstruction copy) {
        if (TryTranslateScopedReference(instruction, out copy)) return true;
        if (addressOperations.TryGetValue(instruction, out var owned)) { copy = EmitAddressOwner(owned); return true; }
        if (addressConsumers.TryGetValue(instruction, out var consumer)) { copy = EmitAddressConsumer(consumer); return true; }
        copy = null; return false;
    }
    /// <summary>
    /// Emits the producer half and pushes nothing in place of the address: the owner and index are
    /// saved in fresh locals on the operation for EmitAddressConsumer to reload. Returns the first
    /// emitted instruction.
    /// </summary>
    private CilInstruction EmitAddressOwner(AddressOperation operation) {
        if (operation.IsArray) {
            operation.Owner = AddArrayLocal(operation.OwnerType); operation.Index = AddArrayLocal(operation.IndexType);
            // The index is on top of the stack, so it is stored before the array; this first store
            // is returned as the start of the sequence.
            var owner = body.Add(CilOpCodes.Stloc, operation.Index); body.Add(CilOpCodes.Stloc, operation.Owner);
            if (IsNativeReferenceArrayAddress(operation)) {
                // Validate receives the index widened to 64 bits and a 1/0 flag taken from the
                // field's read-only state; other arrays get a plain bounds check instead.
                body.Add(CilOpCodes.Ldloc, operation.Owner); body.Add(CilOpCodes.Ldloc, operation.Index); body.Add(CilOpCodes.Conv_I8);
                body.Add(CilOpCodes.Ldc_I4, operation.ReadOnly ? 1 : 0);
                body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(InteropNativeReferenceArray).GetMethod("Validate")).MakeGenericInstanceMethod(operation.Element));
            } else EmitArrayBoundsCheck(operation.Owner, operation.Index);
            return owner;
        }
        // A null OwnerType marks a static field, which has no receiver. The sequence runs the
        // managed class constructor, then reads NativeClassPtr from the pointer store for the type
        // and passes it to il2cpp_runtime_class_init before any accessor call.
        if (operation.OwnerType == null) {
            var owner = body.Add(CilOpCodes.Ldtoken, operation.StaticOwnerType.ToTypeDefOrRef());
            body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(RuntimeHelpers).GetMethod("RunClassConstructor")));
            var pointerStore = imports.Il2CppClassPointerStore.MakeGenericInstanceType(operation.StaticOwnerType);
            body.Add(CilOpCodes.Ldsfld, imports.Module.DefaultImporter.ImportField(new MemberReference(pointerStore.ToTypeDefOrRef(), "NativeClassPtr", new FieldSignature(imports.Module.CorLibTypeFactory.IntPtr))));
            body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(imports.IL2CPP_il2cpp_runtime_class_init.Value));
            return owner;
        }
        // For instance fields the receiver goes into a local so the consumer can pass it to the
        // accessor and keep it alive; the nop gives a fixed first instruction whichever path
        // follows.
        operation.Owner = AddArrayLocal(operation.OwnerType); var marker = body.Add(CilOpCodes.Nop);
        // A receiver that arrived by reference is dereferenced first: non-blittable structs
        // through the value-storage Receiver helper, all others with ldind.ref.
        if (operation.DereferenceOwner) {
            if (context.GetContextForNewType(operation.OwnerType.Resolve()).ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.NonBlittableStruct) EmitValueStorageCall("Receiver", operation.OwnerType);
            else body.Add(CilOpCodes.Ldind_Ref);
        }
        body.Add(CilOpCodes.Stloc, operation.Owner); body.Add(CilOpCodes.Ldloc, operation.Owner);
        // The pointer this call returns is popped; only the call is kept, run on the receiver at
        // the point where the address was originally taken.
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value)); body.Add(CilOpCodes.Pop);
        return marker;
    }
    /// <summary>
    /// Emits the consumer half. It reloads the saved owner and index and calls the matching
    /// accessor in place of the instruction that read, wrote or initialized through the address.
    /// Returns the leading nop, or null when a follow-up field load cannot be translated.
    /// </summary>
    private CilInstruction EmitAddressConsumer(AddressOperation operation) {
        var map = body.Add(CilOpCodes.Nop); CilLocalVariable value = null;
        // For a write the value to store is on top of the stack, so it is parked in a local to let
        // owner and index go beneath it. Initobj has no value, so a default element is built in
        // the local instead.
        if (operation.IsWrite) {
            value = AddArrayLocal(operation.Element);
            if (operation.Consumer.OpCode.Code == CilCode.Initobj) { body.Add(CilOpCodes.Ldloca, value); body.Add(CilOpCodes.Initobj, operation.Element.ToTypeDefOrRef()); }
            else body.Add(CilOpCodes.Stloc, value);
        }
        if (operation.Owner != null) body.Add(CilOpCodes.Ldloc, operation.Owner);
        // Array accessors take a 32-bit index, so a native-int index saved by the owner half is
        // narrowed here, whereas Validate got the widened form.
        if (operation.IsArray) { body.Add(CilOpCodes.Ldloc, operation.Index); body.Add(CilOpCodes.Conv_I4); }
        if (value != null) body.Add(CilOpCodes.Ldloc, value);
        if (IsNativeReferenceArrayAddress(operation)) {
            // Only Read takes the read-only flag; Write gets owner, index and value.
            if (!operation.IsWrite) body.Add(CilOpCodes.Ldc_I4, operation.ReadOnly ? 1 : 0);
            EmitReferenceArrayAccessor(operation.IsWrite, operation.Element);
        } else if (operation.IsArray) EmitArrayAccessor(operation.IsWrite, operation.Element);
        else body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(operation.IsWrite ? operation.Setter : operation.Getter));
        // When the address fed an ldfld, the accessor returned the whole element. It is stored in
        // a temp, and the field load is translated against the temp's address for value types or
        // its reference otherwise. Example: ldflda of a struct field followed by ldfld becomes
        // getter call, stloc temp, ldloca temp, translated ldfld.
        if (operation.Consumer.OpCode.Code == CilCode.Ldfld) {
            var temp = AddArrayLocal(operation.Element); body.Add(CilOpCodes.Stloc, temp);
            body.Add(operation.Element.IsValueType ? CilOpCodes.Ldloca : CilOpCodes.Ldloc, temp);
            if (TranslateField(CilOpCodes.Ldfld, (IFieldDescriptor)operation.Consumer.Operand) == null) return null;
            if (!operation.Element.IsValueType) EmitAddressKeepAlive(temp);
        }
        // Owner and reference-type value are passed to GC.KeepAlive after the accessor so the
        // collector cannot reclaim them before the access completes.
        if (operation.Owner != null) EmitAddressKeepAlive(operation.Owner);
        if (value != null && !operation.Element.IsValueType) EmitAddressKeepAlive(value);
        return map;
    }
    private void EmitAddressKeepAlive(CilLocalVariable owner) { body.Add(CilOpCodes.Ldloc, owner); body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(GC).GetMethod("KeepAlive"))); }
    /// <summary>
    /// Calls InteropNativeReferenceArray.Read or Write closed over the element type; arguments must
    /// already be on the stack in the order EmitAddressConsumer pushes them.
    /// </summary>
    private void EmitReferenceArrayAccessor(bool setter, TypeSignature element) {
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(InteropNativeReferenceArray).GetMethod(setter ? "Write" : "Read")).MakeGenericInstanceMethod(element));
    }
    /// <summary>
    /// True only for array addresses whose source element is not a value type and whose translated
    /// element passes IsNativeArrayReference; these use InteropNativeReferenceArray instead of the
    /// plain array accessors.
    /// </summary>
    private bool IsNativeReferenceArrayAddress(AddressOperation operation) => operation.IsArray && !InteropTypeReferences.IsValueType(operation.SourceElement) && IsNativeArrayReference(operation.Element);
    /// <summary>
    /// Accepts a field address only when the field was turned into a property backed by a pointer
    /// field. The mapped field must share name and type, have a pointer field and matching static
    /// flag, and no field under the original or unmangled name may remain. Fields of types owned by
    /// the collection, segment, span or native-array lowerings are refused.
    /// </summary>
    private bool TryGetFieldAddress(CilInstruction instruction, CilInstruction receiverProducer, out AddressOperation operation, bool allowGenericElement = false) {
        operation = null; if (instruction.Operand is not IFieldDescriptor field || field.Signature == null) return false;
        if (InteropManagedCollectionLowering.IsStorage(context, field.DeclaringType?.ToTypeSignature())) return false;
        if (InteropArraySegmentLowering.TryGetStorage(context, field.DeclaringType?.ToTypeSignature(), out _, out _)) return false;
        if (InteropSpanLowering.TryGetSpan(context, field.DeclaringType?.ToTypeSignature(), out _, out _)) return false;
        if (InteropNativeArrayLowering.TryGetStorage(context, field.DeclaringType?.ToTypeSignature(), out _, out _)) return false;
        // isField is true only for ldsflda, so it marks a static field here.
        var isField = instruction.OpCode.Code == CilCode.Ldsflda;
        var declaring = resolver.ResolveRaw(field.DeclaringType.ToTypeSignature(), field.Signature.HasThis); var resolved = declaring?.Resolve(); if (resolved == null) return false;
        var typeContext = context.GetContextForNewType(resolved);
        var mapped = typeContext.Fields.SingleOrDefault(candidate => candidate.OriginalField.Name == field.Name && candidate.OriginalField.Signature.FieldType.FullName == field.Signature.FieldType.FullName);
        if (mapped == null || mapped.PointerField == null || mapped.OriginalField.IsStatic != isField || resolved.Fields.Any(candidate => candidate.Name == field.Name || candidate.Name == mapped.UnmangledName)) return false;
        // The field type is instantiated with the field's generic context first; a bare generic
        // parameter is resolved directly only when allowGenericElement is set, and
        // TryGetAddressElement refuses it otherwise.
        var source = field.Signature.FieldType.InstantiateGenericTypes(GenericContext.FromField(field));
        TypeSignature element;
        if (allowGenericElement && source is GenericParameterSignature) element = resolver.Resolve(source);
        else if (!TryGetAddressElement(source, out element)) return false;
        if (element == null) return false;
        // Accessors come from the property named after the unmangled name, rebuilt on the resolved
        // declaring type; either may be absent.
        var property = resolved.Properties.SingleOrDefault(candidate => candidate.Name == mapped.UnmangledName);
        var getter = AddressAccessor(declaring, property?.GetMethod); var setter = AddressAccessor(declaring, property?.SetMethod);
        // A present accessor must fit the field: instance only for instance fields, the getter
        // parameterless and returning the element, the setter taking one element and returning
        // void. Any mismatch rejects the operation.
        if (getter != null && (getter.Signature.HasThis == isField || getter.Signature.ParameterTypes.Count != 0 || !SignatureComparer.Default.Equals(element, getter.Signature.ReturnType.InstantiateGenericTypes(GenericContext.FromMethod(getter))))) return false;
        if (setter != null && (setter.Signature.HasThis == isField || setter.Signature.ParameterTypes.Count != 1 || setter.Signature.ReturnType.ElementType != ElementType.Void || !SignatureComparer.Default.Equals(element, setter.Signature.ParameterTypes[0].InstantiateGenericTypes(GenericContext.FromMethod(setter))))) return false;
        var ownerByReference = false;
        // Instance fields need a non-null receiver at stack depth 0 whose type equals the
        // declaring type. A by-reference receiver is traced to its producer, and if the emitted
        // form is still by reference the owner half must dereference it.
        if (!isField) {
            if (declaring.IsValueType || !IsNativeArrayReference(declaring) || !TryGetStackValue(instruction, 0, out var receiver) || receiver.IsNull) return false;
            var receiverType = resolver.Resolve(receiver.Type);
            if (receiver.Type is ByReferenceTypeSignature) {
                receiverType = GetEmittedAddressReceiverType(receiverProducer);
                if (receiverType is ByReferenceTypeSignature byRef) { ownerByReference = true; receiverType = byRef.BaseType; }
            }
            if (!SignatureComparer.Default.Equals(receiverType, declaring)) return false;
        }
        // ReadOnly mirrors the original field being init-only.
        operation = new AddressOperation { SourceElement = source, Element = element, OwnerType = isField ? null : declaring, StaticOwnerType = isField ? declaring : null, DereferenceOwner = ownerByReference,
            ReadOnly = mapped.OriginalField.IsInitOnly, Getter = getter, Setter = setter, NativeFieldPointerName = mapped.PointerField.Name }; return true;
    }
    /// <summary>
    /// Gives the type the translated producer pushes. Ldarg yields the parameter type, or a by-ref
    /// of it for a native value this; ldarga always a by-ref. Ldloc and ldloca use the translated
    /// local, plain or by-ref. Any other producer yields null.
    /// </summary>
    private TypeSignature GetEmittedAddressReceiverType(CilInstruction producer) => producer?.Operand switch {
        Parameter parameter =>
            TargetParameter(parameter).ParameterType is var type
                ? producer.OpCode.Code switch { CilCode.Ldarg => IsNativeValueThis(parameter) ? type.MakeByReferenceType() : type,
                    CilCode.Ldarga => type.MakeByReferenceType(), _ => null }
                : null,
        CilLocalVariable draft when locals.TryGetValue(draft, out var translated) => producer.OpCode.Code switch {
            CilCode.Ldloc => translated.VariableType,
            CilCode.Ldloca => translated.VariableType.MakeByReferenceType(), _ => null },
        _ => null
    };
    /// <summary>
    /// Rebuilds the accessor as a member reference on the given declaring type, keeping its name
    /// and signature; null when the accessor is missing.
    /// </summary>
    private static IMethodDescriptor AddressAccessor(TypeSignature declaringType, MethodDefinition accessor) => accessor == null ? null
        : new MemberReference(declaringType.ToTypeDefOrRef(), accessor.Name, accessor.Signature);
    /// <summary>
    /// Accepts ldelema when the array at depth 1 has an element equal to the type token and the
    /// storage element, and the index at depth 0 is int32 or native int. Reference elements also
    /// need the storage element to pass IsNativeArrayReference. Example: ldelema int32 with an
    /// int32 index gives IndexType int32.
    /// </summary>
    private bool TryGetArrayAddress(CilInstruction instruction, out AddressOperation operation) {
        operation = null;
        if (instruction.Operand is not ITypeDefOrRef typeToken || !TryGetArrayOperand(instruction, 1, out var translatedArray, out var owner, out var storageElement))
            return false;
        if (!SignatureComparer.Default.Equals(typeToken.ToTypeSignature(), translatedArray.BaseType) ||
            !TryGetAddressElement(translatedArray.BaseType, out var element) || !SignatureComparer.Default.Equals(element, storageElement) ||
            !InteropTypeReferences.IsValueType(translatedArray.BaseType) && !IsNativeArrayReference(storageElement) || !TryGetStackValue(instruction, 0, out var index)) return false;
        var indexType = NumericStackValue(index.Type).Type;
        if (indexType?.ElementType is not (ElementType.I4 or ElementType.I)) return false;
        operation = new AddressOperation { SourceElement = translatedArray.BaseType, Element = storageElement, OwnerType = owner, IndexType = indexType }; return true;
    }
    /// <summary>
    /// Refuses generic parameters, pointers, by-refs, modified types, function pointers,
    /// managed-only storage and types with a native identity rejection; the resolved type must be a
    /// value type, System.String or pass IsNativeArrayReference. On the final false, element keeps
    /// the resolved value.
    /// </summary>
    private bool TryGetAddressElement(TypeSignature source, out TypeSignature element) {
        element = null; if (source is GenericParameterSignature or PointerTypeSignature or ByReferenceTypeSignature or CustomModifierTypeSignature or FunctionPointerTypeSignature || InteropRestorationPlan.For(context).ContainsManagedOnlyStorage(source) || InteropRestorationPlan.For(context).GetNativeIdentityRejection(source) != null) return false;
        element = resolver.Resolve(source);
        if (element == null || element is GenericParameterSignature or PointerTypeSignature or ByReferenceTypeSignature) return false;
        return element.IsValueType || element.FullName == "System.String" || IsNativeArrayReference(element);
    }
    /// <summary>
    /// Plans a call to a non-virtual, non-generic internal call through a restored form that
    /// accepts native reference locations. Static targets must be reached with call, and the
    /// translated owner must be the mapped type's new type.
    /// </summary>
    private bool TryPlanInternalReferenceCall(CilInstruction instruction, IMethodDescriptor method, ReferenceOrigins[] consumed, out ReferenceUse use) {
        use = null; var signature = method.Signature;
        if ((instruction.OpCode.Code != CilCode.Call && instruction.OpCode.Code != CilCode.Callvirt) ||
            !InteropDelegateContracts.HasStandardConvention(signature) || signature.GenericParameterCount != 0 ||
            method.Resolve() is not { IsConstructor: false, IsVirtual: false, IsAbstract: false, IsInternalCall: true,
                DeclaringType.GenericParameters.Count: 0 } target || target.IsStatic == signature.HasThis ||
            target.IsStatic && instruction.OpCode.Code != CilCode.Call) return false;
        var owner = method.DeclaringType?.ToTypeSignature(); var translatedType = resolver.ResolveRaw(owner, true);
        var resolved = translatedType?.Resolve();
        var mapped = context.TryGetAssemblyByName(target.DeclaringModule.Assembly.Name)?.TryGetTypeByName(target.DeclaringType.FullName);
        if (resolved == null || mapped == null || !ReferenceEquals(mapped.NewType, resolved)) return false;
        var restored = mapped.TryGetRestoredInternalCall(target);
        // consumed holds reference origins for each stack argument, receiver first when prefix is
        // 1, so its length must be count plus prefix.
        var prefix = target.IsStatic ? 0 : 1; var count = signature.ParameterTypes.Count;
        if (restored == null || consumed.Length != count + prefix || restored.Target.Parameters.Count != count ||
            restored.Target.IsStatic != target.IsStatic || resolved.GenericParameters.Count != 0) return false;
        // The receiver may not be a tracked reference, must not be a value type, and lies count
        // slots below the top, beneath all arguments.
        if (prefix != 0 && (consumed[0] != null || InteropTypeReferences.IsValueType(owner) ||
            !IsNativeArrayReference(translatedType) || !NativeValueArgumentMatches(instruction, count, owner))) return false;
        var planned = new ReferenceCall { Owner = translatedType, InternalCall = restored, Parameters = new TypeSignature[count],
            References = new bool[count], NativeReferences = new bool[count] };
        // A non-void return must be an allowed element and equal the restored return; a void
        // return is compared with Void.
        if (signature.ReturnType.ElementType != ElementType.Void && !TryGetAddressElement(signature.ReturnType, out planned.Result)) return false;
        if (!SignatureComparer.Default.Equals(restored.Target.Signature.ReturnType, planned.Result ?? imports.Module.CorLibTypeFactory.Void)) return false;
        var hasNative = false;
        // Argument depths count from the top: with three parameters the first is at depth 2 and
        // the last at depth 0. Arguments with reference origins must be by-ref to a writable
        // location and become native references.
        for (var index = 0; index < count; index++) {
            var argument = signature.ParameterTypes[index];
            if (!TryGetAddressElement((argument as ByReferenceTypeSignature)?.BaseType ?? argument, out planned.Parameters[index])) return false;
            planned.References[index] = argument is ByReferenceTypeSignature;
            var expected = argument is ByReferenceTypeSignature ? planned.Parameters[index].MakeByReferenceType() : planned.Parameters[index];
            if (!SignatureComparer.Default.Equals(restored.Target.Parameters[index].ParameterType, expected)) return false;
            var origins = consumed[index + prefix];
            if (origins != null) {
                if (argument is not ByReferenceTypeSignature reference || !TryGetWritableCallLocation(origins, reference.BaseType,
                    out _, false, false, false)) return false;
                planned.NativeReferences[index] = true; hasNative = true;
            } else if (!NativeValueArgumentMatches(instruction, count - index - 1, argument)) return false;
        }
        // A call with no native reference argument is not planned here.
        if (!hasNative) return false;
        use = new ReferenceUse { Call = planned }; return true;
    }
    /// <summary>
    /// Pops the arguments into typed locals: native references as InteropReferenceLocation, by-refs
    /// as by-ref locals, plain values after storage conversion. The receiver is then spilled and
    /// reloaded so it can be kept alive after the call. Returns the leading nop.
    /// </summary>
    private CilInstruction EmitScopedInternalCall(ReferenceCall call) {
        var importer = imports.Module.DefaultImporter; var reference = importer.ImportTypeSignature(typeof(InteropReferenceLocation));
        var temporaries = new CilLocalVariable[call.Parameters.Length]; var marker = body.Add(CilOpCodes.Nop);
        // Treat reference and wrapper arguments as locals, then load in source order.
        for (var index = temporaries.Length - 1; index >= 0; index--) {
            var type = call.NativeReferences[index] ? reference : call.References[index] ? call.Parameters[index].MakeByReferenceType() : call.Parameters[index];
            temporaries[index] = AddArrayLocal(type);
            if (!call.References[index]) EmitArrayStoreConversion(ArrayStorageType(call.Parameters[index]));
            body.Add(CilOpCodes.Stloc, temporaries[index]);
        }
        CilLocalVariable owner = null;
        // The receiver lies beneath the arguments, so it can only be stored once all of them are
        // popped.
        if (!call.InternalCall.Original.IsStatic) { owner = AddArrayLocal(call.Owner); body.Add(CilOpCodes.Stloc, owner); body.Add(CilOpCodes.Ldloc, owner); }
        foreach (var temporary in temporaries) body.Add(CilOpCodes.Ldloc, temporary);
        // The adapter is chosen using the NativeReferences flags, matching the
        // InteropReferenceLocation locals loaded above.
        body.Add(CilOpCodes.Call, importer.ImportMethod(call.InternalCall.GetScopedAdapter(call.NativeReferences)));
        if (owner != null) EmitAddressKeepAlive(owner);
        return marker;
    }
}
