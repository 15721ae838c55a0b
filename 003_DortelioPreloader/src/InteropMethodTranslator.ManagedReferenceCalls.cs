/*
 * Plans and emits calls that pass managed by-reference locations into restored methods.
 * TryPlanManagedReferenceCall checks that a direct call targets a non-virtual IL method with a
 * restored counterpart. It encodes each argument as one letter of a shape string and asks
 * GetManagedReferenceAdapter for a static adapter built for that shape.
 * TranslateManagedReferenceCall builds the adapter by rewriting the original body through a nested
 * InteropMethodTranslator that shares the list of drafts, so recursive calls reuse an adapter
 * still under construction. Drafts are cached only once the outermost translation succeeds, and
 * are removed on failure. TryPlanRestoredValueCall picks the source implementation for an instance
 * call on a by-ref value-type receiver, and EmitScopedNativeCall emits the stack handling around a
 * scoped native call adapter.
 */
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using MemberReference = AsmResolver.DotNet.MemberReference;
using Parameter = AsmResolver.DotNet.Collections.Parameter;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Succeeds only when every check passes; on any false return use stays null. consumed holds
    /// one entry per stack argument including the receiver, with null for arguments that are not
    /// tracked references.
    /// </summary>
    private bool TryPlanManagedReferenceCall(CilInstruction instruction, IMethodDescriptor method, ReferenceOrigins[] consumed, out ReferenceUse? use)
    {
        use = null;
        TypeSignature? source = method.DeclaringType?.ToTypeSignature();
        // hidden is 1 for an instance signature, so consumed[0] is the receiver and parameter i
        // sits at consumed[i + hidden].
        int hidden = method.Signature!.HasThis ? 1 : 0;
        // Only a plain call (not callvirt) to a non-generic method with the standard convention
        // and exactly one consumed entry per argument qualifies; an instance method with two
        // parameters needs consumed.Length == 3.
        if (instruction.OpCode.Code != CilCode.Call || method is MethodSpecification
            || method.Signature.GenericParameterCount != 0
            || consumed.Length != method.Signature.ParameterTypes.Count + hidden
            || !InteropDelegateContracts.HasStandardConvention(method.Signature))
        {
            return false;
        }
        MethodDefinition? original = method.Resolve();
        // The test IsStatic == (hidden == 1) rejects a static definition reached through a HasThis
        // signature, and the reverse.
        if (original is null || original.IsVirtual || original.IsAbstract || !original.HasMethodBody || original.IsConstructor
            || original.GenericParameters.Count != 0 || original.IsStatic == (hidden == 1))
        {
            return false;
        }
        // Instance calls are planned only on value-type receivers, since the receiver is itself
        // passed as a managed location.
        if (hidden == 1 && !original.DeclaringType!.IsValueType)
        {
            return false;
        }
        else if (original.DeclaringType!.GenericParameters.Count != ((source as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0)
            || !SignatureComparer.Default.Equals(method.Signature, original.Signature)
            || (original.ImplAttributes & (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.Synchronized)) != 0)
        {
            return false;
        }
        // The restored body is found through the interop context of the original's assembly and
        // type; resolving the call's declaring type raw must land on that context's new type,
        // where the adapter is emitted.
        InteropTypeContext? sourceOwner = context.TryGetAssemblyByName(original.DeclaringModule!.Assembly!.Name!)?.TryGetTypeByName(original.DeclaringType.FullName);
        MethodDefinition? restored = sourceOwner?.TryGetRestoredBody(original);
        TypeSignature? owner = resolver.ResolveRaw(source!, true);
        // Beyond matching staticness and arity, an instance target needs a mapped struct, and a
        // non-void return must be an address whose element is a value type.
        if (sourceOwner is null || restored is null || owner?.Resolve() != sourceOwner.NewType
            || restored.IsStatic != original.IsStatic || restored.Signature!.HasThis != method.Signature.HasThis
            || restored.Signature.ParameterTypes.Count != method.Signature.ParameterTypes.Count
            || (hidden != 0 && (sourceOwner.OriginalType is null
                || sourceOwner.ComputedTypeSpecifics is not (InteropTypeContext.TypeSpecifics.BlittableStruct or InteropTypeContext.TypeSpecifics.NonBlittableStruct)))
            || (original.Signature.ReturnType.ElementType != ElementType.Void && (!TryGetAddressElement(original.Signature.ReturnType, out TypeSignature? returnElement) || !returnElement!.IsValueType)))
        {
            return false;
        }
        // One context instantiates the source signature at the call site, the other the restored
        // parameters against the restored owner, so both are compared in closed form.
        GenericContext sourceContext = GenericContext.FromMethod(method);
        GenericContext restoredContext = GenericContext.FromMethod(new MemberReference(owner!.ToTypeDefOrRef(), restored.Name, restored.Signature));
        // shape gets one letter per argument: ManagedLocationShape's letters for tracked
        // references, 'M' for a plain value.
        char[] shape = new char[consumed.Length];
        bool producesReference = false;
        if (hidden != 0)
        {
            // The receiver must be a tracked location that can be passed and whose source element
            // is exactly the declaring type.
            if (!TryGetReferenceLocation(consumed[0], out AddressOperation? location, out bool readOnly) || !CanPassManagedLocation(location!) || !SignatureComparer.Default.Equals(location!.SourceElement, source))
            {
                return false;
            }
            shape[0] = ManagedLocationShape(location, readOnly);
            producesReference = true;
        }
        for (int i = 0; i < method.Signature.ParameterTypes.Count; i++)
        {
            // For a parameter declared as ref T, the restored parameter must be ref of T's address
            // element; for a non-ref parameter, it must be that element itself.
            TypeSignature expectedAbi = method.Signature.ParameterTypes[i].InstantiateGenericTypes(sourceContext);
            ByReferenceTypeSignature? expectedReference = expectedAbi as ByReferenceTypeSignature;
            if (!TryGetAddressElement(expectedReference?.BaseType ?? expectedAbi, out TypeSignature? expectedElement)
                || !SignatureComparer.Default.Equals(restored.Parameters[i].ParameterType.InstantiateGenericTypes(restoredContext),
                    expectedReference is null ? expectedElement! : expectedElement!.MakeByReferenceType()))
            {
                return false;
            }
            // A tracked reference is accepted only for a by-ref parameter whose base type matches
            // the location's source element.
            ReferenceOrigins? reference = consumed[i + hidden];
            if (reference is not null)
            {
                if (expectedReference is null || !TryGetReferenceLocation(reference, out AddressOperation? location, out bool readOnly)
                    || !CanPassManagedLocation(location!) || !SignatureComparer.Default.Equals(location!.SourceElement, expectedReference.BaseType))
                {
                    return false;
                }
                shape[i + hidden] = ManagedLocationShape(location, readOnly);
                producesReference = true;
            }
            else if (NativeValueArgumentMatches(instruction, method.Signature.ParameterTypes.Count - i - 1, expectedAbi))
            {
                shape[i + hidden] = 'M';
            }
            else
            {
                return false;
            }
        }
        // A call with no reference argument needs no adapter, so planning fails and the call is
        // not rewritten here.
        if (!producesReference)
        {
            return false;
        }
        // Adapters are keyed by (original, shape), so the same callee reached with different
        // argument kinds gets separate adapters.
        MethodDefinition? adapter = GetManagedReferenceAdapter(original, restored, sourceOwner, new string(shape));
        if (adapter is null)
        {
            return false;
        }
        // The adapter is referenced through the resolved owner signature, which keeps any generic
        // instantiation of the declaring type.
        use = new ReferenceUse
        {
            Call = new ReferenceCall
            {
                ManagedAdapter = new MemberReference(owner.ToTypeDefOrRef(), adapter.Name, adapter.Signature)
            }
        };
        return true;
    }
    /// <summary>
    /// Returns the cached adapter, or null when an earlier attempt for the same pair failed, since
    /// failures are cached as null.
    /// </summary>
    private MethodDefinition? GetManagedReferenceAdapter(MethodDefinition original, MethodDefinition restored, InteropTypeContext type, string shape)
    {
        if ((type.ScopedReferenceMethods ??= new Dictionary<(MethodDefinition, string), MethodDefinition?>()).TryGetValue((original, shape), out MethodDefinition? checkpoint))
            return checkpoint;
        // Inside another adapter's translation, uncommitted drafts are searched first; a recursive
        // call thus reaches the adapter still being translated, because
        // TranslateManagedReferenceCall registers the draft before rewriting the body.
        if (scopedCallDrafts is not null)
        {
            foreach (ScopedCallDraft draft in scopedCallDrafts)
            {
                if (ReferenceEquals(draft.Type, type) && ReferenceEquals(draft.Source, original) && draft.Shape == shape)
                    return draft.Adapter;
            }
        }

        // The outermost call owns a fresh list and nested calls append to the shared one;
        // draftCheckpoint marks where this call's drafts start.
        List<ScopedCallDraft> drafts = scopedCallDrafts ?? [];
        int draftCheckpoint = drafts.Count;
        bool committed = false;
        try
        {
            MethodDefinition? adapter = TranslateManagedReferenceCall(original, restored, type, shape, drafts);
            if (adapter is null)
                return null;
            // Only the outermost call writes drafts into the caches, so a nested success can still
            // be rolled back if an enclosing translation fails.
            if (scopedCallDrafts is null)
            {
                foreach (ScopedCallDraft draft in drafts)
                    draft.Type.ScopedReferenceMethods[(draft.Source, draft.Shape)] = draft.Adapter;
            }
            committed = true;
            return adapter;
        }
        finally
        {
            // On failure or an exception, drafts added since the checkpoint are removed from their
            // types and from the list in reverse order, and the pair is cached as null so it is
            // not retried.
            if (!committed)
            {
                for (int i = drafts.Count - 1; i >= draftCheckpoint; i--)
                {
                    ScopedCallDraft draft = drafts[i];
                    draft.Type.NewType.Methods.Remove(draft.Adapter);
                    drafts.RemoveAt(i);
                }
                type.ScopedReferenceMethods[(original, shape)] = null;
            }
        }
    }

    /// <summary>
    /// A location can be passed when it holds a blittable value or a native aggregate and is a
    /// scoped parameter, an array element, or a field with an owner and a native field pointer
    /// name.
    /// </summary>
    private bool CanPassManagedLocation(AddressOperation location)
        => (IsBlittableAddressValue(location) || IsNativeAggregateLocation(location)) && (location.IsScopedParameter || location.IsArray
            || ((location.OwnerType is not null || location.StaticOwnerType is not null) && location.NativeFieldPointerName is not null));
    /// <summary>
    /// Aggregate locations map to F (direct native field), A (writable aggregate) or S (otherwise),
    /// and other locations to N; read-only uses lowercase, except that plain locations use R. A
    /// read-only direct native field gives 'f'.
    /// </summary>
    private char ManagedLocationShape(AddressOperation location, bool readOnly) =>
        IsNativeAggregateLocation(location) ? IsDirectNativeField(location) ? readOnly ? 'f' : 'F' : CanWriteNativeAggregate(location) ? readOnly ? 'a' : 'A' : readOnly ? 's' : 'S' : readOnly ? 'R' : 'N';

    /// <summary>
    /// Decodes a shape letter back into a scoped parameter: 'R' and lowercase letters are
    /// read-only, A/F/a/f mark an aggregate root, and F/f also mark a field.
    /// </summary>
    private static AddressOperation ScopedParameter(TypeSignature source, TypeSignature element, int index, char shape) => new()
    {
        SourceElement = source,
        Element = element,
        ScopedParameterIndex = index,
        ReadOnly = shape == 'R' || char.IsLower(shape),
        ScopedAggregateRoot = shape is 'A' or 'F' or 'a' or 'f',
        ScopedAggregateField = shape is 'F' or 'f'
    };

    /// <summary>
    /// Builds a static method on the restored type. The receiver and mapped parameters take an
    /// InteropReferenceLocation, while 'M' parameters keep their restored type, attributes and
    /// default value.
    /// </summary>
    private static MethodDefinition? TranslateManagedReferenceCall(MethodDefinition original, MethodDefinition restored,
        InteropTypeContext type, string arguments, List<ScopedCallDraft> drafts)
    {
        InteropRuntimeReferences imports = type.AssemblyContext.Imports;
        int hidden = original.Signature!.HasThis ? 1 : 0;
        // The name encodes the source token and the shape. For example, token 0x06000012 with
        // shape "NM" gives "__DortelioScopedCall_06000012_NM"; underscores are appended until the
        // name is unique.
        string baseName = $"{(hidden == 0 ? "__DortelioScopedCall_" : "__DortelioScopedReceiver_")}{original.MetadataToken.ToInt32():X8}_{arguments}";
        string name = baseName;
        while (type.NewType.Methods.Any(method => method.Name == name)) name += "_";
        // InitializeLocals is copied from the original so the rewritten body keeps the same local
        // initialization.
        MethodDefinition adapter = new(name, MethodAttributes.Public | MethodAttributes.Static,
            MethodSignature.CreateStatic(restored.Signature!.ReturnType))
        {
            CilMethodBody = new CilMethodBody { InitializeLocals = original.CilMethodBody!.InitializeLocals }
        };

        TypeSignature nativeLocation = imports.Module.DefaultImporter.ImportTypeSignature(typeof(InteropReferenceLocation));
        AddressOperation?[] managedLocations = new AddressOperation?[arguments.Length];

        if (hidden != 0)
        {
            InteropMethodDeclarations.AddParameter(adapter, nativeLocation, "receiver", default(ParameterAttributes));
            // The receiver's restored element is the type's self-substituted reference, so a
            // generic owner is seen in terms of its own parameters.
            managedLocations[0] = ScopedParameter(SourceDeclaringType(original.DeclaringType!), type.SelfSubstitutedRef!.ToTypeSignature(), 0, arguments[0]);
        }
        TypeSignature referenceNativeLocation = nativeLocation;
        for (int i = 0; i < restored.Parameters.Count; i++)
        {
            Parameter restoredParameter = restored.Parameters[i];
            int index = i + hidden;
            bool mapped = arguments[index] != 'M';
            Parameter parameter = InteropMethodDeclarations.AddParameter(adapter,
                mapped ? referenceNativeLocation : restoredParameter.ParameterType,
                restoredParameter.Name,
                mapped ? default(ParameterAttributes) : restoredParameter.Definition?.Attributes ?? default(ParameterAttributes));
            if (!mapped)
                parameter.Definition!.Constant = restoredParameter.Definition?.Constant;
            else
            {
                // Both casts hold because TryPlanManagedReferenceCall gives a non-'M' letter only
                // to by-ref parameters.
                ByReferenceTypeSignature sourceReference = (ByReferenceTypeSignature)original.Parameters[i].ParameterType;
                managedLocations[index] = ScopedParameter(sourceReference.BaseType, ((ByReferenceTypeSignature)restoredParameter.ParameterType).BaseType, index, arguments[index]);
            }
        }

        // The adapter is added and registered as a draft before its body is translated, so
        // recursive calls find it; GetManagedReferenceAdapter removes it again if translation
        // fails.
        type.NewType.Methods.Add(adapter);
        drafts.Add(new ScopedCallDraft(type, original, arguments, adapter));
        // A mapped parameter may only be read with ldarg or ldarg.s; any other use, such as ldarga
        // or starg, or an index outside the argument range, abandons the adapter.
        foreach (var instruction in original.CilMethodBody!.Instructions)
        {
            if (instruction.Operand is not Parameter parameter)
                continue;
            int i = parameter.MethodSignatureIndex;
            if (i >= 0 && i < managedLocations.Length && (managedLocations[i] is null || instruction.OpCode.Code is CilCode.Ldarg_S or CilCode.Ldarg))
                continue;
            return null;
        }
        // The nested translator treats mapped parameters as scoped locations and shares drafts, so
        // calls inside the body go through the same checkpointing.
        var rewriter = new InteropMethodTranslator(adapter, type, imports) { scopedParameters = managedLocations, scopedCallDrafts = drafts };
        if (!rewriter.Translate(original.CilMethodBody))
            return null;
        return adapter;
    }

    /// <summary>
    /// Succeeds with the source-side method that the call would run, and only when the restored
    /// type exposes exactly one matching method.
    /// </summary>
    private bool TryPlanRestoredValueCall(CilInstruction prefix, TypeSignature receiver, IMethodDescriptor slot, out IMethodDescriptor? implementation)
    {
        implementation = null;
        // The receiver must be a non-generic, non-enum value type defined only on the managed
        // side, and the stack value at a depth equal to the slot's parameter count must be a
        // by-ref to exactly that type; with two parameters it is read at depth 2.
        if (receiver is not TypeDefOrRefSignature
            || receiver.Resolve() is not TypeDefinition ownerDefinition || !ownerDefinition.IsValueType || ownerDefinition.IsEnum || ownerDefinition.GenericParameters.Count != 0
            || slot is MethodSpecification || !InteropDelegateContracts.HasStandardConvention(slot.Signature!) || !slot.Signature!.HasThis || slot.Signature.GenericParameterCount != 0
            || !InteropRestorationPlan.For(context).IsManagedOnlyDefinition(receiver)
            || !TryGetStackValue(prefix, slot.Signature.ParameterTypes.Count, out StackValue receiverValue)
            || receiverValue.Type is not ByReferenceTypeSignature receiverReference || !SignatureComparer.Default.Equals(receiverReference.BaseType, receiver))
            return false;

        InteropTypeContext? source = FindMappedSourceOwner(receiver);
        // The mapped owner must have no original type, and its new type must be a non-generic
        // non-enum value type equal to the raw resolution of the receiver.
        if (source?.OriginalType is not null || source?.NewType is not { IsValueType: true, IsEnum: false, GenericParameters.Count: 0 } newType
            || !SignatureComparer.Default.Equals(resolver.ResolveRaw(receiver, true), newType.ToTypeSignature()))
            return false;

        MethodDefinition? sourceImplementation;
        TypeSignature? owner = slot.DeclaringType?.ToTypeSignature();
        // If the receiver lists the slot's declaring type as an interface, the interface
        // implementation is used; otherwise only slots whose intrinsic constraint is object or
        // ValueType are searched for a direct override.
        if (ownerDefinition.Interfaces.Any(entry => SignatureComparer.Default.Equals(entry.Interface!.ToTypeSignature(), owner)))
            sourceImplementation = FindRestoredInterfaceImplementation(ownerDefinition, slot);
        else
        {
            Type? constraint = InteropRestoredGenericSupport.GetIntrinsicConstraint(owner!);
            if (constraint != typeof(object) && constraint != typeof(ValueType))
                return false;
            sourceImplementation = FindDirectObjectOverride(ownerDefinition, slot);
        }
        if (sourceImplementation is null || !InteropRestoredValueContracts.CanRestore(sourceImplementation, newType))
            return false;
        // Every type in the source signature must resolve; the resulting signature must then
        // select exactly one same-named method on the new type.
        TypeSignature? restoredReturn = resolver.Resolve(sourceImplementation.Signature!.ReturnType);
        if (restoredReturn is null)
            return false;
        MethodSignature expected = MethodSignature.CreateInstance(restoredReturn);
        foreach (TypeSignature parameterType in sourceImplementation.Signature.ParameterTypes)
        {
            TypeSignature? restoredType = resolver.Resolve(parameterType);
            if (restoredType is null)
                return false;
            expected.ParameterTypes.Add(restoredType);
        }
        if (newType.Methods.Count(method => method.Name == sourceImplementation.Name && SignatureComparer.Default.Equals(method.Signature, expected)) != 1)
            return false;
        implementation = sourceImplementation;
        return true;
    }

    /// <summary>
    /// Explicit MethodImpl entries take precedence, matched on module, token and instantiated
    /// signature; more than one match, or a body on another type or not an instance method, yields
    /// null. Without entries, a single same-named method with the same signature is taken.
    /// </summary>
    private static MethodDefinition? FindRestoredInterfaceImplementation(TypeDefinition type, IMethodDescriptor slot)
    {
        MethodSignature signature = slot.Signature!.InstantiateGenericTypes(GenericContext.FromMethod(slot));
        MethodImplementation[] matches = type.MethodImplementations.Where(entry => entry.Declaration is not null && entry.Declaration.Module == slot.Module
            && entry.Declaration.MetadataToken == slot.MetadataToken && SignatureComparer.Default.Equals(entry.Declaration.Signature!.InstantiateGenericTypes(GenericContext.FromMethod(entry.Declaration)), signature)).ToArray();
        if (matches.Length != 0)
        {
            if (matches.Length != 1)
                return null;
            MethodDefinition? explicitImplementation = matches[0].Body?.Resolve();
            return explicitImplementation?.DeclaringType == type && IsInstanceValue(explicitImplementation, signature) ? explicitImplementation : null;
        }
        MethodDefinition[] inherited = type.Methods.Where(method => method.Name == slot.Name && SignatureComparer.Default.Equals(method.Signature!.InstantiateGenericTypes(GenericContext.FromMethod(method)), signature)).ToArray();
        return inherited.Length == 1 ? inherited[0] : null;
    }

    /// <summary>
    /// An instance method whose instantiated signature is the slot's.
    /// </summary>
    private static bool IsInstanceValue(MethodDefinition method, MethodSignature signature) =>
        !method.IsStatic && method.Signature is not null
        && SignatureComparer.Default.Equals(method.Signature.InstantiateGenericTypes(GenericContext.FromMethod(method)), signature);

    /// <summary>
    /// Runs with the call's arguments on the stack; the returned Nop is the first emitted
    /// instruction.
    /// </summary>
    private CilInstruction EmitScopedNativeCall(ReferenceCall call)
    {
        TypeSignature nativeLocation = imports.Module.DefaultImporter.ImportTypeSignature(typeof(InteropReferenceLocation));
        var locals = new CilLocalVariable[call.Parameters.Length];
        CilInstruction first = body.Add(CilOpCodes.Nop);
        // Arguments are stored in reverse because the last one is on top of the stack. Native
        // reference slots use InteropReferenceLocation and by-reference ones the by-ref type;
        // other values are converted to array storage form before storing.
        for (int i = locals.Length - 1; i >= 0; i--)
        {
            TypeSignature locationType = call.NativeReferences[i] ? nativeLocation : call.References[i] ? call.Parameters[i].MakeByReferenceType() : call.Parameters[i];
            locals[i] = AddArrayLocal(locationType);
            if (call.NativeInterfaceArguments?[i] == true)
                body.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropGenericValueSupport).GetMethod("CastReference")!))
                    .MakeGenericInstanceMethod(call.Parameters[i]));
            if (!call.References[i])
                EmitArrayStoreConversion(ArrayStorageType(call.Parameters[i]));
            body.Add(CilOpCodes.Stloc, locals[i]);
        }
        // ValueMethod takes precedence over MappedMethod.
        InteropMethodContext invocation = call.ValueMethod ?? call.MappedMethod!;
        CilLocalVariable? receiver = null;
        // Once the arguments are popped, the receiver is on top. A created receiver starts as a
        // null local passed by address to the Receiver storage call, and a value receiver without
        // a mapped method is also converted; either way the result is kept in a local and
        // reloaded.
        if (!invocation.OriginalMethod.IsStatic)
        {
            receiver = AddArrayLocal(call.ReferenceReceiver ? nativeLocation : call.Owner);
            if (call.CreatesReceiver)
            {
                body.Add(CilOpCodes.Ldnull);
                body.Add(CilOpCodes.Stloc, receiver);
                body.Add(CilOpCodes.Ldloca, receiver);
                EmitValueStorageCall(nameof(InteropNativeValueStorage.Receiver), call.Owner);
            }
            else if (!call.ReferenceReceiver && call.MappedMethod is null)
                EmitValueStorageCall(nameof(InteropNativeValueStorage.Receiver), call.Owner);
            body.Add(CilOpCodes.Stloc, receiver);
            body.Add(CilOpCodes.Ldloc, receiver);
        }
        foreach (CilLocalVariable local in locals)
            body.Add(CilOpCodes.Ldloc, local);

        MethodDefinition adapter = InteropMethodBodies.GetScopedNativeCallAdapter(invocation, call.ReferenceReceiver, call.NativeReferences);
        MemberReference reference = new(call.Owner.ToTypeDefOrRef(), adapter.Name, adapter.Signature);
        IMethodDescriptor callTarget = call.MethodArguments is null ? reference : reference.MakeGenericInstanceMethod(call.MethodArguments);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(callTarget));
        // The keep-alive for the receiver local is emitted after the adapter call has used it.
        if (receiver is not null)
            EmitAddressKeepAlive(receiver);

        // For a created receiver the local is pushed again, leaving the receiver on the stack as
        // the call's result.
        if (call.CreatesReceiver)
            body.Add(CilOpCodes.Ldloc, receiver!);
        return first;
    }
}
