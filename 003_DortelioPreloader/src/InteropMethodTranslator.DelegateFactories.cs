/*
 * Finds each delegate construction in a method body, meaning a `newobj` on a type whose base is
 * exactly System.MulticastDelegate, and checks that it follows one strict pattern. For each
 * accepted construction it records one DelegateFactory under both the pointer-load instruction
 * (`delegatePointers`) and the constructor (`delegateConstructors`). FindDelegateFactories drives
 * the work. It first collects every jump and handler target with CollectDelegateBoundaries, so no
 * other path can enter a factory sequence. It then resolves the callback with
 * ResolveDelegateCallback and matches Invoke against the callback with
 * DelegateSignaturesCompatible. Value-type instance callbacks also need PlanDelegateTargetBox to
 * find the preceding `box`, which is recorded in `delegateTargetBoxes`.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns true only when every delegate construction in the body fits the supported pattern.
    /// It stops at the first mismatch, and factories recorded before that mismatch stay in the
    /// dictionaries.
    /// </summary>
    private bool FindDelegateFactories(CilMethodBody original)
    {
        // Computed once for the whole body. Any instruction in this set can be reached by a
        // branch, switch or handler edge, not only by falling through.
        var boundaries = CollectDelegateBoundaries(original);
        var instructions = original.Instructions;
        for (int index = 0; index < instructions.Count; index++)
        {
            var instruction = instructions[index];
            if (instruction.OpCode.Code != CilCode.Newobj
                || instruction.Operand is not IMethodDescriptor newObj)
                continue;
            // If the declaring type cannot be resolved directly, the mapped source owner's
            // original type is used. Types whose base is not exactly System.MulticastDelegate are
            // skipped, not rejected.
            var delegateDefinition = newObj.DeclaringType?.Resolve()
                ?? FindMappedSourceOwner(newObj.DeclaringType?.ToTypeSignature())?.OriginalType;
            if (delegateDefinition?.BaseType?.FullName != "System.MulticastDelegate")
                continue;
            // Later failures refer to this constructor until the callback checks switch
            // `currentInstruction` to the pointer load.
            currentInstruction = instruction;
            // The constructor must be an instance, non-generic, void `.ctor(object, IntPtr)`. Any
            // other `newobj` on a delegate type fails the whole method instead of being skipped.
            if (newObj.Name != ".ctor"
                || !InteropDelegateContracts.HasStandardConvention(newObj.Signature)
                || !newObj.Signature!.HasThis
                || newObj.Signature.GenericParameterCount != 0
                || newObj.Signature.ReturnType.FullName != "System.Void"
                || newObj.Signature.ParameterTypes.Count != 2
                || newObj.Signature.ParameterTypes[0].FullName != "System.Object"
                || newObj.Signature.ParameterTypes[1].FullName != "System.IntPtr")
                return Fail("delegate-constructor-contract", "The native delegate constructor is not the object/IntPtr factory.", instruction);

            // The function pointer must be the nearest non-nop instruction before the `newobj`.
            // For example, with `ldnull; ldftn M; nop; newobj`, the walk back lands on `ldftn`.
            int pointerIndex = index - 1;
            while (pointerIndex >= 0 && instructions[pointerIndex].OpCode.Code == CilCode.Nop)
                pointerIndex--;
            if (pointerIndex < 0
                || instructions[pointerIndex].OpCode.Code is not CilCode.Ldftn and not CilCode.Ldvirtftn
                || instructions[pointerIndex].Operand is not IMethodDescriptor callbackDefinition)
                return Fail("delegate-function-pointer-unproven", "Native delegate construction requires an adjacent proven managed callback.", instruction);
            // Checks from just after the pointer load through the `newobj`. A label on any of
            // these would let another path reach the constructor without this pointer. A label on
            // the pointer load itself is allowed.
            for (int between = pointerIndex + 1; between <= index; between++)
                if (boundaries.Contains(instructions[between]))
                    return Fail("delegate-factory-control-flow", "A branch or exception boundary enters the middle of a delegate factory.", instructions[between]);

            var pointer = instructions[pointerIndex];
            // `ldvirtftn` consumes an object for the virtual lookup. The pattern requires a `dup`
            // so the same object is both the lookup receiver and the delegate target.
            if (pointer.OpCode.Code == CilCode.Ldvirtftn)
            {
                int receiver = pointerIndex - 1;
                while (receiver >= 0 && instructions[receiver].OpCode.Code == CilCode.Nop)
                    receiver--;
                if (receiver < 0 || instructions[receiver].OpCode.Code != CilCode.Dup)
                    return Fail("delegate-virtual-target-unproven", "Virtual factory targets must use the same duplicated receiver.", pointer);
                for (int between = receiver + 1; between <= pointerIndex; between++)
                    if (boundaries.Contains(instructions[between]))
                        return Fail("delegate-factory-control-flow", "A branch or exception boundary separates the virtual receiver from its pointer.", instructions[between]);
            }

            // Maps the delegate type through `resolver` and gets its type context. Both can be
            // null, which the next checks reject unless the delegate counts as restored.
            var sourceDeclaring = resolver.Resolve(newObj.DeclaringType.ToTypeSignature());
            var sourceDelegate = sourceDeclaring?.Resolve();
            var delegateContext = sourceDelegate is null ? null : context.GetContextForNewType(sourceDelegate);
            // Delegates restored as managed or unmanaged skip the native-identity checks. Every
            // other delegate needs a native MulticastDelegate definition and no rejection from
            // GetNativeIdentityRejection.
            bool restoredDelegate = InteropRestoredManagedDelegateSupport.IsRestored(delegateContext)
                || InteropRestoredUnmanagedDelegateSupport.IsRestored(delegateContext);
            if (!restoredDelegate
                && (delegateContext?.OriginalType?.BaseType?.FullName != "System.MulticastDelegate"
                || InteropRestorationPlan.For(context).GetNativeIdentityRejection(newObj.DeclaringType.ToTypeSignature()) is not null))
                return Fail("delegate-native-identity-unavailable", "The delegate must have an existing native definition and native generic arguments.", instruction);
            // The Invoke signature of the resolved delegate, with the delegate's type arguments
            // substituted. A missing Invoke gives null, and more than one would make
            // SingleOrDefault throw.
            var sourceInvoke = sourceDelegate!.Methods.SingleOrDefault(candidate => candidate.Name == "Invoke")
                ?.Signature!.InstantiateGenericTypes(GenericContext.FromType(sourceDeclaring!));
            // Stays the resolved delegate type for restored delegates. Otherwise
            // TryGetManagedDelegate replaces it with the CLR Action/Func shape.
            TypeSignature declaredSignature = sourceDeclaring!;
            if (sourceInvoke is null || (!restoredDelegate && !InteropDelegateContracts.TryGetManagedDelegate(imports.Module, sourceInvoke, out declaredSignature)))
                return Fail("delegate-invoke-signature-unsupported", "The Invoke signature cannot be represented by a supported CLR Action/Func.", instruction);

            // The Invoke signature as the body's own delegate type declares it. If it is null,
            // DelegateSignaturesCompatible rejects it by its first check.
            var targetInvoke = delegateDefinition.Methods.SingleOrDefault(candidate => candidate.Name == "Invoke")
                ?.Signature!.InstantiateGenericTypes(GenericContext.FromType(newObj.DeclaringType.ToTypeSignature()));
            currentInstruction = pointer;
            // ResolveDelegateCallback has already recorded its failure, so this returns false
            // without reporting again.
            var declaringMethod = ResolveDelegateCallback(callbackDefinition, out var declaringContext, out var definition, out bool directContract);
            if (declaringMethod is null) return false;
            // `declaredCallback` is the resolved-side callback signature; `rewrittenCallback` is
            // the signature as the body references it.
            var declaredCallback = declaringMethod.Signature!.InstantiateGenericTypes(GenericContext.FromMethod(declaringMethod));
            var rewrittenCallback = callbackDefinition.Signature!.InstantiateGenericTypes(GenericContext.FromMethod(callbackDefinition));
            // For a restored delegate with a byref return or parameter, the callback must be a
            // managed one resolved directly, not a native wrapper.
            if (restoredDelegate && !directContract
                && (sourceInvoke.ReturnType is ByReferenceTypeSignature || sourceInvoke.ParameterTypes.Any(parameter => parameter is ByReferenceTypeSignature)))
                return Fail("delegate-native-byref-contract", "A CLR byref delegate requires a managed callback; native wrapper aliases need an explicit callback lifetime contract.", pointer);
            // Equals 1 for a closed static callback, whose first parameter is bound to the
            // delegate target. For example, Invoke(int) with static M(Foo, int) gives 2 == 1 + 1,
            // so 1. Instance callbacks always give 0.
            int declaredBound = declaredCallback.HasThis || declaredCallback.ParameterTypes.Count != sourceInvoke.ParameterTypes.Count + 1 ? 0 : 1;
            // The Invoke and callback signatures are passed in pairs, each pair being the body's
            // version and then the resolved version.
            if (!DelegateSignaturesCompatible(targetInvoke!, sourceInvoke, rewrittenCallback, declaredCallback, declaredBound))
                return Fail("delegate-invoke-signature-mismatch", "The substituted callback requires exact types or proven reference parameter contravariance and return covariance.", pointer);

            // Uses the stack value reported for the pointer instruction at depth 0 as the delegate
            // target.
            if (!TryGetStackValue(pointer, 0, out var target)) return Fail("delegate-target-unproven", "The callback target's stack type is unknown.", pointer);
            TypeSignature? boundTarget = null;
            if (!declaredCallback.HasThis)
            {
                // Static callbacks must use `ldftn`. An open static callback also needs a provably
                // null target.
                if (pointer.OpCode.Code != CilCode.Ldftn || (declaredBound == 0 && !target.IsNull))
                    return Fail("delegate-static-target-contract", "An unbound static callback requires ldftn and a null target.", pointer);
                // For a closed static callback, the bound first parameter must be a reference type
                // on both sides. A non-null target must be a reference type that is compatible
                // with that parameter. A null target is accepted.
                if (declaredBound != 0)
                {
                    var sourceFirst = rewrittenCallback.ParameterTypes[0];
                    var first = declaredCallback.ParameterTypes[0];
                    var value = target.IsNull ? null : resolver.Resolve(target.Type);
                    if (!IsDelegateReferenceType(sourceFirst, false)
                        || !IsDelegateReferenceType(first, true)
                        || !target.IsNull && (!IsDelegateReferenceType(target.Type, false)
                            || !IsDelegateReferenceType(value, true)
                            || !DelegateTypeCompatible(target.Type, sourceFirst, value!, first)))
                        return Fail("delegate-static-bound-target-contract", "A closed static callback requires a compatible reference first argument; value and by-reference binding are unsupported.", pointer);
                    // Kept only when the resolved target is a generic parameter; otherwise the
                    // factory gets a null bound target.
                    if (value is GenericParameterSignature)
                        boundTarget = value;
                }
            }
            else
            {
                var value = target.IsNull ? null : resolver.Resolve(target.Type);
                // An instance callback on a value type is accepted only when resolved directly as
                // managed and preceded by a matching `box`, which PlanDelegateTargetBox records.
                if (callbackDefinition.DeclaringType!.ToTypeSignature().IsValueType)
                {
                    if (!directContract || !PlanDelegateTargetBox(original, pointerIndex, boundaries, callbackDefinition.DeclaringType!.ToTypeSignature(), declaringMethod.DeclaringType!.ToTypeSignature()))
                        return Fail("delegate-instance-target-contract", "A value callback requires a proven CLR box of its exact managed declaring type.", pointer);
                }
                else if (value is null || target.Type is ByReferenceTypeSignature || value.IsValueType
                    || !ProvesManagedBase(value, declaringMethod.DeclaringType!.ToTypeSignature(), [], 0, true))
                    return Fail("delegate-instance-target-contract", "The callback needs a compatible reference target; open receivers are not supported.", pointer);
            }
            // `ldvirtftn` needs a virtual slot on the rewritten definition.
            if (pointer.OpCode.Code == CilCode.Ldvirtftn && !definition.IsVirtual)
                return Fail("delegate-virtual-contract", "The rewritten callback has no CLR virtual slot.", pointer);
            // A nonvirtual `ldftn` to a native virtual wrapper that could still be overridden is
            // rejected. It is allowed when the callback is direct, non-virtual or final, or when
            // the owner is sealed.
            if (pointer.OpCode.Code == CilCode.Ldftn && !directContract && definition.IsVirtual && !definition.IsFinal && !declaringContext.NewType.IsSealed)
                return Fail("delegate-nonvirtual-native-contract", "A native virtual wrapper dispatches virtually and cannot preserve an explicit nonvirtual ldftn binding.", pointer);
            // Restored delegates store null as the source delegate type. The same factory object
            // is indexed by both the pointer load and the constructor.
            var factory = new DelegateFactory(restoredDelegate ? null : sourceDeclaring, declaredSignature, declaringMethod,
                callbackDefinition, declaringContext, directContract, boundTarget);
            delegatePointers.Add(pointer, factory);
            delegateConstructors.Add(instruction, factory);
        }
        return true;
    }

    /// <summary>
    /// Expects `box` of the callback's value type as the nearest non-nop instruction before the
    /// pointer, or before the `dup` for `ldvirtftn`. For example, in `ldloc s; box S; ldftn S::M`,
    /// the walk back lands on `box`. It returns false without reporting, and the caller reports the
    /// failure.
    /// </summary>
    private bool PlanDelegateTargetBox(CilMethodBody source, int pointerIndex,
        HashSet<CilInstruction> boundaries, TypeSignature sourceOwner, TypeSignature owner)
    {
        // The owner must be a value type that can be an argument. Nullable<T> is excluded because
        // boxing it yields the underlying value or null, not a boxed Nullable.
        if (!owner.IsValueType || !InteropDelegateContracts.CanBeArgument(owner, false)
            || sourceOwner is GenericInstanceTypeSignature { GenericType.FullName: "System.Nullable`1" })
            return false;
        int load = pointerIndex - 1;
        while (load >= 0 && source.Instructions[load].OpCode.Code == CilCode.Nop) load--;
        if (source.Instructions[pointerIndex].OpCode.Code == CilCode.Ldvirtftn)
        {
            if (load < 0 || source.Instructions[load].OpCode.Code != CilCode.Dup)
                return false;
            load--;
            while (load >= 0 && source.Instructions[load].OpCode.Code == CilCode.Nop) load--;
        }
        if (load < 0)
            return false;
        // The box operand must equal the source owner and map to `owner`. The value being boxed
        // must be non-null and of exactly the source owner type.
        var box = source.Instructions[load];
        if (box.OpCode.Code != CilCode.Box
            || box.Operand is not ITypeDefOrRef sourceType
            || !SignatureComparer.Default.Equals(sourceType.ToTypeSignature(), sourceOwner)
            || !SignatureComparer.Default.Equals(resolver.Resolve(sourceType.ToTypeSignature()), owner)
            || !TryGetStackValue(box, 0, out var stackValue)
            || stackValue.IsNull || !SignatureComparer.Default.Equals(stackValue.Type, sourceOwner))
            return false;
        // No label may fall between the box and the pointer load, or another path could supply a
        // different target.
        for (int between = load + 1; between <= pointerIndex; between++)
            if (boundaries.Contains(source.Instructions[between]))
                return false;
        // Maps the box instruction to the resolved value type it must box.
        delegateTargetBoxes.Add(box, owner);
        return true;
    }

    /// <summary>
    /// Uses reference equality so that two distinct instructions which compare equal are kept
    /// apart.
    /// </summary>
    private static HashSet<CilInstruction> CollectDelegateBoundaries(CilMethodBody source)
    {
        var boundaries = new HashSet<CilInstruction>(ReferenceEqualityComparer.Instance);

        void AddBoundary(ICilLabel? label)
        {
            // Labels with no attached instruction are ignored. TryEnd and HandlerEnd name the
            // instruction after a region, so that instruction also counts as a boundary.
            if (label is CilInstructionLabel { Instruction: not null } instruction)
                boundaries.Add(instruction.Instruction!);
        }

        foreach (var instruction in source.Instructions)
        {
            if (instruction.Operand is ICilLabel label)
                AddBoundary(label);
            else if (instruction.Operand is IReadOnlyList<ICilLabel> labels)
                foreach (var switchLabel in labels)
                    AddBoundary(switchLabel);
        }
        foreach (var handler in source.ExceptionHandlers)
        {
            AddBoundary(handler.TryStart);
            AddBoundary(handler.TryEnd);
            AddBoundary(handler.HandlerStart);
            AddBoundary(handler.HandlerEnd);
            AddBoundary(handler.FilterStart);
        }
        return boundaries;
    }

    /// <summary>
    /// Callback parameters must number the Invoke parameters plus the bound ones. The return is
    /// checked from callback to Invoke, and each parameter from Invoke to callback. With one bound
    /// parameter, Invoke parameter 0 pairs with callback parameter 1.
    /// </summary>
    private bool DelegateSignaturesCompatible(MethodSignature sourceInvoke, MethodSignature invoke,
        MethodSignature sourceCallback, MethodSignature callback, int boundParameters)
    {
        if (sourceInvoke is null || sourceInvoke.ParameterTypes.Count != invoke.ParameterTypes.Count
            || sourceCallback.ParameterTypes.Count != callback.ParameterTypes.Count
            || callback.ParameterTypes.Count != invoke.ParameterTypes.Count + boundParameters
            || !DelegateTypeCompatible(sourceCallback.ReturnType, sourceInvoke.ReturnType, callback.ReturnType, invoke.ReturnType))
            return false;
        for (int index = 0; index < invoke.ParameterTypes.Count; index++)
            if (!DelegateTypeCompatible(sourceInvoke.ParameterTypes[index], sourceCallback.ParameterTypes[index + boundParameters],
                invoke.ParameterTypes[index], callback.ParameterTypes[index + boundParameters]))
                return false;
        return true;
    }
    /// <summary>
    /// Both sides of every check must hold, so a conversion is accepted only when both the source
    /// pair and the resolved pair prove it.
    /// </summary>
    private bool DelegateTypeCompatible(TypeSignature sourceFrom, TypeSignature sourceTo, TypeSignature from, TypeSignature to)
    {
        // By-reference types allow no variance: both pairs must match exactly.
        if (sourceFrom is ByReferenceTypeSignature || sourceTo is ByReferenceTypeSignature
            || from is ByReferenceTypeSignature || to is ByReferenceTypeSignature)
            return SignatureComparer.Default.Equals(sourceFrom, sourceTo) && SignatureComparer.Default.Equals(from, to);
        // Equal resolved types pass even for value types. Otherwise both sides must be non-array
        // reference types with a proven managed base relation in each space.
        if (SignatureComparer.Default.Equals(from, to)) return true;
        return IsDelegateReferenceType(sourceFrom, false) && IsDelegateReferenceType(sourceTo, false)
            && IsDelegateReferenceType(from, true) && IsDelegateReferenceType(to, true)
            && from is not ArrayBaseTypeSignature && to is not ArrayBaseTypeSignature
            && ProvesManagedBase(sourceFrom, sourceTo, [], 0, false)
            && ProvesManagedBase(from, to, [], 0, true);
    }

    /// <summary>
    /// `rewritten` selects how a generic parameter is proven to be a reference type:
    /// IsReferenceGeneric for source parameters, a constraint walk for resolved ones.
    /// </summary>
    private bool IsDelegateReferenceType(TypeSignature? type, bool rewritten)
    {
        if (type is null || type.IsValueType || !InteropDelegateContracts.CanBeArgument(type, false)) return false;
        if (type is not GenericParameterSignature generic) return true;
        return !rewritten ? IsReferenceGeneric(generic) : ProvesDelegateReferenceParameter(generic, []);
    }

    /// <summary>
    /// `visited` holds parameter kind and index so that cyclic constraints end, and a revisit
    /// counts as unproven. A `class` constraint proves a reference type, and a `struct` constraint
    /// disproves it.
    /// </summary>
    private bool ProvesDelegateReferenceParameter(GenericParameterSignature generic,
        HashSet<(GenericParameterType, int)> visited)
    {
        if (!visited.Add((generic.ParameterType, generic.Index))) return false;
        var parameter = TargetGenericParameter(generic);
        if (parameter is null) return false;
        if ((parameter.Attributes & GenericParameterAttributes.ReferenceTypeConstraint) != 0) return true;
        if ((parameter.Attributes & GenericParameterAttributes.NotNullableValueTypeConstraint) != 0) return false;
        foreach (var constraint in parameter.Constraints)
        {
            var type = constraint.Constraint?.ToTypeSignature();
            // A constraint naming another generic parameter proves a reference type only if that
            // parameter does.
            if (type is GenericParameterSignature cascaded)
            {
                if (ProvesDelegateReferenceParameter(cascaded, visited)) return true;
                continue;
            }
            // A non-intrinsic class constraint proves a reference type. An interface constraint
            // does not, because value types can implement interfaces.
            if (type is not null && InteropRestoredGenericSupport.GetIntrinsicConstraint(type) is null)
            {
                var definition = type.Resolve();
                if (definition is not null && !definition.IsValueType && !definition.IsInterface) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resolves the callback in one of three ways: as a mapped native method, as a restored managed
    /// method, or by an exact signature search on the resolved owner. `managedCallback` reports
    /// whether the result is managed. It returns a reference on the resolved owner, or null after
    /// recording a failure.
    /// </summary>
    private IMethodDescriptor? ResolveDelegateCallback(IMethodDescriptor method,
        out InteropTypeContext declaredContext, out MethodDefinition definition,
        out bool managedCallback)
    {
        // The out values are set first so that every early return leaves them defined.
        declaredContext = null!;
        definition = null!;
        managedCallback = false;
        var local = method.Resolve();
        // When the signature is missing, the owner is resolved as if for an instance method.
        var ownerSignature = resolver.Resolve(method.DeclaringType?.ToTypeSignature(), method.Signature?.HasThis ?? true);
        var owner = ownerSignature?.Resolve();
        if (owner is null || method.Name == ".ctor" || method.Name == ".cctor"
            || !InteropDelegateContracts.HasStandardConvention(method.Signature!))
            return Fail("delegate-callback-unavailable", "The callback declaration cannot be resolved.");
        // When the callback does not resolve locally, the context comes from the mapped source
        // owner. Otherwise it is looked up by assembly and type name.
        declaredContext = local is null
            ? FindMappedSourceOwner(method.DeclaringType?.ToTypeSignature())!
            : context.TryGetAssemblyByName(local.DeclaringModule!.Assembly!.Name!)?.TryGetTypeByName(local.DeclaringType!.FullName)!;
        if (declaredContext?.NewType != owner)
            return Fail("delegate-callback-unavailable", "The callback has no matching rewritten owner.");
        var mapped = local is null ? FindMappedNativeMethod(method, declaredContext!) : declaredContext!.TryGetMethodByUnityAssemblyMethod(local);
        // An unresolved callback falls back to the mapped method's original. Abstract non-virtual
        // declarations are rejected.
        local ??= mapped?.OriginalMethod!;
        if (local is null || local.IsConstructor || local.IsAbstract && !local.IsVirtual)
            return Fail("delegate-callback-unavailable", "The callback has no exact source or mapped declaration.");

        IMethodDefOrRef reference;
        IMethodDescriptor descriptor;
        if (mapped is not null)
            definition = mapped.NewMethod;
        else
        {
            var restoredMethod = declaredContext!.TryGetRestoredManagedMethod(local);
            if (restoredMethod is not null)
            {
                definition = restoredMethod;
                managedCallback = true;
            }
            else
            {
            // For the signature search, the return type and each parameter are resolved first, and
            // any unresolved type fails.
            var returnType = resolver.Resolve(method.Signature!.ReturnType);
            if (returnType is null) return Fail("delegate-callback-unavailable", "The callback return type is unresolved.");
            var signature = method.Signature.HasThis
                ? MethodSignature.CreateInstance(returnType, method.Signature.GenericParameterCount)
                : MethodSignature.CreateStatic(returnType, method.Signature.GenericParameterCount);
            foreach (var parameter in method.Signature.ParameterTypes)
                if (resolver.Resolve(parameter) is { } type) signature.ParameterTypes.Add(type);
                else return Fail("delegate-callback-unavailable", "A callback parameter is unresolved.");
            // Needs exactly one method with the same name, static-ness, required parameter count
            // and types; more than one match would make SingleOrDefault throw.
            definition = owner.Methods.SingleOrDefault(candidate => candidate.Name == method.Name
                && candidate.IsStatic == !method.Signature.HasThis && candidate.Signature!.RequiredParameterCount == signature.RequiredParameterCount
                && SignatureComparer.Default.Equals(candidate.Signature.ReturnType, signature.ReturnType)
                && candidate.Signature.ParameterTypes.SequenceEqual(signature.ParameterTypes, SignatureComparer.Default))!;
            // A callback counts as managed here only when the declaring context has no original
            // type.
            managedCallback = declaredContext!.OriginalType is null;
            }
        }
        if (definition is null || !InteropDelegateContracts.HasStandardConvention(definition.Signature!))
            return Fail("delegate-callback-unavailable", "The callback has no native wrapper or restored method declaration.");
        // The reference is built on the resolved owner signature, so a generic owner instantiation
        // is kept.
        reference = new MemberReference(ownerSignature!.ToTypeDefOrRef(), definition.Name, definition.Signature!);
        descriptor = reference;
        if (method is MethodSpecification specification)
        {
            // The instantiation's type-argument count must equal the definition's generic
            // parameter count.
            if (specification.Signature!.TypeArguments.Count != definition.Signature!.GenericParameterCount)
                return Fail("delegate-generic-arity", "The callback generic arity does not match its declaration.");
            var arguments = new TypeSignature[specification.Signature.TypeArguments.Count];
            for (int index = 0; index < arguments.Length; index++)
            {
                var cil = specification.Signature.TypeArguments[index];
                // Native callbacks need every type argument to pass the native-identity check;
                // managed callbacks skip it.
                if (!managedCallback && InteropRestorationPlan.For(context).GetNativeIdentityRejection(cil) is { } argumentRejection)
                    return Fail("delegate-generic-native-identity", argumentRejection);
                arguments[index] = resolver.Resolve(cil)!;
                if (arguments[index] is null) return Fail("delegate-generic-argument", "The callback generic argument is unresolved.");
            }
            descriptor = reference.MakeGenericInstanceMethod(arguments);
        }
        else if (definition.Signature!.GenericParameterCount != 0)
            return Fail("delegate-open-generic-method", "The callback requires an explicit method instantiation.");
        // Returns null without another Fail, since ValidateManagedMethodUse decides the result.
        if (!ValidateManagedMethodUse(definition, descriptor)) return null;
        return descriptor;

        // Records the failure; the callback resolves to nothing.
        IMethodDescriptor? Fail(string reason, string detail)
        {
            // Shadows the member Fail so that each early exit records its reason and returns null
            // in one statement.
            this.Fail(reason, detail);
            return null;
        }
    }
}
