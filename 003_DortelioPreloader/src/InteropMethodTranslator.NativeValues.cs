/*
 * Part of the interop method translator that handles native value wrappers and SharedStatic
 * factories: it plans instance calls and constructors on wrapped values, rewrites stores, copies,
 * initialisations and sizeof on them, and turns SharedStatic factory calls into NativeSharedMemory
 * calls. Planning methods read the typed stack state (TryGetStackValue) and the interop context,
 * and refuse anything whose stack types or native metadata do not match exactly. Emitting methods
 * append to the shared target body and report rejections through Fail or FailInstruction.
 * FindSharedStaticFactories must run over the source body before TryTranslateSharedStaticFactory,
 * because the translation only consults the sharedStaticFactories map that the scan fills.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System.Linq;
using System.Reflection;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Plans a non-virtual instance call on a native value wrapper as a ReferenceCall. consumed
    /// holds one entry per stack operand, receiver first, then each parameter; a non-null entry
    /// marks an operand that comes from a tracked reference origin. Returns false without a
    /// diagnostic when any shape check fails, so the caller can try other strategies.
    /// </summary>
    private bool TryPlanNativeValueReferenceCall(CilInstruction instruction, IMethodDescriptor method,
                                                 ReferenceOrigins?[] consumed, out ReferenceUse use)
    {
        use = null;
        MethodSignature signature = method.Signature;
        TypeSignature wrapperReference = method.DeclaringType?.ToTypeSignature();
        if (instruction.OpCode.Code != CilCode.Call || method is MethodSpecification ||
            !InteropDelegateContracts.HasStandardConvention(signature) || !signature.HasThis ||
            signature.GenericParameterCount != 0 || !TryGetNativeValueWrapper(wrapperReference, out TypeSignature owner) ||
            method.Resolve() is not { IsConstructor: false, IsStatic: false, IsVirtual: false, IsAbstract: false } original ||
            consumed.Length != signature.ParameterTypes.Count + 1) return false;
        InteropMethodContext contract = context.GetContextForNewType(owner.Resolve()).TryGetMethodByUnityAssemblyMethod(original);
        // The method-info pointer field is required, and a zero RVA is accepted only for generic
        // instance wrappers; the mapped method must also agree with the source on kind and
        // parameter count.
        if (contract?.NonGenericMethodInfoPointerField == null || contract.Rva == 0 && wrapperReference is not GenericInstanceTypeSignature ||
            contract.OriginalMethod.IsConstructor || contract.OriginalMethod.IsStatic || contract.OriginalMethod.IsVirtual ||
            contract.OriginalMethod.IsAbstract || contract.OriginalMethod.Signature.GenericParameterCount != 0 ||
            contract.NewMethod.Signature.ParameterTypes.Count != signature.ParameterTypes.Count) return false;
        GenericContext sourceContext = GenericContext.FromMethod(method);
        TypeSignature sourceReturn = signature.ReturnType.InstantiateGenericTypes(sourceContext);
        ReferenceCall call = new()
        {
            Owner = owner,
            ValueMethod = contract,
            Parameters = new TypeSignature[signature.ParameterTypes.Count],
            References = new bool[signature.ParameterTypes.Count],
            NativeReferences = new bool[signature.ParameterTypes.Count]
        };
        // A void return needs no mapping; any other return type must map to an address element, or
        // the call is refused.
        if (sourceReturn.ElementType != ElementType.Void && !TryGetAddressElement(sourceReturn, out call.Result)) return false;
        AddressOperation prefix;
        // A tracked receiver must be a writable location of the wrapper type; otherwise the
        // receiver must already be a byref to the wrapper, sitting below all parameters at depth
        // Parameters.Length.
        if (consumed[0] != null)
        {
            if (!TryGetWritableCallLocation(consumed[0], wrapperReference, out prefix, true, false, false)) return false;
            call.ReferenceReceiver = true;
        }
        else if (TryGetStackValue(instruction, call.Parameters.Length, out StackValue receiver) &&
                 receiver.Type is ByReferenceTypeSignature byReference &&
                 SignatureComparer.Default.Equals(byReference.BaseType, wrapperReference)) call.Receiver = owner;
        else return false;
        // Each parameter records whether it was a managed byref (References) and whether its
        // argument is a tracked writable location (NativeReferences).
        for (int i = 0; i < call.Parameters.Length; i++)
        {
            TypeSignature sourceParameter = signature.ParameterTypes[i].InstantiateGenericTypes(sourceContext);
            bool managedReference = sourceParameter is ByReferenceTypeSignature;
            if (!TryGetAddressElement(sourceParameter is ByReferenceTypeSignature byref ?
                byref.BaseType : sourceParameter, out call.Parameters[i])) return false;
            call.References[i] = managedReference;
            ReferenceOrigins origins = consumed[i + 1];
            if (origins != null)
            {
                if (sourceParameter is not ByReferenceTypeSignature managedTarget ||
                    !TryGetWritableCallLocation(origins, managedTarget.BaseType, out prefix, true, false, false))
                    return false;
                call.NativeReferences[i] = true;
            }
            else
            {
                // Arguments are pushed in order, so the last parameter is on top; with three
                // parameters, parameter 0 sits at depth 2 and parameter 2 at depth 0.
                int depth = call.Parameters.Length - i - 1;
                if (NativeValueArgumentMatches(instruction, depth, sourceParameter)) continue;
                // An argument that does not match directly is accepted only for by-value
                // parameters whose argument can be wrapped as a native interface; the flag array
                // is allocated the first time this happens.
                if (managedReference || !CanWrapNativeInterfaceArgument(instruction, depth, sourceParameter, call.Parameters[i])) return false;
                (call.NativeInterfaceArguments ??= new bool[call.Parameters.Length])[i] = true;
            }
        }
        use = new ReferenceUse { Call = call };
        return true;
    }

    /// <summary>
    /// Accepts an argument for an interface parameter when the source parameter maps to an original
    /// interface whose new type is the resolved parameter type, and when both the parameter and the
    /// non-null, non-value-type stack argument pass IsNativeArrayReference.
    /// </summary>
    private bool CanWrapNativeInterfaceArgument(CilInstruction instruction, int depth, TypeSignature sourceParameter, TypeSignature parameter)
    {
        return FindMappedSourceOwner(sourceParameter) is
            {
                OriginalType: { IsInterface: true },
                NewType: var mappedInterface,
            } && ReferenceEquals(mappedInterface, parameter.Resolve()) && IsNativeArrayReference(parameter) &&
            TryGetStackValue(instruction, depth, out StackValue argument) && !argument.IsNull &&
            !InteropTypeReferences.IsValueType(argument.Type) && TryGetAddressElement(argument.Type, out var managedArgument) &&
            !managedArgument.IsValueType && IsNativeArrayReference(managedArgument);
    }

    /// <summary>
    /// Scans the source body for recognised SharedStatic factory calls that have at least one
    /// managed-only context and records a translation plan for each one. Calls whose contexts are
    /// all native are left as they are. Scanning stops at the first rejection and returns Fail's
    /// result.
    /// </summary>
    private bool FindSharedStaticFactories(CilMethodBody source)
    {
        InteropRestorationPlan plan = InteropRestorationPlan.For(context);
        for (int i = 0; i < source.Instructions.Count; i++)
        {
            CilInstruction instruction = source.Instructions[i];
            if (instruction.OpCode.Code != CilCode.Call || instruction.Operand is not IMethodDescriptor method ||
                !InteropSharedStaticSupport.TryDescribeFactoryCall(method, out GenericInstanceTypeSignature storage, out TypeSignature[] contexts)) continue;
            bool[] managedContexts = contexts.Select(plan.IsManagedOnlyDefinition).ToArray();
            if (!managedContexts.Any(value => value)) continue;
            // Sets currentInstruction to this call before any of the checks below can fail.
            currentInstruction = instruction;
            // A prefix immediately before the call cannot be carried over to the expanded call
            // sequence.
            if (i > 0 && IsAddressPrefix(source.Instructions[i - 1].OpCode.Code))
                return Fail("shared-static-factory-prefix", "A prefixed factory call cannot expand into a managed cache bridge.", instruction);
            InteropTypeContext sharedOwner = FindMappedSourceOwner(storage);
            string storageIdentity = plan.GetNativeIdentityRejection(storage);
            // The storage type must keep a reference-type native wrapper with a known original
            // type and a native identity.
            if (sharedOwner?.OriginalType == null || sharedOwner.NewType.IsValueType || storageIdentity != null)
                return Fail("shared-static-native-storage", storageIdentity ?? "SharedStatic storage must retain its existing native wrapper identity.", instruction);
            if (!ValidateManagedGenericUse(storage)) return false;
            TypeSignature nativeStorage = resolver.Resolve(storage);
            // The payload is the storage's first type argument, resolved to its native form.
            TypeSignature payload = resolver.Resolve(storage.TypeArguments[0]);
            if (nativeStorage == null || payload == null)
                return Fail("shared-static-storage-unresolved", "The native storage or payload type could not be resolved.", instruction);
            TypeSignature[] nativeContexts = new TypeSignature[contexts.Length];
            for (int c = 0; c < contexts.Length; c++)
            {
                TypeSignature context = contexts[c];
                if (!ValidateManagedGenericUse(context)) return false;
                // Managed contexts are hashed on the managed side, so only native contexts need a
                // native identity.
                if (!managedContexts[c])
                {
                    string identity = plan.GetNativeIdentityRejection(context);
                    if (identity != null) return Fail("shared-static-context-identity", identity, instruction);
                }
                nativeContexts[c] = resolver.Resolve(context);
                if (nativeContexts[c] == null)
                    return Fail("shared-static-context-unresolved", "The shared cache context could not be resolved.", instruction);
            }
            // The value on top of the stack when the factory is called is the alignment, and it
            // must be proven to be a 32-bit integer.
            if (!TryGetStackValue(instruction, 0, out StackValue alignment) || alignment.IsNull ||
                NumericStackValue(alignment.Type).Type?.ElementType is not ElementType.I4)
                return Fail("shared-static-alignment-unproven", "SharedStatic alignment must be a proven 32-bit stack value.", instruction);
            sharedStaticFactories.Add(instruction, new(nativeStorage, payload, nativeContexts, managedContexts));
        }
        return true;
    }

    /// <summary>
    /// Emits the replacement for a recorded factory call and returns its first emitted instruction,
    /// the alignment store. Returns false for calls that FindSharedStaticFactories did not record.
    /// </summary>
    private bool TryTranslateSharedStaticFactory(CilInstruction instruction, out CilInstruction translated)
    {
        translated = null;
        if (!sharedStaticFactories.TryGetValue(instruction, out SharedStaticFactory factory)) return false;
        // The alignment is on top of the stack; it is stashed in a new local so the context hashes
        // can be pushed beneath it and it can be reloaded last.
        CilLocalVariable alignment = new(imports.Module.CorLibTypeFactory.UInt32);
        target.CilMethodBody.LocalVariables.Add(alignment);
        translated = body.Add(CilOpCodes.Stloc, alignment);
        AsmResolver.DotNet.ReferenceImporter importer = imports.Module.DefaultImporter;
        for (int i = 0; i < factory.Contexts.Length; i++)
        {
            // Each context gets one hash call, using the managed or native hash variant according
            // to the flag computed during the scan.
            string hash = factory.ManagedContexts[i] ? nameof(Il2CppInterop.Runtime.Injection.NativeSharedMemory.GetManagedContextHash)
                : nameof(Il2CppInterop.Runtime.Injection.NativeSharedMemory.GetNativeContextHash);
            IMethodDefOrRef hashMethod = (IMethodDefOrRef)importer.ImportMethod(typeof(Il2CppInterop.Runtime.Injection.NativeSharedMemory).GetMethod(hash));
            body.Add(CilOpCodes.Call, hashMethod.MakeGenericInstanceMethod(factory.Contexts[i]));
        }
        // With a single context, a 64-bit zero is pushed in place of a second context hash.
        if (factory.Contexts.Length == 1) body.Add(CilOpCodes.Ldc_I8, 0L);
        body.Add(CilOpCodes.Ldloc, alignment);
        IMethodDefOrRef create = (IMethodDefOrRef)importer.ImportMethod(typeof(Il2CppInterop.Runtime.Injection.NativeSharedMemory).GetMethod(nameof(Il2CppInterop.Runtime.Injection.NativeSharedMemory.CreateSharedStatic)));
        // CreateSharedStatic is instantiated over the resolved native storage and payload types.
        body.Add(CilOpCodes.Call, create.MakeGenericInstanceMethod(factory.Storage, factory.Value));
        return true;
    }

    /// <summary>
    /// Emits the size of a value for a sizeof on source, choosing among a runtime generic helper, a
    /// native payload size, a rejection, or a plain sizeof of the rewritten type.
    /// </summary>
    private CilInstruction TranslateSizeOf(TypeSignature source, TypeSignature rewritten)
    {
        CilInstruction SizeCall(string name, TypeSignature argument)
        {
            var importer = imports.Module.DefaultImporter;
            return body.Add(CilOpCodes.Call, ((IMethodDefOrRef)importer.ImportMethod(
                typeof(InteropGenericValueSupport).GetMethod(name)!)).MakeGenericInstanceMethod(argument));
        }
        TypeSignature storage = InteropRestoredTypeSupport.StorageType(source);
        // A generic parameter's layout is only known at run time, so the size comes from
        // InteropGenericValueSupport.SizeOf over the rewritten storage type.
        if (storage is GenericParameterSignature)
            return SizeCall(nameof(InteropGenericValueSupport.SizeOf), InteropRestoredTypeSupport.StorageType(rewritten));
        if (TryGetNativeValueWrapper(storage, out TypeSignature nativeStorage))
        {
            string identity = InteropRestorationPlan.For(context).GetNativeIdentityRejection(storage);
            return identity == null ? SizeCall(nameof(InteropGenericValueSupport.NativeValueSize), nativeStorage)
                : FailInstruction("native-type-identity-unavailable", identity);
        }
        // A source value type whose rewritten storage is a reference type has no CLR layout here,
        // and sizeof would measure the reference instead, so it is rejected.
        if (storage is TypeDefOrRefSignature or GenericInstanceTypeSignature && !InteropRestoredTypeSupport.StorageType(rewritten).IsValueType &&
            (storage.IsValueType || FindMappedSourceOwner(storage)?.OriginalType?.IsValueType == true))
            return FailInstruction("native-value-size-unavailable", "The source value has no proven CLR layout or native payload size: " + source.FullName);
        return body.Add(CilOpCodes.Sizeof, rewritten.ToTypeDefOrRef());
    }

    /// <summary>
    /// Rewrites assignments into native value storage: stloc or starg into an address-taken slot,
    /// and cpobj, stobj or initobj on a wrapper type. Returns false only when the instruction is
    /// none of these; once one of them is recognised it returns true, even when validation has
    /// already reported a failure and copy is still null.
    /// </summary>
    private bool TryTranslateNativeValueAssignment(CilInstruction instruction, out CilInstruction copy)
    {
        copy = null;
        TypeSignature pointerType = null;
        if (instruction.OpCode.Code == CilCode.Stloc && instruction.Operand is CilLocalVariable read)
            pointerType = read.VariableType;
        else if (instruction.OpCode.Code == CilCode.Starg && instruction.Operand is Parameter arg)
            pointerType = SourceParameterType(arg);
        // Only slots listed in nativeValueAddressedSlots get a storage call; other stores of a
        // wrapper type fall through to the checks below.
        if (pointerType != null && nativeValueAddressedSlots.Contains(instruction.Operand) && TryGetNativeValueWrapper(pointerType, out TypeSignature wrapper))
        {
            if (!ValidateNativeValueStack(instruction, pointerType)) return true;
            // The value is on top of the stack but Store wants the slot address beneath it, so the
            // value is stashed in a payload local and reloaded after the address.
            CilLocalVariable payload = AddArrayLocal(wrapper);
            copy = body.Add(CilOpCodes.Stloc, payload);
            if (instruction.Operand is CilLocalVariable loc) body.Add(CilOpCodes.Ldloca, locals[loc]);
            else body.Add(CilOpCodes.Ldarga, TargetParameter((Parameter)instruction.Operand));
            body.Add(CilOpCodes.Ldloc, payload);
            EmitValueStorageCall(nameof(InteropNativeValueStorage.Store), wrapper);
            return true;
        }
        if (instruction.OpCode.Code is not CilCode.Cpobj and not CilCode.Stobj and not CilCode.Initobj ||
            instruction.Operand is not ITypeDefOrRef type ||
            !TryGetNativeValueWrapper(type.ToTypeSignature(), out TypeSignature valueWrapper)) return false;
        pointerType = type.ToTypeSignature();
        // initobj takes only the destination address, at depth 0; for cpobj and stobj the
        // destination sits under the source, at depth 1.
        if (!ValidateNativeValueStoragePrefix() ||
            !ValidateNativeValueLocation(instruction, instruction.OpCode.Code != CilCode.Initobj ? 1 : 0, pointerType)) return true;
        // stobj needs its source value to have the exact wrapper type, while cpobj needs its
        // source to be a byref to that type.
        if (instruction.OpCode.Code == CilCode.Stobj &&
            !ValidateNativeValueStack(instruction, pointerType) ||
            instruction.OpCode.Code == CilCode.Cpobj &&
            !ValidateNativeValueLocation(instruction, 0, pointerType)) return true;
        copy = EmitValueStorageCall(instruction.OpCode.Code == CilCode.Cpobj ? nameof(InteropNativeValueStorage.CopyLocation) :
            instruction.OpCode.Code == CilCode.Initobj ? nameof(InteropNativeValueStorage.Initialize)
                : nameof(InteropNativeValueStorage.Store), valueWrapper);
        return true;
    }

    /// <summary>
    /// Accepts only a non-null top-of-stack value whose type equals type exactly; otherwise it
    /// reports a failure and returns Fail's result.
    /// </summary>
    private bool ValidateNativeValueStack(CilInstruction instruction, TypeSignature type)
    {
        return TryGetStackValue(instruction, 0, out StackValue value) && !value.IsNull &&
            SignatureComparer.Default.Equals(value.Type, type) ||
            Fail("unsupported-native-value-assignment", "A value assignment requires its exact source storage type.", instruction);
    }

    /// <summary>
    /// Checks that the stack entry at depth is a byref whose element type equals type exactly.
    /// </summary>
    private bool ValidateNativeValueLocation(CilInstruction instruction, int depth, TypeSignature type)
    {
        if (!TryGetStackValue(instruction, depth, out StackValue value) ||
            value.Type is not ByReferenceTypeSignature byReference ||
            !SignatureComparer.Default.Equals(byReference.BaseType, type))
            return Fail("unsupported-native-value-location", "A value operation requires its exact managed location.", instruction);
        return true;
    }

    /// <summary>
    /// Looks at the last instruction already emitted to the target body; if it is an address
    /// prefix, the helper call would come right after it, so this is rejected. An empty body
    /// passes.
    /// </summary>
    private bool ValidateNativeValueStoragePrefix()
    {
        return body.Count == 0 || !IsAddressPrefix(body[body.Count - 1].OpCode.Code) ||
            Fail("unsupported-native-value-prefix", "Native value helpers cannot preserve this memory-access prefix.", currentInstruction);
    }

    /// <summary>
    /// Turns a field store of a wrapper value into a Store helper call. The store instruction is
    /// changed in place into a stloc of the value, so anything that already points at it still
    /// points at the start of the new sequence.
    /// </summary>
    private void RewriteNativeValueFieldStore(CilInstruction access, TypeSignature wrapper)
    {
        IFieldDescriptor field = (IFieldDescriptor)access.Operand;
        // For stfld, the object reference is still on the stack under the value, so ldflda
        // consumes it after the value has been stashed; a static store needs no object.
        CilOpCode addressOp = access.OpCode.Code == CilCode.Stsfld ? CilOpCodes.Ldsflda : CilOpCodes.Ldflda;
        CilLocalVariable payload = AddArrayLocal(wrapper);
        access.OpCode = CilOpCodes.Stloc;
        access.Operand = payload;
        body.Add(addressOp, field);
        body.Add(CilOpCodes.Ldloc, payload);
        EmitValueStorageCall(nameof(InteropNativeValueStorage.Store), wrapper);
    }

    /// <summary>
    /// Recognises a non-generic instance constructor on a value type that maps to a native struct
    /// (blittable or not) with usable method metadata. Outputs the wrapper owner and the mapped
    /// method; both stay null unless the early shape checks pass.
    /// </summary>
    private bool TryGetNativeValueConstructor(IMethodDescriptor method, out TypeSignature owner,
                                              out InteropMethodContext mapped)
    {
        owner = null; mapped = null;
        MethodSignature signature = method.Signature;
        TypeSignature declaring = method.DeclaringType?.ToTypeSignature();
        // The owner definition must have exactly as many generic parameters as the declaring type
        // has type arguments, zero when it is not a generic instance.
        if (method is MethodSpecification || method.Name != ".ctor" || !InteropDelegateContracts.HasStandardConvention(signature) ||
            !signature.HasThis || signature.GenericParameterCount != 0 || signature.ReturnType.ElementType != ElementType.Void ||
            declaring == null || !InteropTypeReferences.IsValueType(declaring) ||
            !TryGetAddressElement(declaring, out owner) ||
            method.Resolve() is not { IsConstructor: true, IsStatic: false, IsAbstract: false } source ||
            owner.Resolve() is not { } ownerDefinition ||
            ownerDefinition.GenericParameters.Count != ((declaring as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0)) return false;
        InteropTypeContext ownerContext = context.GetContextForNewType(ownerDefinition);
        if (ownerContext.OriginalType == null || ownerContext.ComputedTypeSpecifics is not
            (InteropTypeContext.TypeSpecifics.BlittableStruct or InteropTypeContext.TypeSpecifics.NonBlittableStruct)) return false;
        mapped = ownerContext.TryGetMethodByUnityAssemblyMethod(source);
        // As with instance calls, a zero RVA is allowed only when the declaring type is a generic
        // instance.
        return mapped?.NonGenericMethodInfoPointerField != null && (mapped.Rva != 0 || declaring is GenericInstanceTypeSignature) &&
            mapped.OriginalMethod.IsConstructor && !mapped.OriginalMethod.IsStatic &&
            mapped.OriginalMethod.Signature.GenericParameterCount == 0 && mapped.OriginalMethod.Signature.ReturnType.ElementType == ElementType.Void;
    }

    /// <summary>
    /// Builds a constructor ReferenceCall that names the mapped method-info pointer field and maps
    /// each parameter to its address element. call is set only if every parameter maps.
    /// </summary>
    private bool TryCreateNativeValueConstructor(IMethodDescriptor method, out ReferenceCall call)
    {
        call = null;
        if (!TryGetNativeValueConstructor(method, out TypeSignature owner, out InteropMethodContext mapped)) return false;
        MethodSignature signature = method.Signature;
        ReferenceCall next = new()
        {
            Constructor = true,
            Owner = owner,
            MethodPointerName = (string)mapped.NonGenericMethodInfoPointerField.Name,
            Parameters = new TypeSignature[signature.ParameterTypes.Count],
            References = new bool[signature.ParameterTypes.Count]
        };
        for (int i = 0; i < next.Parameters.Length; i++)
        {
            // A byref parameter is recorded in References and mapped through its element type.
            TypeSignature sourceParameter = signature.ParameterTypes[i].InstantiateGenericTypes(GenericContext.FromMethod(method));
            next.References[i] = sourceParameter is ByReferenceTypeSignature;
            if (!TryGetAddressElement(sourceParameter is ByReferenceTypeSignature byref ? byref.BaseType : sourceParameter, out next.Parameters[i])) return false;
        }
        call = next;
        return true;
    }

    /// <summary>
    /// Translates a constructor call on a native value, first trying the typed constructor path.
    /// Only plain call forms (not newobj) with all by-value parameters are accepted here, and each
    /// argument must match its parameter at its stack depth.
    /// </summary>
    private CilInstruction TranslateNativeValueConstructor(CilOpCode code, IMethodDescriptor method)
    {
        if (TryTranslateTypedValueConstructor(code, method, out CilInstruction typed)) return typed;
        if (code.Code != CilCode.Call || !TryCreateNativeValueConstructor(method, out ReferenceCall call) ||
            call.References.Any(reference => reference))
            return FailInstruction("unsupported-native-value-constructor-location",
                "The in-place constructor requires exact native metadata and by-value arguments; native byrefs use scoped locations.");
        TypeSignature[] parameters = method.Signature.ParameterTypes
            .Select(parameter => parameter.InstantiateGenericTypes(GenericContext.FromMethod(method))).ToArray();
        for (int i = 0; i < parameters.Length; i++)
        {
            if (!NativeValueArgumentMatches(currentInstruction, parameters.Length - i - 1, parameters[i]))
                return FailInstruction("unsupported-native-constructor-argument", "The constructor argument representation does not match its native parameter.");
        }
        // A nop is emitted first so the translation has a stable first instruction to return
        // before the receiver sequence is emitted.
        CilInstruction start = body.Add(CilOpCodes.Nop);
        // If emitting the receiver fails, null is returned and no call is emitted.
        if (!EmitNativeValueReceiver(method.DeclaringType.ToTypeSignature(), parameters,
                out CilLocalVariable payload, false)) return null;
        call.Receiver = call.Owner;
        EmitReferenceCall(call);
        // The payload is kept alive after the call, so its storage stays reachable for the whole
        // native constructor call.
        EmitAddressKeepAlive(payload);
        return start;
    }
}
