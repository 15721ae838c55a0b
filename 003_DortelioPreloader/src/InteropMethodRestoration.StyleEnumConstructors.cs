/*
 * Restores the parameterless constructor of the nested ValuesEnum wrapper and wires its two
 * UpdateComputedStyle overrides into the runtime through the type's static constructor.
 * TryRestoreStyleEnumConstructor matches the source constructor against one exact expected shape.
 * It then emits a body that allocates a native object, chains to the wrapper's IntPtr constructor
 * and calls the runtime Initialize method. PrepareStyleEnumBindings pairs that constructor with
 * the pending bodies for two fixed override tokens, and MarkUnavailableStyleEnumContracts
 * downgrades the constructor entry when an override is missing. BindStyleEnumBodies then appends
 * either a throwing path or delegate-based override binding to each owner's class initializer,
 * which must already end in ret.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Returns false, leaving entry marked as rejected, unless every check matches; on success it
    /// fills constructor's body, adds it to the new type and records it as completed.
    /// </summary>
    private bool TryRestoreStyleEnumConstructor(
        MethodDefinition source,
        MethodDefinition constructor,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        // The rejection outcome is written first so every early return leaves this reason in
        // place; only the success path at the end overwrites it.
        entry.Set(
            "signature-rejected",
            "native-style-enum-constructor-contract",
            "ValuesEnum requires its original empty constructor and the native ValuesDiscrete<int> initialization chain.");
        // Identifies the source by module MVID, type name and metadata token together. It also
        // requires no parameters, fields, locals or handlers, and a base type that resolves to the
        // same signature as the new type's base.
        if (!InteropNativeStyleEnumType.IsPrepared(owner.OriginalType)
            || source.DeclaringModule!.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
            || source.DeclaringType!.FullName != "UnityEngine.UIElements.StylePropertyAnimationSystem+ValuesEnum"
            || source.MetadataToken.ToInt32() != 100670307
            || !IsReferenceConstructorDeclaration(source)
            || source.Signature!.ParameterTypes.Count != 0
            || source.DeclaringType.Fields.Count != 0
            || source.CilMethodBody is not { } constructorBody
            || constructorBody.ExceptionHandlers.Count != 0
            || constructorBody.LocalVariables.Count != 0
            || !SignatureComparer.Default.Equals(resolver.Resolve(source.DeclaringType.BaseType!.ToTypeSignature()), owner.NewType.BaseType?.ToTypeSignature()))
        {
            return false;
        }

        // Accepts only the body ldarg.0; call base .ctor; nop; ret. The callee must be a
        // non-generic, parameterless, void instance .ctor with the standard convention, declared
        // on the source's base type and resolving to a fixed token in the same module.
        var body = constructorBody.Instructions;
        if (body.Count != 4
            || body[0].OpCode.Code != CilCode.Ldarg_0
            || body[1].OpCode.Code != CilCode.Call
            || body[2].OpCode.Code != CilCode.Nop
            || body[3].OpCode.Code != CilCode.Ret
            || body[1].Operand is not IMethodDescriptor baseConstructor
            || baseConstructor is MethodSpecification
            || !string.Equals(baseConstructor.Name, ".ctor", StringComparison.Ordinal)
            || !baseConstructor.Signature!.HasThis
            || !InteropDelegateContracts.HasStandardConvention(baseConstructor.Signature)
            || baseConstructor.Signature.GenericParameterCount != 0
            || baseConstructor.Signature.ParameterTypes.Count != 0
            || baseConstructor.Signature.ReturnType.ElementType != ElementType.Void
            || !SignatureComparer.Default.Equals(baseConstructor.DeclaringType, source.DeclaringType.BaseType)
            || baseConstructor.Resolve() is not { } baseDefinition
            || baseDefinition.MetadataToken.ToInt32() != 100670304
            || !ReferenceEquals(baseDefinition.DeclaringModule, source.DeclaringModule))
        {
            return false;
        }

        // Exactly one .ctor(IntPtr) on the new type must match, and it must be public with a body;
        // zero or several matches reject the restore.
        var pointerSignature = MethodSignature.CreateInstance(
            imports.Module.CorLibTypeFactory.Void,
            imports.Module.CorLibTypeFactory.IntPtr);
        var pointerConstructor = owner.NewType.Methods
            .Where(method => method.Name == ".ctor" && SignatureComparer.Default.Equals(method.Signature, pointerSignature))
            .ToArray();
        if (pointerConstructor.Length != 1
            || !pointerConstructor[0].IsPublic
            || pointerConstructor[0].CilMethodBody is not { } pointerBody)
        {
            return false;
        }

        // The emitted body passes the class pointer to the il2cpp_object_new import and hands its
        // result to the IntPtr constructor on this. Only after that does it call Initialize(this),
        // so Initialize always sees an already pointer-constructed object.
        var initializer = imports.Module.DefaultImporter.ImportMethod(InteropNativeStyleEnumType.RequireRuntimeMethod("Initialize"));
        var restored = constructor.CilMethodBody!.Instructions;
        restored.Add(CilOpCodes.Ldarg_0);
        restored.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef);
        restored.Add(CilOpCodes.Call, (IMethodDescriptor)imports.IL2CPP_il2cpp_object_new.Value);
        restored.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(pointerConstructor[0]));
        restored.Add(CilOpCodes.Ldarg_0);
        restored.Add(CilOpCodes.Call, initializer);
        restored.Add(CilOpCodes.Ret);
        // Registration into completedBodies is what lets PrepareStyleEnumBindings later find this
        // parameterless constructor.
        owner.NewType.Methods.Add(constructor);
        owner.AddRestoredReferenceConstructor(source, constructor);
        owner.AddRestoredBody(source, constructor);
        completedBodies.Add((constructor, entry));
        entry.Set("managed-body-translated", null, null);
        return true;
    }

    /// <summary>
    /// Runs only when UIElementsModule contains a prepared ValuesEnum; otherwise no binding is
    /// recorded and BindStyleEnumBodies has nothing to emit for it.
    /// </summary>
    private void PrepareStyleEnumBindings(InteropRewriteContext context)
    {
        var assembly = context.TryGetAssemblyByName("UnityEngine.UIElementsModule");
        var owner = assembly?.TryGetTypeByName("UnityEngine.UIElements.StylePropertyAnimationSystem+ValuesEnum");
        if (owner is null || !InteropNativeStyleEnumType.IsPrepared(owner.OriginalType))
        {
            return;
        }

        // SingleOrDefault yields a default tuple when no parameterless constructor completed, so
        // constructor.Method and constructor.Entry may both be null; more than one match throws.
        var constructor = completedBodies.SingleOrDefault(item =>
            ReferenceEquals(item.Method.DeclaringType, owner.NewType)
            && item.Method.Name == ".ctor"
            && item.Method.Signature!.ParameterTypes.Count == 0);
        // Order matters: slot 0 must be the override without parameters and slot 1 the one taking
        // an int, as BindStyleEnumBodies checks. A missing pending body yields a (null, null) pair
        // instead of dropping the slot, so the array always has two elements.
        var overrides = new[] { 100670305, 100670306 }
            .Select(token =>
            {
                var source = pendingBodies.SingleOrDefault(item =>
                    ReferenceEquals(item.Type, owner)
                    && item.Original.MetadataToken.ToInt32() == token);
                return (Method: source.Target, source.Entry);
            })
            .ToArray();
        // The binding is recorded even when the constructor is missing, so BindStyleEnumBodies
        // still installs the throwing initializer for this owner.
        styleEnumBindings.Add(new StyleEnumBinding(owner, constructor.Entry, overrides));
        if (constructor.Method is not null)
        {
            // Only overrides that have a target method are listed, so the dependency array holds
            // zero to two methods.
            styleEnumDependencies.Add(constructor.Method, overrides
                .Where(method => method.Method is not null)
                .Select(method => method.Method!)
                .ToArray());
        }
    }

    /// <summary>
    /// Downgrades only a translated constructor that lacks at least one override; failed entries
    /// and complete pairs are left as they are.
    /// </summary>
    private void MarkUnavailableStyleEnumContracts()
    {
        foreach (var binding in styleEnumBindings)
        {
            // A null ConstructorEntry makes this comparison true and skips the binding, so the Set
            // below always has an entry.
            if (binding.ConstructorEntry?.Outcome != "managed-body-translated"
                || binding.Methods.All(method => method.Method is not null))
            {
                continue;
            }

            binding.ConstructorEntry.Set(
                "managed-body-partial",
                "native-style-enum-overrides-unavailable",
                "A native ValuesEnum cannot be allocated without both restored UpdateComputedStyle bodies.");
        }
    }

    /// <summary>
    /// Edits each owner's static constructor by removing its final ret and appending new code
    /// followed by a fresh ret or a throw.
    /// </summary>
    private void BindStyleEnumBodies()
    {
        if (styleEnumBindings.Count == 0)
        {
            return;
        }

        var bindMethod = InteropNativeStyleEnumType.RequireRuntimeMethod("BindOverrides");
        foreach (var binding in styleEnumBindings)
        {
            var owner = binding.Owner;
            var imports = owner.AssemblyContext.Imports;
            var importer = imports.Module.DefaultImporter;
            // A missing, empty or non-ret-terminated initializer throws, because removing the last
            // instruction would otherwise cut real code.
            var constructor = owner.NewType.GetOrCreateStaticConstructor().CilMethodBody?.Instructions;
            if (constructor is null || constructor.Count == 0 || constructor[^1].OpCode.Code != CilCode.Ret)
            {
                throw new InvalidOperationException($"The native ValuesEnum wrapper has no completed class initializer.");
            }

            // Complete only when the constructor and both overrides are fully translated; a
            // partial or missing one leads to the throwing path.
            var contractComplete = binding.ConstructorEntry?.Outcome == "managed-body-translated"
                && binding.Methods.All(method => method.Method is not null && method.Entry?.Outcome == "managed-body-translated");
            // Clearing BeforeFieldInit makes the runtime run the initializer on first use of the
            // type rather than at a time of its own choosing.
            owner.NewType.IsBeforeFieldInit = false;
            constructor.RemoveAt(constructor.Count - 1);
            // The initializer throws NotSupportedException, so any use of the type fails during
            // type initialization instead of touching a half-built native object.
            if (!contractComplete)
            {
                constructor.Add(CilOpCodes.Ldstr, "Native ValuesEnum is unavailable because its constructor, overrides or their dependencies could not be restored.");
                constructor.Add(CilOpCodes.Newobj, importer.ImportMethod(typeof(NotSupportedException).GetConstructor([typeof(string)])!));
                constructor.Add(CilOpCodes.Throw);
                continue;
            }

            var ownerSignature = owner.NewType.ToTypeSignature();
            var voidSignature = imports.Module.CorLibTypeFactory.Void;
            var intSignature = imports.Module.CorLibTypeFactory.Int32;
            // Builds the call arguments on the stack: class pointer, then one delegate per
            // override. For two overrides that is ClassPointer, Action<Owner>, Action<Owner,int>.
            constructor.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef);
            for (var index = 0; index < binding.Methods.Length; index++)
            {
                var source = binding.Methods[index].Method!;
                // Slot 0 must be UpdateComputedStyle() and slot 1 UpdateComputedStyle(int), each a
                // sealed virtual, non-generic instance method.
                var extraParameters = index == 0 ? Array.Empty<TypeSignature>() : [intSignature];
                if (!string.Equals(source.Name, "UpdateComputedStyle", StringComparison.Ordinal)
                    || source.IsStatic
                    || !source.IsVirtual
                    || !source.IsFinal
                    || source.GenericParameters.Count != 0
                    || !SignatureComparer.Default.Equals(source.Signature, MethodSignature.CreateInstance(voidSignature, extraParameters)))
                {
                    throw new InvalidOperationException($"The restored ValuesEnum body differs from its native override signature: {source.FullName}");
                }

                // Names are __StyleEnumDispatch0 and __StyleEnumDispatch1; an existing method with
                // the same name aborts instead of adding a duplicate.
                var dispatcherName = "__StyleEnumDispatch" + index.ToString();
                if (owner.NewType.Methods.Any(method => method.Name == dispatcherName))
                {
                    throw new InvalidOperationException($"The ValuesEnum dispatcher already exists: {dispatcherName}");
                }

                // The private static dispatcher takes the owner as its first argument and forwards
                // the optional int. It calls the override with call, not callvirt, so a static
                // delegate can target it.
                var dispatcher = new MethodDefinition(
                    new Utf8String(dispatcherName),
                    MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.Static,
                    MethodSignature.CreateStatic(voidSignature, [ownerSignature, .. extraParameters]))
                {
                    CilMethodBody = new CilMethodBody()
                };
                dispatcher.CilMethodBody!.Instructions.Add(CilOpCodes.Ldarg_0);
                if (index != 0)
                {
                    dispatcher.CilMethodBody.Instructions.Add(CilOpCodes.Ldarg_1);
                }

                dispatcher.CilMethodBody.Instructions.Add(CilOpCodes.Call, source);
                dispatcher.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
                owner.NewType.Methods.Add(dispatcher);

                var actionType = index == 0
                    ? new GenericInstanceTypeSignature(importer.ImportType(typeof(Action<>)), false, ownerSignature)
                    : new GenericInstanceTypeSignature(importer.ImportType(typeof(Action<,>)), false, ownerSignature, intSignature);
                // The sequence ldnull, ldftn, newobj .ctor(object, IntPtr) is the standard IL
                // pattern for a delegate over a static method.
                constructor.Add(CilOpCodes.Ldnull);
                constructor.Add(CilOpCodes.Ldftn, dispatcher);
                constructor.Add(CilOpCodes.Newobj, new MemberReference(
                    actionType.ToTypeDefOrRef(),
                    ".ctor",
                    MethodSignature.CreateInstance(voidSignature, imports.Module.CorLibTypeFactory.Object, imports.Module.CorLibTypeFactory.IntPtr)));
            }
            // BindOverrides is instantiated over the owner type, consuming the class pointer and
            // delegates; ret re-terminates the initializer.
            constructor.Add(CilOpCodes.Call, ((IMethodDefOrRef)importer.ImportMethod(bindMethod)).MakeGenericInstanceMethod(ownerSignature));
            constructor.Add(CilOpCodes.Ret);
        }
    }

    /// <summary>
    /// Matches StartAnimationEnum on StylePropertyAnimationSystem in UIElementsModule only when the
    /// same assembly context's nested ValuesEnum is prepared; a failed type lookup passes null to
    /// IsPrepared.
    /// </summary>
    private static bool IsStyleEnumStart(MethodDefinition source, InteropTypeContext owner)
        => source.DeclaringModule!.Assembly!.Name == "UnityEngine.UIElementsModule"
           && source.DeclaringType!.FullName == "UnityEngine.UIElements.StylePropertyAnimationSystem"
           && string.Equals(source.Name, "StartAnimationEnum", StringComparison.Ordinal)
           && InteropNativeStyleEnumType.IsPrepared(owner.AssemblyContext.TryGetTypeByName("UnityEngine.UIElements.StylePropertyAnimationSystem+ValuesEnum")?.OriginalType);
}
