/*
 * Rewrites a call carrying a CIL `constrained.` prefix into something the rewritten module can
 * run, or rejects it. Each Try method runs a chain of checks on the receiver, on the called slot's
 * signature and on the stack value under the call's arguments, which must be a managed pointer to
 * exactly the receiver type. On success, three of the methods append an `ldstr` of a mapped
 * method-info pointer field name and a call to a generic helper in InteropGenericValueSupport. The
 * enum path appends an `ldobj` plus a `Box` call instead. TryPlanConstrainedValueCall emits
 * nothing and only picks a concrete implementation method. All of them read the class's shared
 * sourceMethod, context, resolver and imports, and append to body, so a false return must come
 * before any instruction is added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AsmResolver.Collections;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using InteropInlineParameters = System.Collections.Generic.Dictionary<int, AsmResolver.PE.DotNet.Cil.CilInstruction>;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Handles `constrained. T callvirt object::ToString()` where T is a generic parameter. Stack
    /// depth 0 is used because ToString takes no arguments, so the top of the stack must be the
    /// receiver's address. The output instruction is the first one appended, which lets the caller
    /// treat the ldstr/call pair as the replacement sequence.
    /// </summary>
    private bool TryTranslateConstrainedObjectToString(CilInstruction prefix, TypeSignature receiver, IMethodDescriptor method, out CilInstruction? conversion)
    {
        // Cleared before any check so every false return leaves the out value null.
        conversion = null;
        var signature = method.Signature!;
        var corLib = sourceMethod!.DeclaringModule!.CorLibTypeFactory;
        if (receiver is not GenericParameterSignature
            || method is MethodSpecification
            || method.Name != "ToString"
            || !SignatureComparer.Default.Equals(method.DeclaringType, corLib.Object.Type)
            || !InteropDelegateContracts.HasStandardConvention(signature)
            || !signature.HasThis
            || signature.GenericParameterCount != 0
            || signature.ParameterTypes.Count != 0
            || !SignatureComparer.Default.Equals(signature.ReturnType, corLib.String)
            || !TryGetStackValue(prefix, 0, out var receiverAddress)
            || receiverAddress.Type is not ByReferenceTypeSignature receiverReference
            || !SignatureComparer.Default.Equals(receiverReference.BaseType, receiver))
        {
            return false;
        }

        // The mapped native Object.ToString must expose a method-info pointer field and be an
        // instance, virtual, non-abstract method, since its field name is what the helper
        // receives.
        var objectType = context.CorLib.GetTypeByName("System.Object");
        var rewrittenReceiver = resolver.Resolve(receiver);
        if (rewrittenReceiver is null
            || objectType?.OriginalType is null
            || FindMappedNativeMethod(method, objectType) is not { NonGenericMethodInfoPointerField: not null } nativeObjectMethod
            || nativeObjectMethod.OriginalMethod.IsStatic
            || !nativeObjectMethod.OriginalMethod.IsVirtual
            || nativeObjectMethod.OriginalMethod.IsAbstract)
        {
            return false;
        }

        // The helper is instantiated with the rewritten receiver first and the rewritten
        // System.Object type second.
        var helper = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.ConstrainedObjectToString))!);
        conversion = body.Add(CilOpCodes.Ldstr, nativeObjectMethod.NonGenericMethodInfoPointerField!.Name!);
        body.Add(CilOpCodes.Call, helper.MakeGenericInstanceMethod(rewrittenReceiver, objectType.NewType.ToTypeSignature()));
        return true;
    }

    /// <summary>
    /// Handles a constrained ToString or GetHashCode from object on an enum receiver. Only these
    /// two names produce an expected return type; any other name, such as Equals, gets null and is
    /// rejected.
    /// </summary>
    private bool TryTranslateConstrainedEnumObjectCall(CilInstruction prefix, TypeSignature receiver, IMethodDescriptor method, out CilInstruction? conversion)
    {
        conversion = null;
        var signature = method.Signature!;
        var corLib = sourceMethod!.DeclaringModule!.CorLibTypeFactory;
        TypeSignature? expectedReturn = method.Name switch
        {
            "ToString" => corLib.String,
            "GetHashCode" => corLib.Int32,
            _ => null
        };
        // The receiver must be a plain TypeDefOrRef that resolves to an enum and is not rejected
        // by the restoration plan. The return type must match the switch result exactly, for
        // example Int32 for GetHashCode.
        if (receiver is not TypeDefOrRefSignature
            || receiver.Resolve() is not { IsEnum: true }
            || method is MethodSpecification
            || expectedReturn is null
            || !SignatureComparer.Default.Equals(method.DeclaringType, corLib.Object.Type)
            || !InteropDelegateContracts.HasStandardConvention(signature)
            || !signature.HasThis
            || signature.GenericParameterCount != 0
            || signature.ParameterTypes.Count != 0
            || !SignatureComparer.Default.Equals(signature.ReturnType, expectedReturn)
            || InteropRestorationPlan.For(context).GetNativeIdentityRejection(receiver) is not null
            || !TryGetStackValue(prefix, 0, out var receiverAddress)
            || receiverAddress.Type is not ByReferenceTypeSignature receiverReference
            || !SignatureComparer.Default.Equals(receiverReference.BaseType, receiver))
        {
            return false;
        }

        var rewrittenReceiver = resolver.Resolve(receiver);
        // The rewritten type is checked again because a mapping that turns the enum into a
        // non-enum would make the ldobj/Box pair wrong.
        if (rewrittenReceiver?.Resolve() is not { IsEnum: true })
        {
            return false;
        }

        var objectType = context.CorLib.GetTypeByName("System.Object").NewType.ToTypeSignature();
        var helper = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.Box))!);
        // Only the value load from the receiver address and the Box<enum, Object> call are
        // appended here; the ToString or GetHashCode call itself is not part of what this method
        // adds.
        conversion = body.Add(CilOpCodes.Ldobj, rewrittenReceiver.ToTypeDefOrRef());
        body.Add(CilOpCodes.Call, helper.MakeGenericInstanceMethod(rewrittenReceiver, objectType));
        return true;
    }

    /// <summary>
    /// Handles a zero-argument interface call on a method-level generic parameter that has the
    /// `struct` constraint. The slot must come from a non-generic interface, and its return type
    /// must be passable by value: not a byref, pointer or function pointer, and free of generic
    /// parameters.
    /// </summary>
    private bool TryTranslateConstrainedGenericValue(CilInstruction prefix, TypeSignature receiver, IMethodDescriptor slot, out CilInstruction? copy)
    {
        copy = null;
        if (receiver is not GenericParameterSignature parameter
            || parameter.ParameterType != GenericParameterType.Method
            || parameter.Index >= sourceMethod!.GenericParameters.Count
            || slot is MethodSpecification
            || slot.DeclaringType?.ToTypeSignature() is not TypeDefOrRefSignature ownerSignature
            || !InteropDelegateContracts.HasStandardConvention(slot.Signature)
            || !slot.Signature.HasThis
            || slot.Signature.GenericParameterCount != 0
            || slot.Signature.ParameterTypes.Count != 0
            || slot.Signature.ReturnType is ByReferenceTypeSignature or PointerTypeSignature or FunctionPointerTypeSignature
            || InteropRestoredGenericSupport.ContainsGenericParameter(slot.Signature.ReturnType)
            || !TryGetStackValue(prefix, 0, out var receiverAddress)
            || receiverAddress.Type is not ByReferenceTypeSignature receiverReference
            || !SignatureComparer.Default.Equals(receiverReference.BaseType, receiver))
        {
            return false;
        }

        var genericParameter = sourceMethod.GenericParameters[parameter.Index];
        // Rejects when the `struct` constraint is missing, and also when the generic parameter
        // lists the slot's declaring type among its constraints.
        if ((genericParameter.Attributes & GenericParameterAttributes.NotNullableValueTypeConstraint) == 0
            || genericParameter.Constraints.Any(constraint => SignatureComparer.Default.Equals(constraint.Constraint, slot.DeclaringType)))
        {
            return false;
        }

        var owner = FindMappedSourceOwner(ownerSignature);
        // A generic interface owner is rejected here; TryTranslateConstrainedInterface accepts
        // those.
        if (owner?.OriginalType is not { IsInterface: true } || owner.OriginalType.GenericParameters.Count != 0)
        {
            return false;
        }

        var nativeSlot = FindMappedNativeMethod(slot, owner);
        if (nativeSlot is not { NonGenericMethodInfoPointerField: not null }
            || nativeSlot.OriginalMethod.IsStatic
            || !nativeSlot.OriginalMethod.IsVirtual
            || nativeSlot.OriginalMethod.Signature!.GenericParameterCount != 0)
        {
            return false;
        }

        var restorationPlan = InteropRestorationPlan.For(context);
        var returnOriginal = slot.Signature.ReturnType;
        // A void return is skipped for the rejection check because only a real return type has a
        // native identity to test.
        if (restorationPlan.GetNativeIdentityRejection(ownerSignature) is not null
            || (returnOriginal.ElementType != ElementType.Void && restorationPlan.GetNativeIdentityRejection(returnOriginal) is not null))
        {
            return false;
        }

        var rewrittenReceiver = resolver.Resolve(receiver);
        var rewrittenOwner = resolver.Resolve(ownerSignature);
        var rewrittenReturn = resolver.Resolve(returnOriginal);
        if (rewrittenReceiver is null || rewrittenOwner is null || rewrittenReturn is null)
        {
            return false;
        }

        // A void slot uses the two-type-argument helper (receiver, owner), and a valued slot uses
        // the three-argument one that adds the rewritten return type.
        var isVoid = rewrittenReturn.ElementType == ElementType.Void;
        var abi = typeof(InteropGenericValueSupport).GetMethod(isVoid ? nameof(InteropGenericValueSupport.ConstrainedValueVoid) : nameof(InteropGenericValueSupport.ConstrainedValueResult))!;
        var importedAbi = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(abi);
        copy = body.Add(CilOpCodes.Ldstr, nativeSlot.NonGenericMethodInfoPointerField!.Name!);
        body.Add(CilOpCodes.Call, isVoid
            ? importedAbi.MakeGenericInstanceMethod(rewrittenReceiver, rewrittenOwner)
            : importedAbi.MakeGenericInstanceMethod(rewrittenReceiver, rewrittenOwner, rewrittenReturn));
        return true;
    }

    /// <summary>
    /// The general form of the constrained interface call: the receiver may be a method or type
    /// generic parameter, the owner may be a generic interface instance, and the slot may take up
    /// to four arguments. One helper exists per arity and void/result pairing.
    /// </summary>
    private bool TryTranslateConstrainedInterface(CilInstruction prefix, TypeSignature receiver, IMethodDescriptor slot, out CilInstruction? copy)
    {
        copy = null;
        if (receiver is not GenericParameterSignature parameter
            || slot is MethodSpecification
            || slot.DeclaringType?.ToTypeSignature() is not (TypeDefOrRefSignature or GenericInstanceTypeSignature)
            || !InteropDelegateContracts.HasStandardConvention(slot.Signature)
            || !slot.Signature.HasThis
            || slot.Signature.GenericParameterCount != 0
            || slot.Signature.ParameterTypes.Count > 4)
        {
            return false;
        }

        // Which generic parameter list the index refers to depends on whether the signature is
        // `!!n` (method) or `!n` (type).
        var genericParameters = parameter.ParameterType == GenericParameterType.Method
            ? sourceMethod!.GenericParameters
            : (IList<GenericParameter>)sourceMethod!.DeclaringType!.GenericParameters;
        // The receiver address sits below all arguments, so its depth equals the argument count.
        // With two arguments, depths 0 and 1 hold the arguments and depth 2 holds the address.
        var parameterCount = slot.Signature.ParameterTypes.Count;
        if (parameter.Index < 0
            || parameter.Index >= genericParameters.Count
            || !TryGetStackValue(prefix, parameterCount, out var receiverAddress)
            || receiverAddress.Type is not ByReferenceTypeSignature receiverReference
            || !SignatureComparer.Default.Equals(receiverReference.BaseType, receiver))
        {
            return false;
        }

        var ownerSignature = slot.DeclaringType!.ToTypeSignature();
        var owner = FindMappedSourceOwner(ownerSignature);
        // The mapped owner must be an interface whose generic arity equals the slot owner's type
        // argument count, which is 0 for a non-generic interface.
        if (owner?.OriginalType is not { IsInterface: true }
            || owner.OriginalType.GenericParameters.Count != ((ownerSignature as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0))
        {
            return false;
        }

        var nativeSlot = FindMappedNativeMethod(slot, owner);
        if (nativeSlot is not { NonGenericMethodInfoPointerField: not null }
            || nativeSlot.OriginalMethod.IsStatic
            || !nativeSlot.OriginalMethod.IsVirtual
            || nativeSlot.OriginalMethod.Signature!.GenericParameterCount != 0)
        {
            return false;
        }

        var plan = InteropRestorationPlan.For(context);
        // Accepts only types that can be passed as plain generic type arguments: no byref,
        // pointer, function pointer, modified, void or TypedReference types, and nothing the
        // restoration plan rejects.
        bool CanPass(TypeSignature? type) => type is not null
            and not ByReferenceTypeSignature
            and not PointerTypeSignature
            and not FunctionPointerTypeSignature
            and not CustomModifierTypeSignature
            and not { ElementType: ElementType.Void or ElementType.TypedByRef }
            && plan.GetNativeIdentityRejection(type) is null;

        // Instantiating with the slot's generic context substitutes the interface's type
        // arguments. For example, a method of IFoo<int> that returns T is treated as returning
        // int.
        var generic = GenericContext.FromMethod(slot);
        var returnType = slot.Signature.ReturnType.InstantiateGenericTypes(generic);
        var returnsVoid = returnType.ElementType == ElementType.Void;
        if (plan.GetNativeIdentityRejection(ownerSignature) is not null || (!returnsVoid && !CanPass(returnType)))
        {
            return false;
        }

        var receiverSignature = resolver.Resolve(receiver);
        var ownerInterfaceSignature = resolver.Resolve(ownerSignature);
        var resultSignature = resolver.Resolve(returnType);
        if (receiverSignature is null || ownerInterfaceSignature is null || resultSignature is null)
        {
            return false;
        }

        var typeArguments = new List<TypeSignature> { receiverSignature, ownerInterfaceSignature };
        // Argument i is read at depth parameterCount - i - 1. With three arguments, the first is
        // at depth 2 and the last at depth 0.
        for (var i = 0; i < parameterCount; i++)
        {
            var parameterSignature = slot.Signature.ParameterTypes[i].InstantiateGenericTypes(generic);
            if (!CanPass(parameterSignature)
                || !TryGetStackValue(prefix, parameterCount - i - 1, out var argument))
            {
                return false;
            }

            // A null literal has no stack type, so the declared parameter type stands in for it.
            var argumentSignature = argument.IsNull ? parameterSignature : argument.Type!;
            // When the parameter has a numeric stack form and the argument maps to the same stack
            // value, the declared parameter type is used instead of the stack type, so both forms
            // produce the same helper instantiation.
            if (!argument.IsNull && NumericStackValue(parameterSignature).Type is not null && SameStackValue(NumericStackValue(parameterSignature), NumericStackValue(argumentSignature)))
            {
                argumentSignature = parameterSignature;
            }

            if (!CanPass(argumentSignature))
            {
                return false;
            }

            var rewritten = resolver.Resolve(argumentSignature);
            if (rewritten is null)
            {
                return false;
            }

            // Type arguments are built in the order receiver, interface, one per argument, and
            // then the result if the slot is not void.
            typeArguments.Add(rewritten);
        }

        if (!returnsVoid)
        {
            typeArguments.Add(resultSignature);
        }

        // The helper is chosen by name suffix. For example, two arguments with a return value
        // select ConstrainedInterfaceResult2.
        var name = (returnsVoid ? "ConstrainedInterfaceVoid" : "ConstrainedInterfaceResult") + parameterCount;
        var abi = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropGenericValueSupport).GetMethod(name)!);
        copy = body.Add(CilOpCodes.Ldstr, nativeSlot.NonGenericMethodInfoPointerField!.Name!);
        body.Add(CilOpCodes.Call, abi.MakeGenericInstanceMethod(typeArguments.ToArray()));
        return true;
    }

    /// <summary>
    /// For a non-enum value-type receiver, finds the concrete method that the constrained call
    /// would reach, so the caller can call it directly. Only the out value is set and no
    /// instructions are appended. A receiver that does not resolve is still allowed; its generic
    /// arity is checked only when it does resolve.
    /// </summary>
    private bool TryPlanConstrainedValueCall(CilInstruction prefix, TypeSignature receiver, IMethodDescriptor slot, out IMethodDescriptor? implementation)
    {
        implementation = null;
        var receiverOriginal = receiver.Resolve();
        if (receiverOriginal is { IsValueType: false } or { IsEnum: true }
            || receiver is not (TypeDefOrRefSignature or GenericInstanceTypeSignature)
            || InteropRestorationPlan.For(context).GetNativeIdentityRejection(receiver) is not null
            || (receiverOriginal is not null && receiverOriginal.GenericParameters.Count != ((receiver as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0))
            || slot is MethodSpecification)
        {
            return false;
        }

        var declaringType = slot.DeclaringType?.ToTypeSignature();
        // Because && binds tighter than ||, the first two lines together require the slot owner to
        // be either a TypeDefOrRef or the object corlib signature.
        if (declaringType is not TypeDefOrRefSignature
            && declaringType is not CorLibTypeSignature { ElementType: ElementType.Object }
            || !InteropDelegateContracts.HasStandardConvention(slot.Signature)
            || !slot.Signature.HasThis
            || slot.Signature.GenericParameterCount != 0
            || !TryGetStackValue(prefix, slot.Signature.ParameterTypes.Count, out var receiverAddress)
            || receiverAddress.Type is not ByReferenceTypeSignature receiverReference
            || !SignatureComparer.Default.Equals(receiverReference.BaseType, receiver))
        {
            return false;
        }

        var originalImplementingType = resolver.ResolveRaw(receiver, true)?.Resolve();
        var originalSlotType = resolver.ResolveRaw(slot.DeclaringType!.ToTypeSignature(), true)?.Resolve();
        if (originalImplementingType is null || originalSlotType is null)
        {
            return false;
        }

        // Both the receiver and the slot owner are taken to their type contexts, so the checks
        // below run on the mapped types.
        var mappedType = context.GetContextForNewType(originalImplementingType);
        var slotOwner = context.GetContextForNewType(originalSlotType);
        var slotIsInterface = slotOwner.OriginalType?.IsInterface == true;
        // An object slot counts only when its intrinsic constraint is object and the slot owner's
        // original type is the same instance as the corlib System.Object entry.
        var intrinsicObjectSlot = InteropRestoredGenericSupport.GetIntrinsicConstraint(slot.DeclaringType.ToTypeSignature()) == typeof(object) && ReferenceEquals(slotOwner.OriginalType, context.CorLib.GetTypeByName("System.Object").OriginalType);
        var nativeValueWrapper = TryGetNativeValueWrapper(receiver, out _);
        // The mapped receiver must be a non-enum value type whose arity matches the receiver, and
        // either a blittable struct or a native value wrapper. The slot owner must be a
        // non-generic interface or object, and a resolved receiver must list that interface
        // directly.
        if (mappedType.OriginalType is not { IsValueType: true, IsEnum: false }
            || mappedType.OriginalType.GenericParameters.Count != ((receiver as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0)
            || !(originalImplementingType.IsValueType && mappedType.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.BlittableStruct || nativeValueWrapper)
            || slotOwner.OriginalType is null
            || slotOwner.OriginalType.GenericParameters.Count != 0
            || !(slotIsInterface || intrinsicObjectSlot)
            || (slotIsInterface && receiverOriginal is not null && !receiverOriginal.Interfaces.Any(entry => SignatureComparer.Default.Equals(entry.Interface, slot.DeclaringType))))
        {
            return false;
        }

        var rewrittenReturn = resolver.Resolve(slot.Signature.ReturnType);
        if (rewrittenReturn is null)
        {
            return false;
        }

        // The slot signature is rebuilt with resolved types so it can be compared with each
        // candidate's NewMethod signature. Zero matches or more than one match both reject, which
        // avoids choosing among overloads.
        var copiedSlotSignature = MethodSignature.CreateInstance(rewrittenReturn);
        foreach (var parameter in slot.Signature.ParameterTypes)
        {
            var rewritten = resolver.Resolve(parameter);
            if (rewritten is null)
            {
                return false;
            }

            copiedSlotSignature.ParameterTypes.Add(rewritten);
        }

        var candidateSlots = slotOwner.Methods
            .Where(candidate => candidate.OriginalMethod.Name == slot.Name
                && SignatureComparer.Default.Equals(candidate.NewMethod.Signature, copiedSlotSignature))
            .ToArray();
        if (candidateSlots.Length != 1)
        {
            return false;
        }

        // Only interfaces listed directly on the mapped type count; an interface reached through
        // inheritance is rejected here.
        if (slotIsInterface && !mappedType.OriginalType.Interfaces.Any(entry => SignatureComparer.Default.Equals(entry.Interface, slotOwner.OriginalType)))
        {
            return false;
        }

        var originalImplementation = slotIsInterface
            ? FindDirectInterfaceImplementation(mappedType.OriginalType, candidateSlots[0].OriginalMethod)
            : FindDirectObjectOverride(mappedType.OriginalType, candidateSlots[0].OriginalMethod);
        var mappedImplementation = originalImplementation is null ? null : mappedType.TryGetMethodByOldMethod(originalImplementation);
        // A mapped method with Rva 0 is accepted only for a generic instance receiver. Abstract or
        // generic implementations are always rejected.
        if (mappedImplementation is not { NonGenericMethodInfoPointerField: not null }
            || mappedImplementation.Rva == 0 && receiver is not GenericInstanceTypeSignature
            || mappedImplementation.OriginalMethod.IsAbstract
            || mappedImplementation.OriginalMethod.Signature!.GenericParameterCount != 0)
        {
            return false;
        }

        // When the receiver resolves, the implementation found on it must map to the same method
        // found through the mapped type. This cross-check rejects cases where the two lookups
        // disagree.
        if (receiverOriginal is not null)
        {
            var unityImplementation = slotIsInterface
                ? FindDirectInterfaceImplementation(receiverOriginal, slot)
                : FindDirectObjectOverride(receiverOriginal, slot);
            if (unityImplementation is null || mappedType.TryGetMethodByUnityAssemblyMethod(unityImplementation) != mappedImplementation)
            {
                return false;
            }

            // For a generic instance receiver, a MemberReference on the instance type is built so
            // the call carries the receiver's type arguments.
            implementation = receiver is GenericInstanceTypeSignature receiverInstance
                ? new MemberReference(receiverInstance.ToTypeDefOrRef(), unityImplementation.Name, unityImplementation.Signature)
                : unityImplementation;
            return true;
        }

        // For an unresolved receiver, a reference is built from the mapped implementation's name
        // and signature on the receiver type. It is accepted only if it maps back to the same type
        // context and the same mapped method.
        var mappedImplementingType = FindMappedSourceOwner(receiver);
        var mappedSlot = mappedImplementingType is null
            ? null
            : new MemberReference(receiver.ToTypeDefOrRef(), originalImplementation!.Name, originalImplementation.Signature!);
        if (mappedImplementingType != mappedType || mappedSlot is null || FindMappedNativeMethod(mappedSlot, mappedType) != mappedImplementation)
        {
            return false;
        }

        implementation = mappedSlot;
        return true;
    }

    /// <summary>
    /// Finds an override of Equals, GetHashCode or ToString declared directly on the type, using
    /// nameof only to produce those strings. A candidate must be public, virtual, non-newslot (an
    /// override rather than a new slot), instance and non-abstract, with a matching signature. Null
    /// is returned unless exactly one method qualifies.
    /// </summary>
    private static MethodDefinition? FindDirectObjectOverride(TypeDefinition type, IMethodDescriptor slot)
    {
        if (slot.Name != nameof(Equals) && slot.Name != nameof(GetHashCode) && slot.Name != nameof(ToString))
        {
            return null;
        }

        var implementations = type.Methods
            .Where(method => method.IsPublic && method.IsVirtual && !method.IsNewSlot && !method.IsStatic && !method.IsAbstract && method.Name == slot.Name && SignatureComparer.Default.Equals(method.Signature, slot.Signature))
            .ToArray();
        return implementations.Length == 1 ? implementations[0] : null;
    }
}
