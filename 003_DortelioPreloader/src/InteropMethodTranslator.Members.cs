/*
 * Translates the field and method operands of CIL instructions into instructions in the rewritten
 * module, appending each one to the shared `body` and returning it. Each entry point first tries a
 * fixed chain of specialised translators, and the first one that succeeds wins. After that, the
 * declaring type is resolved through `resolver` and mapped through `context` to a rewritten field,
 * property accessor, native method, restored body or managed helper. Any case that cannot be
 * proven is reported through `FailInstruction` with a diagnostic code. For method calls, optional
 * generic identity guards and facade conversions are emitted around the call itself.
 */
using System;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using ElementType = AsmResolver.PE.DotNet.Metadata.Tables.ElementType;
using System.Reflection;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns the emitted instruction or the result of `FailInstruction`. A field that exists
    /// under its own or its rewritten name is kept as a field access with the same opcode.
    /// Otherwise the rewritten name is looked up as a property, and loads or stores become calls to
    /// its getter or setter.
    /// </summary>
    private CilInstruction TranslateField(CilOpCode code, IFieldDescriptor field)
    {
        if (TryTranslateWebFormField(code, field, out CilInstruction? webFormField))
            return webFormField!;
        if (TryTranslateEventDebuggerField(code, field, out CilInstruction? eventDebuggerField))
            return eventDebuggerField!;
        // These four checks run before the declaring type is resolved, so a field on any lowered
        // storage type fails with its own code instead of being looked up by name.
        if (InteropManagedCollectionLowering.IsStorage(context, field.DeclaringType?.ToTypeSignature()))
            return FailInstruction("managed-collection-private-field", "Collection operations require the public CLR contract, not runtime-specific fields.");
        if (InteropArraySegmentLowering.TryGetStorage(context, field.DeclaringType?.ToTypeSignature(), out _, out _))
            return FailInstruction("managed-array-segment-private-field", "Array segment operations require the public CLR contract, not runtime-specific fields.");
        if (InteropSpanLowering.TryGetSpan(context, field.DeclaringType?.ToTypeSignature(), out _, out _))
            return FailInstruction("managed-span-private-field", "Span operations must use the public CLR contract, not runtime-specific fields.");
        if (InteropNativeArrayLowering.TryGetStorage(context, field.DeclaringType?.ToTypeSignature(), out _, out _))
            return FailInstruction("native-array-storage-private-field", "Array internals require the explicit storage accessor contract.");
        // HasThis defaults to true when the field has no signature. Note that `ToTypeSignature` is
        // called here without the null-conditional used above.
        TypeSignature? declaringTypeSig = resolver.ResolveRaw(field.DeclaringType.ToTypeSignature(), field.Signature?.HasThis ?? true);
        TypeDefinition? declaringType = declaringTypeSig?.Resolve();
        if (declaringType is null)
            return FailInstruction("unresolved-field-declaring-type", "Could not resolve the field declaring type: " + FormatDiagnostic(field.DeclaringType));
        InteropTypeContext declaringContext = context.GetContextForNewType(declaringType);
        // Both the name and the full field type name must match, so same-named fields with
        // different types stay distinct. SingleOrDefault throws if two mapped fields match both.
        string? rewrittenName = declaringContext.Fields.SingleOrDefault(candidate =>
            candidate.OriginalField.Name == field.Name &&
            candidate.OriginalField.Signature.FieldType.FullName == field.Signature!.FieldType.FullName)?.UnmangledName;
        // The exact source name is tried first, then the rewritten name. For example, a mapped
        // field whose UnmangledName is `X` is found by the second lookup when the new type
        // declares `X`. Either lookup throws on duplicate names.
        FieldDefinition? declaredField = declaringType.Fields.SingleOrDefault(candidate => candidate.Name == field.Name) ??
                                         declaringType.Fields.SingleOrDefault(candidate => candidate.Name == rewrittenName);
        // This runs only when no real field exists. The field type is instantiated with the
        // field's own generic context, so a generic field type is checked in its concrete form.
        if (declaredField is null && InteropManagedCollectionLowering.IsStorage(context, field.Signature?.FieldType.InstantiateGenericTypes(GenericContext.FromField(field))))
            return FailInstruction("managed-collection-native-field", "A CLR collection requires an actual managed field, not a native field accessor.");

        // The original opcode is kept. The reference is built on the resolved declaring signature
        // rather than the definition, so a generic instantiation of the owner is preserved.
        if (declaredField is not null)
            return body.Add(code, imports.Module.DefaultImporter.ImportField(new MemberReference(declaringTypeSig!.ToTypeDefOrRef(), declaredField.Name, declaredField.Signature)));

        if (rewrittenName is null)
            return FailInstruction("unresolved-field", "No rewritten field or property mapping was found.");
        // Load opcodes pick the getter, store opcodes pick the setter, and any other opcode leaves
        // this null so the next check can report it.
        MethodDefinition? matchedProperty = code.Code is CilCode.Ldfld or CilCode.Ldsfld
            ? declaringType.Properties.SingleOrDefault(property => property.Name == rewrittenName)?.GetMethod
            : code.Code is CilCode.Stfld or CilCode.Stsfld
                ? declaringType.Properties.SingleOrDefault(property => property.Name == rewrittenName)?.SetMethod
                : null;
        // Address opcodes get their own code because a property exposes no storage location to
        // take an address of.
        if (code.Code is not CilCode.Ldfld and not CilCode.Ldsfld and not CilCode.Stfld and not CilCode.Stsfld)
            return FailInstruction(code.Code is CilCode.Ldflda or CilCode.Ldsflda ? "unsupported-field-address" : "unsupported-field-opcode", "The rewritten property cannot represent this field operation.");
        // A plain call fits the stack already built for the field access. For ldfld the object
        // becomes the getter's `this`. For stfld the object and value become the setter's `this`
        // and argument. The static forms omit the object.
        if (matchedProperty is not null)
            return body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(new MemberReference(declaringTypeSig!.ToTypeDefOrRef(), matchedProperty.Name, matchedProperty.Signature)));

        return FailInstruction("unresolved-field-accessor", "No " + (code.Code is CilCode.Ldfld or CilCode.Ldsfld ? "getter" : "setter") + " was found for rewritten property " + FormatDiagnostic(rewrittenName) + ".");
    }
    /// <summary>
    /// Specialised translators are tried first, then runtime rebindings for object, Exception and
    /// Activator. The general path resolves the signature, swaps in a mapped native or restored
    /// target, checks it, instantiates generic arguments and emits the call. Returns the earliest
    /// instruction emitted for this operand.
    /// </summary>
    private CilInstruction TranslateMethod(CilOpCode code, IMethodDescriptor method)
    {
        if (TryTranslateMovieTextureBaseConstructor(code, method, out CilInstruction? movieTextureConstructor))
            return movieTextureConstructor!;
        if (TryTranslateWwwBaseConstructor(code, method, out CilInstruction? wwwConstructor))
            return wwwConstructor!;
        if (TryTranslateWebFormBaseConstructor(code, method, out CilInstruction? webFormBaseConstructor))
            return webFormBaseConstructor!;
        if (TryTranslateTilemapBaseConstructor(code, method, out CilInstruction? tilemapBaseConstructor))
            return tilemapBaseConstructor!;
        if (TryTranslateEventTraceBaseConstructor(code, method, out CilInstruction? eventTraceConstructor))
            return eventTraceConstructor!;
        if (TryTranslateStackValueAddress(code, method, out CilInstruction? stackValueAddress))
            return stackValueAddress!;
        if (TryTranslateManagedDictionaryMethod(code, method, out CilInstruction? managedDictionary))
            return managedDictionary!;
        if (TryTranslateManagedCollectionMethod(code, method, out CilInstruction? managedCollection))
            return managedCollection!;
        if (TryTranslateSpanMethod(code, method, out CilInstruction? spanMethod))
            return spanMethod!;
        if (TryTranslateArraySegmentMethod(code, method, out CilInstruction? arraySegmentMethod))
            return arraySegmentMethod!;
        if (TryTranslateNativeArrayStorageMethod(code, method, out CilInstruction? arrayStorage))
            return arrayStorage!;

        // Only a plain call is offered to the atomic bridge, which may supply a replacement target
        // bound against the output module.
        if (code.Code == CilCode.Call && InteropAtomicBridge.TryBind(method, imports.Module, element => resolver.Resolve(element), out IMethodDescriptor? atomicConstructor))
            return body.Add(CilOpCodes.Call, atomicConstructor!);
        // The matched object constructor is bound to the parameterless constructor of
        // System.Object in the running runtime.
        if (IsManagedObjectConstructor(code, method))
            return body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(object).GetConstructor(Type.EmptyTypes)!));
        // A call with no parameters maps to Exception(); any other parameter count selects the
        // Exception(string) overload.
        if (IsManagedExceptionConstructor(code, method))
            return body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
                typeof(Exception).GetConstructor(method.Signature!.ParameterTypes.Count == 0 ? Type.EmptyTypes : new[] { typeof(string) })!));
        // This applies only in helper owners that have no original type, and only to the generic,
        // parameterless Activator.CreateInstance with a single type argument. If the declaring
        // assembly is not one of the four core library names, the call falls through to the
        // general path below.
        if (ownerType.OriginalType is null && code.Code == CilCode.Call &&
            method is MethodSpecification activatorCreateInstance && method.Name == "CreateInstance" &&
            method.DeclaringType!.FullName == "System.Activator" && method.Signature!.ParameterTypes.Count == 0 &&
            method.Signature.GenericParameterCount == 1 && activatorCreateInstance.Signature!.TypeArguments.Count == 1)
        {
            if (InteropRestoredTypeSupport.GetAssemblyName(method.DeclaringType!.ToTypeSignature()) is "mscorlib" or "netstandard" or "System.Runtime" or "System.Private.CoreLib")
            {
                TypeSignature? managedFactoryType = resolver.Resolve(activatorCreateInstance.Signature.TypeArguments[0]);
                if (managedFactoryType is null)
                    return FailInstruction("managed-factory-type-unavailable", "The managed new() argument cannot be resolved.");
                // Reflection selects the one generic parameterless overload, and the resolved type
                // argument is attached to it after import.
                MethodInfo createInstance = typeof(Activator).GetMethods().Single(candidate =>
                    candidate.Name == "CreateInstance" && candidate.IsGenericMethodDefinition && candidate.GetParameters().Length == 0);
                return body.Add(CilOpCodes.Call,
                    ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(createInstance)).MakeGenericInstanceMethod(managedFactoryType));
            }
        }

        // Every part of the signature must resolve. The parameter index in the failure message is
        // the count already added, so a failure on the third parameter reports 2.
        TypeSignature? declaringType = resolver.Resolve(method.DeclaringType?.ToTypeSignature(), method.Signature?.HasThis ?? true);
        if (declaringType is null)
            return FailInstruction("unresolved-method-declaring-type", "Could not resolve the method declaring type: " + FormatDiagnostic(method.DeclaringType));
        TypeSignature? returnType = resolver.Resolve(method.Signature?.ReturnType);
        if (returnType is null)
            return FailInstruction("unresolved-method-return-type", "Could not resolve the method return type: " + FormatDiagnostic(method.Signature?.ReturnType));
        // The signature is rebuilt with the same instance or static kind and the same generic
        // arity. Only the types are translated.
        MethodSignature signature = method.Signature!.HasThis
            ? MethodSignature.CreateInstance(returnType, method.Signature.GenericParameterCount)
            : MethodSignature.CreateStatic(returnType, method.Signature.GenericParameterCount);
        foreach (TypeSignature parameter in method.Signature.ParameterTypes)
        {
            TypeSignature? translatedParameter = resolver.Resolve(parameter);
            if (translatedParameter is null)
                return FailInstruction("unresolved-method-parameter-type", "Could not resolve parameter " + signature.ParameterTypes.Count + " type: " + FormatDiagnostic(parameter));
            signature.ParameterTypes.Add(translatedParameter);
        }
        Utf8String methodName = method.Name!;
        MethodDefinition? declaredMethod = method.Resolve();
        TypeDefinition? resolvedOwner = declaringType.Resolve();
        InteropTypeContext? mappedOwner = null;
        bool mappedNativeMethod = false;
        bool missingNativeInstantiation = false;
        if (resolvedOwner is not null)
        {
            // When the source method does not resolve, the owner is found from the declaring type
            // signature. Otherwise it is looked up by the declaring assembly name and type full
            // name. The owner counts as mapped only if its NewType is the resolved owner.
            InteropTypeContext? owner = declaredMethod is null
                ? FindMappedSourceOwner(method.DeclaringType?.ToTypeSignature())
                : context.TryGetAssemblyByName(declaredMethod.DeclaringModule!.Assembly!.Name!)?.TryGetTypeByName(declaredMethod.DeclaringType!.FullName);
            InteropMethodContext? mappedMethod = owner?.NewType == resolvedOwner
                ? declaredMethod is null ? FindMappedNativeMethod(method, owner) : owner.TryGetMethodByUnityAssemblyMethod(declaredMethod)
                : null;
            if (owner?.NewType == resolvedOwner)
                mappedOwner = owner;
            if (mappedMethod != null)
            {
                mappedNativeMethod = true;
                MethodDefinition callTarget = mappedMethod.NewMethod;
                // A plain call to an overridable virtual method on a non-sealed reference type is
                // a non-virtual call. It is redirected to the adapter returned by
                // GetDirectCallAdapter, and fails if that adapter is null.
                if (code.Code == CilCode.Call && mappedMethod.OriginalMethod.IsVirtual &&
                    !mappedMethod.OriginalMethod.IsFinal && !mappedMethod.OriginalMethod.DeclaringType!.IsSealed &&
                    !InteropTypeReferences.IsValueType(mappedMethod.OriginalMethod.DeclaringType))
                {
                    callTarget = InteropMethodBodies.GetDirectCallAdapter(mappedMethod)!;
                    if (callTarget is null)
                        return FailInstruction("native-direct-call-unsupported", "The native base call requires a concrete, non-generic reference method: " + method.FullName);
                }
                methodName = callTarget.Name!;
                signature = callTarget.Signature!;
                // When the source declaration is missing, the call to the mapped native method is
                // planned through PlanMappedNativeCall further down.
                missingNativeInstantiation = declaredMethod is null;
            }
            else
            {
                if (declaredMethod is null && mappedOwner?.OriginalType is not null)
                    return FailInstruction("native-method-unavailable", "The mapped native owner has no unique matching method declaration: " + method.FullName);
                // A one-argument IntPtr constructor on a non-blittable struct owner is refused, so
                // a source constructor cannot bind to the runtime's wrapping constructor.
                if (mappedOwner is not null && mappedOwner.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.NonBlittableStruct &&
                    declaredMethod?.IsConstructor == true && signature.ParameterTypes.Count == 1 &&
                    signature.ParameterTypes[0] is CorLibTypeSignature { ElementType: ElementType.I })
                {
                    return FailInstruction("native-pointer-constructor-reserved", "A source value constructor cannot use the runtime's IntPtr wrapping constructor.");
                }
                // A reference-type constructor on a native owner needs a restored constructor with
                // the same owner, name and signature. It is accepted only through newobj, so a
                // base constructor call made with call fails here.
                if (mappedOwner?.OriginalType is not null && declaredMethod?.IsConstructor == true && !declaredMethod.DeclaringType!.IsValueType)
                {
                    MethodDefinition? inherited = mappedOwner.TryGetRestoredReferenceConstructor(declaredMethod);
                    if (inherited is null || inherited.DeclaringType != resolvedOwner || inherited.Name != methodName ||
                        !SignatureComparer.Default.Equals(inherited.Signature, signature))
                        return FailInstruction("native-constructor-unavailable", "The native wrapper has no proven constructor delegation: " + method.FullName);
                    if (code.Code != CilCode.Newobj)
                        return FailInstruction("native-constructor-use-unsupported", "A restored reference constructor requires newobj: " + method.FullName);
                }
                else if (mappedOwner?.OriginalType is not null && declaredMethod?.IsConstructor == true &&
                    !resolvedOwner.Methods.Any(candidate => candidate.Name == methodName && SignatureComparer.Default.Equals(candidate.Signature, signature)))
                {
                    return FailInstruction("native-constructor-unavailable", "The native wrapper has no matching constructor: " + method.FullName);
                }
            }
        }
        MemberReference reference = new(declaringType.ToTypeDefOrRef(), methodName, signature);
        // A restored managed method takes priority. Otherwise a restored body is used only if its
        // owner, name and signature all equal the rewritten call.
        MethodDefinition? managedMethod = mappedOwner?.TryGetRestoredManagedMethod(declaredMethod);
        if (managedMethod is null && mappedOwner?.TryGetRestoredBody(declaredMethod) is { } templateMethod)
        {
            if (templateMethod.DeclaringType != resolvedOwner ||
                templateMethod.Name != methodName ||
                !SignatureComparer.Default.Equals(templateMethod.Signature, signature))
                return FailInstruction("restored-method-signature-mismatch", "The restored body does not match its rewritten call declaration: " + method.FullName);
            managedMethod = templateMethod;
        }
        if (mappedOwner is not null)
        {
            // A helper owner without an original type must declare a method matching by name and
            // signature. FirstOrDefault takes the first if there are several.
            if (mappedOwner.OriginalType is null && managedMethod is null)
            {
                managedMethod = resolvedOwner!.Methods.FirstOrDefault(candidate =>
                    candidate.Name == methodName && SignatureComparer.Default.Equals(candidate.Signature, signature));
                if (managedMethod is null)
                    return FailInstruction("managed-helper-method-unavailable", "The restored helper has no matching method declaration: " + method.FullName);
            }
            if (managedMethod is null && mappedOwner.OriginalType is not null)
            {
                if (!mappedNativeMethod && declaredMethod?.IsAbstract == true && declaredMethod.DeclaringType!.IsInterface)
                    return FailInstruction("native-interface-method-unavailable", "The native interface has no mapped or restored method declaration: " + method.FullName);
                // Translation stops with null when NativeMethodStorageCompatible rejects the call;
                // that method supplies its own reporting.
                if (!NativeMethodStorageCompatible(code, method))
                    return null;
            }
        }
        IMethodDescriptor callReference = reference;
        if (method is MethodSpecification specification)
        {
            if (specification.Signature is null)
                return FailInstruction("missing-method-generic-signature", "The generic method has no instantiation signature.");
            // The instantiation must supply exactly as many arguments as the target's generic
            // arity. For native targets with no managed method, each argument is first screened by
            // the restoration plan.
            TypeSignature[] arguments = new TypeSignature[specification.Signature.TypeArguments.Count];
            if (arguments.Length != signature.GenericParameterCount)
                return FailInstruction("method-generic-arity-mismatch", "The native/restored method has a different generic arity.");
            for (int i = 0; i < arguments.Length; i++)
            {
                if (managedMethod is null && mappedOwner?.OriginalType is not null)
                {
                    string? rejected = InteropRestorationPlan.For(context).GetNativeIdentityRejection(specification.Signature.TypeArguments[i]);
                    if (rejected is not null)
                        return FailInstruction("native-generic-argument-unavailable", rejected);
                }
                arguments[i] = resolver.Resolve(specification.Signature.TypeArguments[i])!;
                if (arguments[i] is null)
                    return FailInstruction("unresolved-method-generic-argument", "Could not resolve generic argument " + i + " type: " + FormatDiagnostic(specification.Signature.TypeArguments[i]));
            }
            callReference = reference.MakeGenericInstanceMethod(arguments);
        }
        NativeFacadeCallConversions? nativeFacade = null;
        // Facade conversions are planned only for native calls whose source declaration was
        // missing. A false result stops translation with null.
        if (missingNativeInstantiation && !PlanMappedNativeCall(code, method, callReference, out nativeFacade))
            return null;
        if (managedMethod is not null && !ValidateManagedMethodUse(managedMethod, callReference))
            return null;
        // Instructions are emitted in this order: identity guard, facade argument conversion, the
        // call, then facade result conversion. The first instruction emitted is returned, so
        // anything pointing at this operand starts with the guard or the conversions rather than
        // the call.
        CilInstruction? genericIdentityGuard = managedMethod is null ? EmitNativeGenericIdentityChecks(method, mappedOwner) : null;
        CilInstruction? facadeArguments = EmitFacadeCallArguments(nativeFacade);
        CilInstruction? firstInstruction = genericIdentityGuard ?? facadeArguments;
        CilInstruction callInstruction = body.Add(code, imports.Module.DefaultImporter.ImportMethod(callReference));
        EmitFacadeCallResult(nativeFacade);
        return firstInstruction ?? callInstruction;
    }
}
