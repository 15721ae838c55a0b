/*
 * Rewrites individual CIL instructions of a source method into the target method's body, and
 * checks them first. The checks cover private EventDebugger fields, EventTrace base-constructor
 * calls, the stack values that calls and stores consume, and lookups of a source method's
 * counterpart on a native-mapped type. The methods share the translator's instance state: the
 * emitted instruction list (body), the imported references, the type context, the resolver,
 * sourceMethod, target, ownerType and currentInstruction. The Try* methods return false when they
 * do not apply to an instruction. Otherwise they return true, with either the first emitted
 * instruction or a FailInstruction placeholder. The validators report problems through Fail and
 * return its result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Il2CppInterop.Runtime;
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
    /// Emits a callvirt to the array's element indexer, choosing set_Item for stores and get_Item
    /// for loads. The indexer is instantiated for the element type and imported into the target
    /// module. The array, the index and, for a store, the value must already be on the stack in
    /// that order.
    /// </summary>
    CilInstruction EmitArrayAccessor(bool setter, TypeSignature element)
    {
        var method = setter ? imports.Il2CppArrayBase_set_Item.Get(element) : imports.Il2CppArrayBase_get_Item.Get(element);
        return body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(method));
    }

    /// <summary>
    /// Discards any existing body and installs a fresh one that throws NotSupportedException. The
    /// message is prefixed with "Method unstripping failed: " and names the method, so any call to
    /// the method surfaces the failure at run time.
    /// </summary>
    internal static void ReplaceBodyWithException(MethodDefinition method, InteropRuntimeReferences imports)
    {
        method.CilMethodBody = new CilMethodBody();
        var body = method.CilMethodBody.Instructions;
        // The (string) constructor reference is built by hand from the imported exception type, an
        // instance signature returning void, and one string parameter.
        var ctor = new MemberReference(imports.Module.DefaultImporter.ImportTypeSignature(typeof(NotSupportedException)).ToTypeDefOrRef(), ".ctor", MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.String));
        body.Add(CilOpCodes.Ldstr, "Method unstripping failed: " + method.FullName);
        body.Add(CilOpCodes.Newobj, ctor);
        body.Add(CilOpCodes.Throw);
        body.Add(CilOpCodes.Ret);
    }

    /// <summary>
    /// Handles field opcodes whose declaring type is EventDebugger. It returns false only when the
    /// name does not match or the owner is not recognised. In every other case it returns true,
    /// either with accessor calls emitted in place of the CLR field access or with a failure
    /// instruction explaining which contract broke.
    /// </summary>
    [SuppressMessage("Maintainability", "CA1502:Avoid Excessive Complexity",
        Justification = "This is one path over source raw-field contract states.")]
    bool TryTranslateEventDebuggerField(
        CilOpCode code, IFieldDescriptor reference, out CilInstruction? translated)
    {
        translated = null;
        // The cheap full-name test runs before any resolution, so unrelated fields cost one string
        // comparison.
        if (reference.DeclaringType?.FullName != "UnityEngine.UIElements.EventDebugger")
        {
            return false;
        }

        TypeDefinition? sourceOwner = reference.DeclaringType?.Resolve();
        if (!InteropEventDebuggerFields.IsOwner(sourceOwner))
        {
            return false;
        }

        FieldDefinition? source = reference.Resolve();
        // All of these must hold. The access must come from a method of the owning type itself,
        // and the field must be declared on that type. The owner must map to the native owner
        // type, the field must have an accessor description, and the referenced signature must
        // equal the resolved definition's.
        if (sourceOwner != sourceMethod.DeclaringType ||
            source?.DeclaringType != sourceOwner ||
            !InteropEventDebuggerFields.HasOwner(sourceOwner, ownerType, imports, resolver) ||
            !InteropEventDebuggerFields.TryDescribe(source, out var field) ||
            !SignatureComparer.Default.Equals(reference.Signature, source.Signature))
        {
            translated = FailInstruction("event-debugger-field-contract",
                "The debugger state requires the original private field and unchanged native owner.");
            return true;
        }

        switch (code.Code)
        {
            // Only plain loads and stores can become accessor calls; every other opcode falls to
            // the default case.
            case CilCode.Ldfld or CilCode.Stfld:
                bool write = code.Code == CilCode.Stfld;
                // A readonly field may be written only inside an instance constructor. A store
                // from a static constructor or from an ordinary method is rejected.
                if (write && source.IsInitOnly && (!sourceMethod.IsConstructor || sourceMethod.IsStatic))
                {
                    translated = FailInstruction("event-debugger-readonly-field",
                        "Readonly debugger state can only be assigned by its constructor.");
                    return true;
                }

                var storage = resolver.Resolve(source.Signature.FieldType);
                var plan = InteropRestorationPlan.For(context);
                // The field type must resolve to a restored type that keeps a native identity. A
                // type the plan rejects, or one lowered to managed collection storage, would have
                // no native object to hand to the accessor.
                if (storage is null ||
                    plan.GetNativeIdentityRejection(source.Signature.FieldType) is not null ||
                    InteropManagedCollectionLowering.IsStorage(context, source.Signature.FieldType))
                {
                    translated = FailInstruction("event-debugger-native-field-identity",
                        "Debugger state must retain native objects, not CLR collection payloads.");
                    return true;
                }

                var accessor = InteropEventDebuggerFields.ImportAccessor(imports, write ? field.Write : field.Read);
                // The offset is pushed as an int32 only when it is zero or positive; a negative
                // offset emits no argument. translated therefore holds the first emitted
                // instruction: the offset load when present, otherwise the call.
                if (field.Offset >= 0)
                {
                    translated = body.Add(CilOpCodes.Ldc_I4, field.Offset);
                }

                var call = body.Add(CilOpCodes.Call, accessor);
                translated ??= call;
                // A read of a reference-typed field is followed by a cast from the accessor's
                // return type to the resolved storage type. Writes and value-typed reads need no
                // cast.
                if (!write && !storage.IsValueType)
                {
                    InteropEventDebuggerFields.EmitOwnedCast(
                        target.CilMethodBody!, imports, accessor.Signature!.ReturnType, storage);
                }
                return true;

            default:
                translated = FailInstruction("event-debugger-field-address",
                    "Native debugger state cannot expose a CLR field address or token.");
                return true;
        }
    }

    ///<summary>Base construction of EventTrace or one of its preserved
    /// declarations must match the restored native type's prepared initializer.</summary>
    bool TryTranslateEventTraceBaseConstructor(
        CilOpCode code, IMethodDescriptor method, out CilInstruction? translated)
    {
        // The method applies only to a call of a constructor made from a restored reference
        // initializer that is itself the target being emitted. The owner must be prepared or
        // mapped to the EventDebugger owner, and the callee's declaring type must have the same
        // full name as the source type's base type.
        translated = null;
        if (code.Code != CilCode.Call ||
            method.Name != ".ctor" ||
            (!InteropNativeEventDebuggerTypes.IsPrepared(ownerType.OriginalType) &&
             !InteropEventDebuggerFields.HasOwner(sourceMethod.DeclaringType!, ownerType, imports, resolver)) ||
            ownerType.TryGetRestoredReferenceInitializer(sourceMethod) != target ||
            method.DeclaringType?.FullName != sourceMethod.DeclaringType!.BaseType?.FullName)
        {
            return false;
        }

        // The base call must be a non-generic instance constructor returning void with the
        // standard calling convention. A generic method instantiation is rejected.
        if (method is MethodSpecification ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature is not { HasThis: true, GenericParameterCount: 0 } ||
            method.Signature.ReturnType.ElementType != ElementType.Void)
        {
            translated = FailInstruction("event-trace-base-constructor-contract",
                "The base initializer signature differs from its declaration.");
            return true;
        }

        // For the parameterless System.Object constructor, when the array-segment lowering reports
        // a source contract, the call is replaced by a pop. This drops the receiver the call would
        // have consumed and leaves the stack balanced.
        if (method.DeclaringType.FullName == "System.Object" &&
            method.Signature.ParameterTypes.Count == 0 &&
            method.DeclaringType is ITypeDefOrRef baseType &&
            InteropArraySegmentLowering.HasSourceContract(baseType))
        {
            translated = body.Add(CilOpCodes.Pop);
            return true;
        }

        // The base constructor is looked up by its assembly name and declaring type's full name.
        // That type's restored initializer is then used only if the type is prepared, if it is the
        // direct base of the new owner type, and if the signatures match exactly.
        var sourceBase = method.Resolve();
        var owner = sourceBase is null ? null :
            context.TryGetAssemblyByName(sourceBase.DeclaringModule!.Assembly!.Name!)?
                .TryGetTypeByName(sourceBase.DeclaringType!.FullName);
        var restored = owner?.TryGetRestoredReferenceInitializer(sourceBase);
        if (restored is null ||
            !InteropNativeEventDebuggerTypes.IsPrepared(owner!.OriginalType) ||
            ownerType.NewType.BaseType?.Resolve() != owner.NewType ||
            !SignatureComparer.Default.Equals(method.Signature, sourceBase.Signature))
        {
            translated = FailInstruction("event-trace-base-initializer-unavailable",
                "The prepared trace base has no same-object initializer.");
            return true;
        }

        // Calling the base's restored initializer runs it on the same object that the original
        // base constructor call received.
        translated = body.Add(CilOpCodes.Call,
            imports.Module.DefaultImporter.ImportMethod(restored));
        return true;
    }

    /// <summary>
    /// Recognises the base System.Object constructor call inside an instance constructor of a
    /// wholly new reference type (one with no original native type) that derives directly from
    /// Object. The call takes no arguments, so the receiver sits on top of the stack at depth 0 and
    /// must resolve to the source declaring type.
    /// </summary>
    bool IsManagedObjectConstructor(CilOpCode code, IMethodDescriptor method) =>
        code.Code == CilCode.Call &&
        method.Name == ".ctor" &&
        InteropRestoredUnmanagedDelegateSupport.IsSystemType(method.DeclaringType, "System.Object") &&
        method.Signature?.ParameterTypes.Count == 0 &&
        target.IsConstructor &&
        !target.IsStatic &&
        ownerType.OriginalType is null &&
        !ownerType.NewType.IsValueType &&
        InteropRestoredUnmanagedDelegateSupport.IsSystemType(ownerType.NewType.BaseType, "System.Object") &&
        TryGetStackValue(currentInstruction, 0, out var receiver) &&
        receiver.Type?.Resolve() == sourceMethod.DeclaringType;

    /// <summary>
    /// Same check for a base System.Exception constructor taking either nothing or a single string.
    /// The source type must be a managed exception, and the new type's base must be exactly
    /// Exception.
    /// </summary>
    bool IsManagedExceptionConstructor(CilOpCode code, IMethodDescriptor method)
    {
        if (code.Code != CilCode.Call || method.Name != ".ctor" ||
            !InteropRestoredUnmanagedDelegateSupport.IsSystemType(method.DeclaringType, "System.Exception") ||
            method.Signature is not { HasThis: true, GenericParameterCount: 0, ParameterTypes.Count: <= 1 } signature ||
            !InteropDelegateContracts.HasStandardConvention(signature) ||
            signature.ReturnType.ElementType != ElementType.Void ||
            (signature.ParameterTypes.Count == 1 && signature.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.String }) ||
            !sourceMethod.IsConstructor || sourceMethod.IsStatic ||
            !target.IsConstructor || target.IsStatic ||
            ownerType.OriginalType is not null ||
            !InteropRestoredTypeSupport.IsManagedException(sourceMethod.DeclaringType) ||
            !SignatureComparer.Default.Equals(
                ownerType.NewType.BaseType?.ToTypeSignature(),
                imports.Module.DefaultImporter.ImportTypeSignature(typeof(Exception))))
        {
            return false;
        }

        // The receiver lies beneath the arguments, so its depth equals the argument count: 0 for
        // Exception(), 1 for Exception(string).
        return TryGetStackValue(currentInstruction, signature.ParameterTypes.Count, out var receiver) &&
            receiver.Type?.Resolve() == sourceMethod.DeclaringType;
    }

    ///<summary>Recovers the source parameter type; the implicit receiver of a
    /// generic value type is passed by reference.</summary>
    TypeSignature? SourceParameterType(Parameter parameter)
    {
        // A negative index denotes the implicit this parameter. Explicit parameters, and this on a
        // non-generic type, keep their declared type unchanged.
        if (parameter.Index >= 0 || sourceMethod.DeclaringType!.GenericParameters.Count == 0)
        {
            return parameter.ParameterType;
        }
        var owner = SourceDeclaringType(sourceMethod.DeclaringType!);
        // For a generic struct the receiver is a managed reference to the instantiated type, so
        // the type is wrapped as byref. A generic class receiver is passed as the instance itself.
        return sourceMethod.DeclaringType!.IsValueType ? owner.MakeByReferenceType() : owner;
    }

    /// <summary>
    /// Builds the declaring type instantiated over method generic parameters. For example, an owner
    /// with two generic parameters becomes Owner&lt;!!0, !!1&gt;, where each argument i is
    /// GenericParameterType.Method with index i.
    /// </summary>
    static TypeSignature SourceDeclaringType(TypeDefinition owner)
    {
        if (owner.GenericParameters.Count == 0)
        {
            return owner.ToTypeSignature();
        }
        var signature = new GenericInstanceTypeSignature(owner, owner.IsValueType);
        for (int i = 0; i < owner.GenericParameters.Count; i++)
        {
            signature.TypeArguments.Add(new GenericParameterSignature(owner.DeclaringModule!, GenericParameterType.Method, i));
        }
        return signature;
    }

    ///<summary>Native restored storage may cross only coherent native
    /// identities. A CLR-only container has no identity for descriptor marshalling.</summary>
    bool NativeMethodStorageCompatible(CilOpCode code, IMethodDescriptor method)
    {
        // Rejects a call when any declared type or any actual stack value belongs to CLR-only
        // restored storage, because such a container has no native identity to marshal.
        var plan = InteropRestorationPlan.For(context);
        if (plan.ContainsManagedOnlyStorage(method.Signature!.ReturnType))
        {
            return Fail("managed-storage-native-call", "A native method cannot return a CLR-only restored container.", currentInstruction);
        }
        for (int i = 0; i < method.Signature.ParameterTypes.Count; i++)
        {
            // The last argument is on top of the stack, so parameter i is read at depth count - i
            // - 1. With three parameters, parameter 0 is at depth 2 and parameter 2 at depth 0.
            if (plan.ContainsManagedOnlyStorage(method.Signature.ParameterTypes[i]) ||
                TryGetStackValue(currentInstruction, method.Signature.ParameterTypes.Count - i - 1, out var argument) &&
                plan.ContainsManagedOnlyStorage(argument.Type))
            {
                return Fail("managed-storage-native-call", "A CLR-only restored container cannot be passed to a native method.", currentInstruction);
            }
        }
        // A newobj has no receiver on the stack. For other instance calls the receiver lies at
        // depth equal to the parameter count, and a byref receiver, as with struct calls, is
        // checked by its element type.
        if (code.Code != CilCode.Newobj &&
            method.Signature.HasThis &&
            TryGetStackValue(currentInstruction, method.Signature.ParameterTypes.Count, out var receiver))
        {
            var receiverType = receiver.Type is ByReferenceTypeSignature reference ?
                reference.BaseType : receiver.Type;
            if (receiverType is not null && plan.GetNativeIdentityRejection(receiverType) is not null)
            {
                return Fail("managed-storage-native-receiver", "The receiver has no native object identity for this method.", currentInstruction);
            }
        }
        return true;
    }

    ///<summary>Validates generic uses and the values a call or store consumes
    /// against their managed storage contract.</summary>
    bool ValidateManagedStorageAssignment(CilInstruction instruction)
    {
        // Any type argument containing a span fails at once, because no lifetime contract exists
        // for it in a generic call.
        if (instruction.Operand is MethodSpecification generic)
        {
            foreach (var argument in generic.Signature!.TypeArguments)
            {
                if (InteropSpanLowering.ContainsSpan(context, argument))
                {
                    return Fail("ref-like-generic-call",
                        "This generic call has no span lifetime contract.", instruction);
                }
            }
        }
        // Instructions already claimed by native job handling, shared static factories, or
        // unmanaged delegate calls with a known signature skip the remaining storage checks.
        if (nativeJobInstructions.ContainsKey(instruction) ||
            sharedStaticFactories.ContainsKey(instruction) ||
            unmanagedDelegateCalls.TryGetValue(instruction, out var unmanagedDelegate) && unmanagedDelegate.Signature is not null)
        {
            return true;
        }
        // The operand's type, the declaring type of any member operand, and each generic method
        // argument must each pass the managed generic-use check.
        if (instruction.Operand is ITypeDefOrRef typeReference && !ValidateManagedGenericUse(typeReference.ToTypeSignature()) ||
            instruction.Operand is IMemberDescriptor member && !ValidateManagedGenericUse(member.DeclaringType?.ToTypeSignature()))
        {
            return false;
        }
        if (instruction.Operand is MethodSpecification methodSpecification)
        {
            foreach (var argument in methodSpecification.Signature!.TypeArguments)
            {
                if (!ValidateManagedGenericUse(argument))
                {
                    return false;
                }
            }
        }

        switch (instruction.OpCode.Code)
        {
            // For calls, each parameter type is instantiated in the callee's generic context and
            // compared with the stack value at depth count - i - 1. Base Object constructor calls
            // and bridged delegate constructors are exempt.
            case CilCode.Call or CilCode.Callvirt or CilCode.Newobj:
                if (instruction.Operand is IMethodDescriptor call &&
                    call.Signature is not null && !IsManagedObjectConstructor(instruction.OpCode, call) &&
                    !IsBridgedDelegateConstructor(instruction))
                {
                    for (int i = 0; i < call.Signature.ParameterTypes.Count; i++)
                    {
                        if (!ManagedStorageAssignmentCompatible(
                            instruction,
                            call.Signature.ParameterTypes[i].InstantiateGenericTypes(
                                GenericContext.FromMethod(call)),
                            call.Signature.ParameterTypes.Count - i - 1))
                        {
                            return false;
                        }
                    }
                }
                break;
            case CilCode.Stloc or CilCode.Starg or CilCode.Stfld or CilCode.Stsfld or CilCode.Stobj or CilCode.Stind_Ref or CilCode.Ret:
                // The destination comes from the operand: a local, a parameter, a field
                // instantiated in its own generic context, or the type of stobj. For stind.ref it
                // is the pointee of the address one slot below the value. For ret it is the source
                // return type. The stored value is always at depth 0.
                var destination =
                    instruction.Operand is CilLocalVariable local ? local.VariableType :
                    instruction.Operand is Parameter parameter ? parameter.ParameterType :
                    instruction.Operand is IFieldDescriptor field ?
                        field.Signature?.FieldType.InstantiateGenericTypes(GenericContext.FromField(field)) :
                    instruction.Operand is ITypeDefOrRef typeOperand ? typeOperand.ToTypeSignature() :
                    instruction.OpCode.Code == CilCode.Stind_Ref &&
                        TryGetStackValue(instruction, 1, out var destinationPointer) &&
                        destinationPointer.Type is ByReferenceTypeSignature pointerType ?
                            pointerType.BaseType :
                    instruction.OpCode.Code == CilCode.Ret ? sourceReturnType : null;
                return ManagedStorageAssignmentCompatible(instruction, destination, 0);
        }
        return true;
    }

    ///<summary>Managed storage can cross only an identity or lossless CoreCLR reference conversion.</summary>
    bool ManagedStorageAssignmentCompatible(
        CilInstruction instruction, TypeSignature? destination, int depth)
    {
        // An unknown destination, an untracked stack slot, or a null literal is accepted without
        // further checks.
        if (destination is null || !TryGetStackValue(instruction, depth, out var source) || source.IsNull)
        {
            return true;
        }
        // Storing an Object-typed value into a generic parameter is rejected, because a native
        // boxed object would need unbox.any first.
        if (destination is GenericParameterSignature &&
            source.Type?.FullName == "System.Object")
        {
            return Fail("generic-unbox-required",
                "A native boxed object cannot be stored as an unknown generic value without unbox.any.",
                instruction);
        }
        var plan = InteropRestorationPlan.For(context);
        // Only assignments where either side involves CLR-only storage need proof; everything else
        // passes here.
        if (!plan.ContainsManagedOnlyStorage(source.Type) &&
            !plan.ContainsManagedOnlyStorage(destination))
        {
            return true;
        }
        if (InteropManagedCollectionLowering.CanAssign(context, source.Type, destination))
        {
            return true;
        }
        // The value passes if the restoration plan proves a managed reference conversion or the
        // two signatures are identical. Otherwise the result is whatever Fail returns.
        return plan.CanAssignManagedReference(source.Type, destination) ||
            SignatureComparer.Default.Equals(source.Type, destination) ||
            Fail("managed-storage-assignment",
                "CLR-only storage requires a proven managed assignment; native object/interface conversion is unavailable.",
                instruction);
    }

    ///<summary>An original base is managed; the native mapping is searched only
    /// through its assembly and generic definition name.</summary>
    InteropTypeContext? FindMappedSourceOwner(TypeSignature? source)
    {
        // A null source has no mapping.
        if (source is null)
        {
            return null;
        }
        // A generic instance is looked up by its generic definition, so a source of List<int> is
        // searched as the List`1 type in its own assembly.
        var baseType = source is GenericInstanceTypeSignature generic ?
            generic.GenericType.ToTypeSignature() : source;
        return context.TryGetTypeByName(
            InteropRestoredTypeSupport.GetAssemblyName(baseType), baseType.FullName);
    }

    ///<summary>Finds the single method of an original native mapping whose restored
    /// signature matches, or which is the getter of the call's span borrow root.</summary>
    InteropMethodContext? FindMappedNativeMethod(
        IMethodDescriptor source, InteropTypeContext owner)
    {
        // Only owners with an original native type and standard-convention sources can be matched.
        if (owner.OriginalType is null ||
            !InteropDelegateContracts.HasStandardConvention(source.Signature))
        {
            return null;
        }
        // Every source type is resolved to its restored equivalent. If any single type fails to
        // resolve, no match is attempted.
        var returnType = resolver.Resolve(source.Signature!.ReturnType);
        if (returnType is null)
        {
            return null;
        }
        // The rebuilt signature keeps the source's instance or static shape and its generic
        // parameter count.
        var signature = source.Signature.HasThis
            ? MethodSignature.CreateInstance(returnType, source.Signature.GenericParameterCount)
            : MethodSignature.CreateStatic(returnType, source.Signature.GenericParameterCount);
        foreach (var parameter in source.Signature.ParameterTypes)
        {
            var restoredParameter = resolver.Resolve(parameter);
            if (restoredParameter is null)
            {
                return null;
            }
            signature.ParameterTypes.Add(restoredParameter);
        }

        InteropMethodContext? result = null;
        foreach (var method in owner.Methods)
        {
            var original = method.OriginalMethod;
            // A candidate is skipped when its name differs or its static-ness contradicts the
            // source; IsStatic equal to HasThis means a mismatch. It is also skipped when its
            // restored signature differs, unless it is the getter of the source's native span
            // borrow root.
            if (original.Name != source.Name ||
                original.IsStatic == source.Signature.HasThis ||
                !SignatureComparer.Default.Equals(method.NewMethod.Signature, signature) &&
                (FindNativeSpanBorrow(source) is not { Root: not null } root ||
                    root.Getter != method))
            {
                continue;
            }
            // A second match makes the lookup ambiguous, so the method returns null rather than
            // pick one.
            if (result is not null)
            {
                return null;
            }
            result = method;
        }
        return result;
    }
}
