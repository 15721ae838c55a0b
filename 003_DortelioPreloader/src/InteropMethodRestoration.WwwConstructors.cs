/*
 * Rebuilds constructors for interop wrapper types so that each one allocates a fresh native
 * object, wraps it through the type's pointer constructor, and then runs restored initialization
 * code. Value types and the WWW type get a thin constructor that calls a separate generated
 * method; that method's body is queued in pendingBodies and translated later. The vfx-spawner and
 * web-request paths finish the constructor at once and record it in completedBodies. For WWW,
 * PrepareWwwBindings collects the 47 restored bodies. MarkUnresolvedWwwDependencies and
 * MarkUnavailableWwwContracts mark the whole set partial when any one body fails. BindWwwBodies
 * then writes a class initializer that registers delegates for all 47 bodies with the runtime, or
 * one that throws.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Through the ref parameter the caller may get back an existing parameterless constructor in
    /// place of the one it passed. The constructor that is returned is always the one whose body
    /// gets rewritten.
    /// </summary>
    private bool TryRestoreValueConstructor(MethodDefinition original, ref MethodDefinition constructor, InteropTypeContext type, InteropRuntimeReferences imports, InteropRestorationEntry entry)
    {
        MethodSignature signature = constructor.Signature;
        var parameters = signature.ParameterTypes;
        if (parameters.Count == 1 && parameters[0] is CorLibTypeSignature parameter && parameter.ElementType == ElementType.I)
        {
            entry.Set("signature-rejected", "native-pointer-constructor-reserved", "The IntPtr constructor is reserved for wrapping an existing native object.");
            return false;
        }
        MethodDefinition existing = type.NewType.Methods.FirstOrDefault(method => method.Name == ".ctor" && SignatureComparer.Default.Equals(method.Signature, signature));
        if (existing != null)
        {
            if (parameters.Count != 0)
            {
                entry.Set("signature-rejected", "native-value-constructor-collision", "A generated constructor already uses the restored signature.");
                return false;
            }
            constructor = existing;
        }
        else
        {
            type.NewType.Methods.Add(constructor);
        }
        // Named from the source token as eight hex digits, so 0x06000012 gives
        // "__DortelioInitializeValue_06000012". Underscores are appended until the name is unused
        // in the type.
        string name = "__DortelioInitializeValue_" + original.MetadataToken.ToInt32().ToString("X8");
        while (type.NewType.Methods.Any(method => method.Name == name)) name += "_";
        // The factory is a public void instance method with no parameters at first. It later
        // receives the translated source body, while the constructor only allocates and forwards.
        var factory = new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.HideBySig, MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void)) { CilMethodBody = new CilMethodBody() };
        foreach (var sourceParameter in constructor.Parameters) InteropMethodDeclarations.AddParameter(factory, sourceParameter.ParameterType, sourceParameter.Name, sourceParameter.Definition?.Attributes ?? default(ParameterAttributes));
        type.NewType.Methods.Add(factory);
        // The body is registered three times: on the type, in valueConstructorBodies, and in
        // pendingBodies. The entry stays "body-pending" until the later translation pass processes
        // the queued tuple.
        type.AddRestoredValueConstructor(original, factory);
        valueConstructorBodies.Add(constructor, factory);
        pendingBodies.Add((original, factory, type, imports, entry));
        entry.Set("body-pending", null, null);
        // Any existing body is discarded, so a reused parameterless constructor loses its previous
        // code.
        constructor.CilMethodBody = new CilMethodBody();
        var constructorInstructions = constructor.CilMethodBody.Instructions;
        constructorInstructions.Add(CilOpCodes.Ldarg_0);
        constructorInstructions.Add(CilOpCodes.Ldsfld, type.ClassPointerFieldRef);
        // il2cpp_object_new is given the class pointer and creates the native instance. The result
        // is then passed with `this` to the type's own (IntPtr) constructor, which binds the
        // wrapper to it.
        constructorInstructions.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value);
        constructorInstructions.Add(CilOpCodes.Call, new MemberReference(type.SelfSubstitutedRef, ".ctor", MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr)));
        constructorInstructions.Add(CilOpCodes.Ldarg_0);
        foreach (var sourceParameter in constructor.Parameters) constructorInstructions.Add(CilOpCodes.Ldarg, sourceParameter);
        // The factory is reached through a MemberReference on type.SelfSubstitutedRef built from
        // its name and signature, not through the definition itself.
        constructorInstructions.Add(CilOpCodes.Call, new MemberReference(type.SelfSubstitutedRef, factory.Name, factory.Signature));
        constructorInstructions.Add(CilOpCodes.Ret);
        return true;
    }

    /// <summary>
    /// Either wraps a new native spawner and hands `this` to
    /// InteropVfxSpawnerSupport.InitializeOwned, or returns false with the rejection already
    /// recorded. No translation is queued, so the constructor is complete on return.
    /// </summary>
    private bool TryRestoreVfxSpawnerConstructor(MethodDefinition source, MethodDefinition constructor, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
    {
        entry.Set(
            "signature-rejected",
            "vfx-spawner-owned-constructor-contract",
            "The original owned spawner constructor requires its native fields, cleanup methods and pointer-wrapping constructor.");
        // The constructor must take no parameters and have an empty body, with no locals or
        // handlers, and the source must not be restored yet. TryGetPointerConstructor supplies the
        // wrapping constructor that the emitted call uses.
        if (!InteropVfxSpawnerConstruction.TryGetPointerConstructor(source, owner, imports, resolver, out var wrappingConstructor) ||
            !IsReferenceConstructorDeclaration(constructor) ||
            constructor.Attributes != source.Attributes ||
            constructor.Parameters.Count != 0 ||
            constructor.Signature!.ParameterTypes.Count != 0 ||
            constructor.CilMethodBody is not { Instructions.Count: 0, LocalVariables.Count: 0 } ||
            constructor.CilMethodBody.ExceptionHandlers.Count != 0 ||
            owner.TryGetRestoredReferenceConstructor(source) != null ||
            owner.TryGetRestoredBody(source) != null) return false;

        var importer = imports.Module.DefaultImporter;
        var support = importer.ImportMethod(typeof(InteropVfxSpawnerSupport).GetMethod(nameof(InteropVfxSpawnerSupport.InitializeOwned))!);
        var instructions = constructor.CilMethodBody.Instructions;
        // Emitted sequence: allocate the native object from the class pointer, wrap it with the
        // imported pointer constructor, then call InitializeOwned(this) and return.
        instructions.Add(new CilInstruction(CilOpCodes.Ldarg_0));
        instructions.Add(new CilInstruction(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef));
        instructions.Add(new CilInstruction(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value));
        instructions.Add(new CilInstruction(CilOpCodes.Call, importer.ImportMethod(wrappingConstructor)));
        instructions.Add(new CilInstruction(CilOpCodes.Ldarg_0));
        instructions.Add(new CilInstruction(CilOpCodes.Call, support));
        instructions.Add(new CilInstruction(CilOpCodes.Ret));
        // The type is registered both as a restored reference constructor and as a restored body
        // for the source. These registrations are what the duplicate checks above look up on a
        // second attempt.
        owner.NewType.Methods.Add(constructor);
        owner.AddRestoredReferenceConstructor(source, constructor);
        owner.AddRestoredBody(source, constructor);
        completedBodies.Add((constructor, entry));
        entry.Set("native-vfx-spawner-constructor-adapter", null, null);
        return true;
    }

    /// <summary>
    /// Translates the source constructor body minus its first seven instructions into the new
    /// constructor. It then puts native allocation, wrapping and InitializeOwned(this) in front of
    /// the translated code.
    /// </summary>
    private bool TryRestoreWebRequestConstructor(MethodDefinition source, MethodDefinition constructor, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
    {
        entry.Set(
            "signature-rejected",
            "web-request-owned-constructor-contract",
            "The request constructor requires its original creation prefix, native defaults, setters and cleanup methods.");
        // The constructor's signature must match the source parameters after each one is mapped
        // through resolver.Resolve, with a void instance return.
        if (!InteropWebRequestConstruction.TryGetPointerConstructor(source, owner, imports, resolver, out var wrapper) ||
            !IsReferenceConstructorDeclaration(constructor) ||
            constructor.Attributes != source.Attributes ||
            !SignatureComparer.Default.Equals(
                constructor.Signature!,
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, source.Signature!.ParameterTypes
                    .Select(resolver.Resolve).ToArray())) ||
            constructor.CilMethodBody is not { Instructions.Count: 0, LocalVariables.Count: 0 } ||
            constructor.CilMethodBody.ExceptionHandlers.Count != 0 ||
            owner.TryGetRestoredReferenceConstructor(source) != null ||
            owner.TryGetRestoredBody(source) != null) return false;
        // The copy skips the first seven source instructions. Each remaining instruction is copied
        // with its opcode and the same operand object.
        var sourceBody = source.CilMethodBody!;
        var body = new CilMethodBody();
        foreach (var instruction in sourceBody.Instructions.Skip(7))
            body.Instructions.Add(new CilInstruction(instruction.OpCode, instruction.Operand));
        var original = source.CilMethodBody;
        // TranslateMethod reads the body from source, so the trimmed body is swapped in only for
        // that call. The finally block puts the original body back even when translation fails or
        // throws.
        try
        {
            source.CilMethodBody = body;
            if (!InteropMethodTranslator.TranslateMethod(source, constructor, owner, imports, out var translationFailure))
            {
                entry.Set("body-rejected", translationFailure?.Reason, translationFailure?.Detail);
                entry.Failure = translationFailure;
                return false;
            }
        }
        finally { source.CilMethodBody = original; }
        var importer = imports.Module.DefaultImporter;
        var support = importer.ImportMethod(
            typeof(InteropWebRequestSupport).GetMethod(nameof(InteropWebRequestSupport.InitializeOwned))!);
        var instructions = constructor.CilMethodBody!.Instructions;
        // The InitializeOwned(this) call is inserted at the front of the translated body, ahead of
        // everything that translation produced.
        instructions.Insert(0, new CilInstruction(CilOpCodes.Ldarg_0));
        instructions.Insert(1, new CilInstruction(CilOpCodes.Call, support));
        RetainEventTraceArguments(constructor, imports);
        // The allocation block is inserted last, at indices 0 to 3. The final order is therefore:
        // allocate, wrap, InitializeOwned, then the translated body.
        var allocation = new[]
        {
            new CilInstruction(CilOpCodes.Ldarg_0),
            new CilInstruction(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef),
            new CilInstruction(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value),
            new CilInstruction(CilOpCodes.Call, importer.ImportMethod(wrapper))
        };
        for (int index = 0; index < allocation.Length; index++)
            instructions.Insert(index, allocation[index]);
        owner.NewType.Methods.Add(constructor);
        owner.AddRestoredReferenceConstructor(source, constructor);
        owner.AddRestoredBody(source, constructor);
        completedBodies.Add((constructor, entry));
        entry.Set("native-web-request-constructor-adapter", null, null);
        return true;
    }

    /// <summary>
    /// Builds the WWW constructor. It allocates the native object, wraps it through the type's
    /// single (IntPtr) constructor, and then calls a private __InitializeWww_ method whose body is
    /// translated later.
    /// </summary>
    private bool TryRestoreWwwConstructor(MethodDefinition source, MethodDefinition constructor, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
    {
        entry.Set("signature-rejected", "native-www-constructor-contract", "WWW requires its original constructor and same-object native CustomYieldInstruction initialization.");
        // The owner must not be sealed and must declare only static fields. Its base type must
        // equal the source type's base type after resolution.
        if (!InteropNativeWwwType.IsPrepared(owner.OriginalType) ||
            !InteropNativeWwwType.IsSourceConstructor(source) ||
            !IsReferenceConstructorDeclaration(constructor) ||
            constructor.Attributes != source.Attributes ||
            constructor.CilMethodBody is not { Instructions.Count: 0, LocalVariables.Count: 0 } ||
            constructor.CilMethodBody.ExceptionHandlers.Count != 0 ||
            owner.NewType.IsSealed ||
            owner.NewType.Fields.Any(field => !field.IsStatic) ||
            !SignatureComparer.Default.Equals(resolver.Resolve(source.DeclaringType!.BaseType!.ToTypeSignature()), owner.NewType.BaseType?.ToTypeSignature())) return false;
        // The operand of the source body's second instruction is resolved as a method. It is then
        // mapped to its counterpart on CustomYieldInstruction in UnityEngine.CoreModule.
        var unauthenticatedBaseMarker = ((IMethodDescriptor)source.CilMethodBody!.Instructions[1].Operand!).Resolve();
        var baseType = owner.AssemblyContext.GlobalContext.TryGetAssemblyByName("UnityEngine.CoreModule")?.TryGetTypeByName("UnityEngine.CustomYieldInstruction");
        var baseConstructor = baseType?.TryGetMethodByUnityAssemblyMethod(unauthenticatedBaseMarker);
        // The mapped base constructor is used only for validation. It must be protected,
        // parameterless and void, and declared on the original CustomYieldInstruction. Its new
        // method must sit on the owner's resolved base type, with a body and a method-info pointer
        // field.
        if (baseType?.OriginalType == null ||
            baseType.ClassPointerFieldRef == null ||
            !ReferenceEquals(baseType.NewType, ((ITypeDescriptor?)owner.NewType.BaseType)?.Resolve()) ||
            (baseConstructor is not { NonGenericMethodInfoPointerField: not null, OriginalMethod: { DeclaringType: var baseDeclaring, IsFamily: true } baseMethod } ||
                !ReferenceEquals(baseDeclaring, baseType.OriginalType) || !IsReferenceConstructorDeclaration(baseMethod) ||
                !ReferenceEquals(baseConstructor.NewMethod.DeclaringType, baseType.NewType) ||
                baseConstructor.NewMethod.CilMethodBody == null ||
                !SignatureComparer.Default.Equals(baseConstructor.NewMethod.Signature, MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void)))) return false;
        var pointerSignature = MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr);
        // Exactly one public (IntPtr) constructor must exist, and its body must be precisely
        // ldarg.0, ldarg.1, call, ret. The call must be to a non-generic (IntPtr) .ctor on the
        // owner's base type.
        var basePointerConstructors = owner.NewType.Methods.Where(method => method.Name == ".ctor" && SignatureComparer.Default.Equals(method.Signature, pointerSignature)).ToArray();
        if (basePointerConstructors is not [{ IsPublic: true } basePointerConstructor] ||
            !IsReferenceConstructorDeclaration(basePointerConstructor) ||
            basePointerConstructor.CilMethodBody is not { LocalVariables.Count: 0, ExceptionHandlers.Count: 0 } basePointerBody ||
            !basePointerBody.Instructions.Select(instruction => instruction.OpCode.Code).SequenceEqual(new[]
                {
                    CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Call, CilCode.Ret
                }) ||
            basePointerBody.Instructions[2].Operand is not IMethodDescriptor pointerReference ||
            pointerReference is MethodSpecification ||
            pointerReference.Name != ".ctor" ||
            !SignatureComparer.Default.Equals(pointerReference.DeclaringType, owner.NewType.BaseType) ||
            !SignatureComparer.Default.Equals(pointerReference.Signature, pointerSignature)) return false;
        const string bodyName = "__InitializeWww_";
        // The name is the source token in eight hex digits; for 0x06000005 it is
        // "__InitializeWww_06000005". Unlike the value path, an existing name rejects the
        // constructor rather than getting underscores appended.
        string name = bodyName + source.MetadataToken.ToInt32().ToString("X8");
        if (owner.NewType.Methods.Any(method => method.Name == name) ||
            owner.TryGetRestoredBody(source) != null || owner.TryGetRestoredReferenceConstructor(source) != null) return false;
        var nativeMethod = new MethodDefinition(name, MethodAttributes.Private | MethodAttributes.HideBySig, MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void)) { CilMethodBody = new CilMethodBody() };
        foreach (var sourceParameter in constructor.Parameters) InteropMethodDeclarations.AddParameter(nativeMethod, sourceParameter.ParameterType, sourceParameter.Name, sourceParameter.Definition?.Attributes ?? default(ParameterAttributes));
        owner.NewType.Methods.Add(constructor);
        owner.NewType.Methods.Add(nativeMethod);
        // The native method is stored with the restored constructor, and the pair goes into
        // referenceConstructorBodies. The queued pending entry translates the source body into
        // nativeMethod, not into the constructor.
        owner.AddRestoredReferenceConstructor(source, constructor, nativeMethod);
        owner.AddRestoredBody(source, constructor);
        referenceConstructorBodies.Add(constructor, nativeMethod);
        pendingBodies.Add((source, nativeMethod, owner, imports, entry));
        entry.Set("body-pending", null, null);
        var instructions = constructor.CilMethodBody.Instructions;
        instructions.Add(CilOpCodes.Ldarg_0);
        instructions.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef);
        instructions.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value);
        instructions.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(basePointerConstructor));
        instructions.Add(CilOpCodes.Ldarg_0);
        // Each declared parameter is forwarded unchanged after `this`. The call goes straight to
        // the nativeMethod definition.
        foreach (var sourceParameter in constructor.Parameters) instructions.Add(CilOpCodes.Ldarg, sourceParameter);
        instructions.Add(CilOpCodes.Call, nativeMethod);
        instructions.Add(CilOpCodes.Ret);
        return true;
    }

    /// <summary>
    /// Collects the WWW bodies queued for the prepared UnityEngine.WWW wrapper, in source-token
    /// order, and makes each collected method depend on the whole collected set.
    /// </summary>
    private void PrepareWwwBindings(InteropRewriteContext context)
    {
        InteropAssemblyContext? unityAssembly = context.TryGetAssemblyByName("UnityEngine.UnityWebRequestWWWModule");
        InteropTypeContext? owner = unityAssembly?.TryGetTypeByName("UnityEngine.WWW");
        if (owner == null || !InteropNativeWwwType.IsPrepared(owner.OriginalType)) return;
        // Single throws unless there is exactly one such assembly and exactly one such type in its
        // manifest module.
        var sourceWwwType = context.UnityAssemblies.Assemblies
            .Single(candidate => candidate.Name == "UnityEngine.UnityWebRequestWWWModule").ManifestModule!.GetAllTypes()
            .Single(type => type.FullName == "UnityEngine.WWW");
        // Index i selects the pending body whose source token is 0x06000001 + i, so index 0 is
        // 0x06000001 and index 46 is 0x0600002F. The array keeps that order, and BindWwwBodies
        // relies on it.
        var methods = Enumerable.Range(0, 47).Select(index =>
        {
            // SingleOrDefault throws on two matches. With no match it yields the default tuple,
            // whose Target and Entry are null, and that null marks the slot as missing.
            var e = pendingBodies.SingleOrDefault(
                item => ReferenceEquals(item.Type, owner) && item.Original.MetadataToken.ToInt32() == 0x0600_0001 + index);
            return (Destination: e.Target, e.Entry);
        }).ToArray();
        wwwBindings.Add(new(owner, sourceWwwType, methods));
        // Every found destination maps to the same array. A failure of any one of them can then be
        // traced to all the others through wwwDependencies.
        var methodDefinitions = methods.Where(method => method.Destination != null).Select(method => method.Destination).ToArray();
        foreach (var method in methodDefinitions) wwwDependencies.Add(method, methodDefinitions);
    }

    /// <summary>
    /// A WWW body whose calls could not all be resolved makes its own entry partial: the set binds
    /// as a whole, so the propagation over <paramref name="callers"/> that follows blocks the rest.
    /// </summary>
    private int MarkUnresolvedWwwDependencies(HashSet<MethodDefinition> unresolved, Dictionary<MethodDefinition, List<MethodDefinition>> callers,
        Dictionary<MethodDefinition, InteropRestorationEntry> entries, HashSet<MethodDefinition> callable, Queue<MethodDefinition> unavailable)
    {
        int blocked = 0;
        foreach (var method in unresolved)
        {
            // Methods outside the WWW set are skipped. Remove both tests and clears callable, so a
            // method already blocked is neither counted nor enqueued a second time.
            if (!wwwDependencies.ContainsKey(method) || !callable.Remove(method)) continue;
            entries[method].Set("managed-body-partial", "native-www-dependency-unresolved", method.FullName);
            blocked++;
            unavailable.Enqueue(method);
        }
        return blocked;
    }

    /// <summary>
    /// When any of a binding's 47 slots has no destination, every entry that reached
    /// "managed-body-translated" is downgraded to partial. Entries already in another state, and
    /// null entries, are left as they are.
    /// </summary>
    private void MarkUnavailableWwwContracts()
    {
        foreach (var binding in wwwBindings)
        {
            if (!binding.Methods.Any(method => method.Destination == null)) continue;
            foreach (var method in binding.Methods)
                if (method.Entry?.Outcome == "managed-body-translated")
                    method.Entry.Set(
                        "managed-body-partial",
                        "native-www-bodies-unavailable",
                        "Native WWW requires all 47 original method bodies before callback binding.");
        }
    }

    /// <summary>
    /// Binds the 47 restored WWW bodies to the runtime's native WWW registration from the class
    /// initializer: one static dispatcher and delegate per body, in source order. A missing or
    /// untranslated body makes the class initializer throw instead.
    /// </summary>
    private void BindWwwBodies()
    {
        // Without bindings, BindBodies is never looked up, so its absence does not matter when no
        // WWW type was prepared.
        if (wwwBindings.Count == 0)
            return;
        var bindBodies = InteropNativeWwwType.RequireRuntimeMethod("BindBodies");
        foreach (var binding in wwwBindings)
        {
            var owner = binding.Owner;
            var imports = owner.AssemblyContext.Imports;
            var importer = imports.Module.DefaultImporter;
            // The class initializer must already exist and end in ret. That ret is removed so the
            // registration code can be appended, and a new ret or throw ends the body.
            var initializer = owner.NewType.GetOrCreateStaticConstructor().CilMethodBody?.Instructions;
            if (initializer is null || initializer.Count == 0 || initializer[^1].OpCode.Code != CilCode.Ret)
                throw new InvalidOperationException("The WWW wrapper has no completed class initializer.");
            // Clearing beforefieldinit keeps the runtime from running the initializer earlier than
            // first use of the type, so registration happens exactly when WWW is first touched.
            owner.NewType.IsBeforeFieldInit = false;
            initializer.RemoveAt(initializer.Count - 1);
            // One missing or untranslated body turns the whole initializer into a throw of
            // NotSupportedException. No bridges are emitted, and the next binding is processed.
            if (binding.Methods.Any(method => method.Destination is null || method.Entry?.Outcome != "managed-body-translated"))
            {
                initializer.Add(CilOpCodes.Ldstr, "Native WWW is unavailable because its original bodies or dependencies could not be restored.");
                initializer.Add(CilOpCodes.Newobj, importer.ImportMethod(typeof(NotSupportedException).GetConstructor([typeof(string)])!));
                initializer.Add(CilOpCodes.Throw);
                continue;
            }
            TypeSignature wrapperType = owner.NewType.ToTypeSignature();
            var corlib = imports.Module.CorLibTypeFactory;
            // The stack is built up as the class pointer, then a Delegate array sized to the
            // method count (47 here), which the loop fills slot by slot.
            initializer.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef!);
            initializer.Add(CilOpCodes.Ldc_I4, binding.Methods.Length);
            initializer.Add(CilOpCodes.Newarr, importer.ImportType(typeof(Delegate)));
            for (int index = 0; index < binding.Methods.Length; index++)
            {
                var target = binding.Methods[index].Destination;
                string bridgeName = "__WwwDispatch" + index;
                // Bridge names follow the array index, so a name that already exists means the
                // initializer has been bound before, and the code throws rather than emitting
                // duplicates.
                if (owner.NewType.Methods.Any(method => method.Name == bridgeName))
                    throw new InvalidOperationException("The WWW dispatcher already exists: " + bridgeName);
                // Instance bodies receive the wrapper as an explicit first argument.
                TypeSignature returnType = target.Signature!.ReturnType;
                TypeSignature[] bridgeParameters = target.IsStatic ? [.. target.Signature.ParameterTypes] : [wrapperType, .. target.Signature.ParameterTypes];
                var bridge = new MethodDefinition(bridgeName, MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig,
                    MethodSignature.CreateStatic(returnType, bridgeParameters))
                {
                    CilMethodBody = new CilMethodBody()
                };
                // The bridge loads each of its arguments in order and calls the target. For
                // instance targets the first argument becomes `this`.
                for (int parameter = 0; parameter < bridgeParameters.Length; parameter++)
                    bridge.CilMethodBody.Instructions.Add(CilOpCodes.Ldarg, bridge.Parameters[parameter]);
                bridge.CilMethodBody.Instructions.Add(CilOpCodes.Call, target);
                bridge.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
                owner.NewType.Methods.Add(bridge);
                // For a void instance body taking an int, the arguments are [WWW, int], giving
                // Action`2<WWW,int>. A static body returning bool with no parameters gives
                // Func`1<bool>. A static void body with no parameters uses the plain Action type.
                bool isVoid = returnType.ElementType == ElementType.Void;
                TypeSignature[] arguments = isVoid ? bridgeParameters : [.. bridgeParameters, returnType];
                TypeSignature callbackType = arguments.Length == 0
                    ? importer.ImportTypeSignature(typeof(Action))
                    : new GenericInstanceTypeSignature(importer.ImportType(typeof(Action).Assembly.GetType(
                        (isVoid ? "System.Action`" : "System.Func`") + arguments.Length)!), false, arguments);
                // For each slot: duplicate the array, push the index, and build a delegate with a
                // null target over the static bridge through the (object, IntPtr) constructor. The
                // delegate is then stored into that element.
                initializer.Add(CilOpCodes.Dup);
                initializer.Add(CilOpCodes.Ldc_I4, index);
                initializer.Add(CilOpCodes.Ldnull);
                initializer.Add(CilOpCodes.Ldftn, bridge);
                initializer.Add(CilOpCodes.Newobj, new MemberReference(callbackType.ToTypeDefOrRef(), ".ctor",
                    MethodSignature.CreateInstance(corlib.Void, [corlib.Object, corlib.IntPtr])));
                initializer.Add(CilOpCodes.Stelem_Ref);
            }
            // The wrapper and its native base type close the registration.
            var getType = importer.ImportMethod(typeof(Type).GetMethod(nameof(Type.GetTypeFromHandle))!);
            initializer.Add(CilOpCodes.Ldtoken, owner.NewType);
            initializer.Add(CilOpCodes.Call, getType);
            initializer.Add(CilOpCodes.Ldtoken, owner.NewType.BaseType!);
            initializer.Add(CilOpCodes.Call, getType);
            // BindBodies, closed over the wrapper type, is called with the class pointer, the
            // delegate array, the wrapper's Type and its base type's Type, in that stack order.
            initializer.Add(CilOpCodes.Call, importer.ImportMethod(bindBodies).MakeGenericInstanceMethod(wrapperType));
            initializer.Add(CilOpCodes.Ret);
        }
    }
}
