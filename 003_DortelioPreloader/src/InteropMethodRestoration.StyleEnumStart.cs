/*
 * Rebuilds two kinds of method bodies from original Unity methods for interop types, and queues a
 * third kind, transition animation forwarders, for later processing. FillStyleEnumStart matches
 * one exact seven-argument enum transition method instruction by instruction, then writes a body
 * that stands in for the missing m_Enums field with lazily created native state and calls the
 * native generic transition. TryRestoreTilemapConstructor splits a constructor into a native
 * default call plus a new initializer, whose body is queued in pendingBodies for later
 * translation. TryQueueTransitionAnimation only records matching interface methods, and
 * PrepareTransitionAnimations must run afterwards to resolve them per type and count restored or
 * ignored entries.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Returns false without touching target when any check fails, and only writes
    /// target.CilMethodBody after every check has passed.
    /// </summary>
    static bool FillStyleEnumStart(MethodDefinition source, MethodDefinition target,
        InteropTypeContext owner, InteropRuntimeReferences imports, out InteropTranslationFailure failure)
    {
        // The failure is preset so every early false return reports this single contract failure,
        // and it is cleared only on success.
        failure = new InteropTranslationFailure("style-enum-storage-contract",
            "Enum animation requires the exact lazy field access, native enum constructor and native transition method.", null, null, null);
        // The source must be one specific method, identified by module Mvid and metadata token,
        // with an instance signature of seven parameters returning bool and a body with one bool
        // local and no handlers. The owner's interop type must lack an m_Enums field, which is the
        // storage the new body replaces.
        if (source.DeclaringModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
            || source.MetadataToken.ToInt32() != 0x06001aea || source.IsStatic
            || source.GenericParameters.Count != 0 || source.Signature.ParameterTypes.Count != 7
            || source.Signature.ReturnType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Boolean
            || source.CilMethodBody is not { } sourceBody || sourceBody.ExceptionHandlers.Count != 0
            || sourceBody.LocalVariables.Count != 1
            || sourceBody.LocalVariables[0].VariableType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Boolean
            || owner.OriginalType is null || owner.ClassPointerFieldRef is null
            || owner.OriginalType.FullName != "UnityEngine.UIElements.StylePropertyAnimationSystem"
            || owner.OriginalType.Fields.Any(field => field.Name == "m_Enums"))
            return false;

        // Instructions whose code is 0 (nop) are dropped, so the 17-instruction pattern below does
        // not depend on padding nops.
        var code = sourceBody.Instructions.Where(instruction => instruction.OpCode.Code != 0).ToArray();
        // The expected stream loads this and the seven arguments as indices 0 through 7, loads
        // this twice, takes the address of m_Enums and calls GetOrCreate<ValuesEnum>, so the stack
        // is this, a1..a7 and the storage value. StartTransition<int> then consumes all of it, and
        // the bool result is stored, branched over and returned.
        if (code.Length != 17 || Enumerable.Range(0, 8).Any(index => ReferenceConstructorArgumentIndex(code[index]) != index)
            || ReferenceConstructorArgumentIndex(code[8]) != 0 || ReferenceConstructorArgumentIndex(code[9]) != 0
            || code[10].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Ldflda || code[10].Operand is not IFieldDescriptor { } field
            || field.Resolve() is not { } storageField || !ReferenceEquals(storageField.DeclaringType, source.DeclaringType)
            || storageField.MetadataToken.ToInt32() != 0x04000b2a || storageField.Name != "m_Enums"
            || storageField.Attributes != FieldAttributes.Private
            || storageField.Signature.FieldType.FullName != "UnityEngine.UIElements.StylePropertyAnimationSystem+ValuesEnum"
            || code[11].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Call || code[11].Operand is not MethodSpecification getOrCreate
            || getOrCreate.Resolve() is not { } getOrCreateDefinition
            || getOrCreateDefinition.MetadataToken.ToInt32() != 0x06001ae4
            || !ReferenceEquals(getOrCreate.DeclaringType?.Resolve(), source.DeclaringType) || getOrCreate.Name != "GetOrCreate"
            || getOrCreate.Signature.TypeArguments.Count != 1
            || !SignatureComparer.Default.Equals(getOrCreate.Signature.TypeArguments[0], storageField.Signature.FieldType)
            || code[12].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Call
            || code[12].Operand is not MethodSpecification transition
            || transition.Resolve() is not { } method || method.MetadataToken.ToInt32() != 0x06001ae5
            || !ReferenceEquals(method.DeclaringType, source.DeclaringType)
            || transition.Name != "StartTransition" || transition.Signature.TypeArguments.Count != 1
            || transition.Signature.TypeArguments[0].ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.I4
            || code[13].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Stloc_0 || code[14].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Br_S
            || code[14].Operand is not ICilLabel createBranch || createBranch.Offset != code[15].Offset
            || code[15].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Ldloc_0
            || code[16].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Ret)
            return false;

        var owningContext = owner.AssemblyContext.GlobalContext;
        var importedTypeResolver = new InteropUnstripTypeResolver(owningContext, imports);
        var enumType = owner.AssemblyContext.TryGetTypeByName(
            "UnityEngine.UIElements.StylePropertyAnimationSystem+ValuesEnum");
        // The native constructor is looked up by token among the storage type's own methods, and
        // SingleOrDefault yields null when it is absent.
        var nativeConstructor = storageField.Signature.FieldType.Resolve()?.Methods.SingleOrDefault(
            method => method.MetadataToken.ToInt32() == 0x06001b63);
        // Either null along this chain leaves restoredNativeConstructor null, which the next check
        // rejects.
        var restoredNativeConstructor = nativeConstructor is null ? null :
            enumType?.TryGetRestoredReferenceConstructor(nativeConstructor);
        var newTransition = owner.TryGetMethodByUnityAssemblyMethod(method);
        var nativeTransition = newTransition?.NewMethod;
        // The storage field type must import to exactly the prepared enum's new type. The restored
        // constructor must be a public parameterless instance constructor on that type, and the
        // native transition must be a concrete instance method with one generic parameter on the
        // owner's new type.
        if (enumType is null || !InteropNativeStyleEnumType.IsPrepared(enumType.OriginalType)
            || importedTypeResolver.Resolve(storageField.Signature.FieldType)?.Resolve() != enumType.NewType
            || restoredNativeConstructor is null
            || !ReferenceEquals(restoredNativeConstructor.DeclaringType, enumType.NewType)
            || !restoredNativeConstructor.IsPublic || restoredNativeConstructor.Signature.ParameterTypes.Count != 0
            || restoredNativeConstructor.IsStatic || nativeTransition is null
            || !ReferenceEquals(nativeTransition.DeclaringType, owner.NewType) || nativeTransition.IsStatic
            || nativeTransition.IsAbstract || nativeTransition.GenericParameters.Count != 1
            || newTransition!.NonGenericMethodInfoPointerField is null
            || !InteropDelegateContracts.HasStandardConvention(nativeTransition.Signature))
            return false;

        // The native transition is referenced through the owner's new type and closed over int,
        // matching the StartTransition<int> call in the source.
        var intType = imports.Module.CorLibTypeFactory.Int32;
        var nativeGeneric = new MemberReference(owner.NewType, nativeTransition.Name,
            nativeTransition.Signature).MakeGenericInstanceMethod(intType);
        // Substituting int into the open signature gives the parameter list that the emitted call
        // must satisfy.
        var concreteSignature = nativeTransition.Signature.InstantiateGenericTypes(
            GenericContext.FromMethod(nativeGeneric));
        var enumArguments = source.Signature.ParameterTypes.Select(parameter => importedTypeResolver.Resolve(parameter)!).ToArray();
        // The value parameter is the transition's last parameter, instantiated with the source
        // call's own generic arguments before being imported.
        var valueType = importedTypeResolver.Resolve(
            method.Signature.ParameterTypes[method.Signature.ParameterTypes.Count - 1]
                .InstantiateGenericTypes(GenericContext.FromMethod(transition)));
        var transitionArguments = enumArguments.Append(valueType!).ToArray();
        // The closed native signature must be an instance method returning bool whose parameters
        // match, position by position, the seven imported source parameter types followed by the
        // value type. The target must already have the signature instance bool with those seven
        // types.
        if (enumArguments.Any(argument => argument is null) || valueType is null || !concreteSignature.HasThis
            || concreteSignature.ReturnType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Boolean
            || concreteSignature.ParameterTypes.Count != transitionArguments.Length
            || concreteSignature.ParameterTypes.Where((parameter, index) =>
                !SignatureComparer.Default.Equals(parameter, transitionArguments[index])).Any()
            || !SignatureComparer.Default.Equals(target.Signature,
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Boolean, enumArguments)))
            return false;

        var importer = imports.Module.DefaultImporter;
        // Get and Set of NativeStyleEnumState keep the lazily created native enum object, taking
        // the instance as their first argument.
        var getter = importer.ImportMethod(typeof(NativeStyleEnumState).GetMethod("Get")!);
        var setter = importer.ImportMethod(typeof(NativeStyleEnumState).GetMethod("Set")!);
        // GC.KeepAlive(object) is called in the finally block so the managed wrappers stay
        // reachable until the native call has returned or thrown.
        var keepAlive = importer.ImportMethod(typeof(GC).GetMethod("KeepAlive", [typeof(object)])!);
        // Any existing body of target is replaced, and InitializeLocals makes nativeLocal start as
        // null before the first branch reads it.
        target.CilMethodBody = new() { InitializeLocals = true };
        var restored = target.CilMethodBody.Instructions;
        var nativeLocal = new CilLocalVariable(enumType.NewType.ToTypeSignature());
        var resultLocal = new CilLocalVariable(imports.Module.CorLibTypeFactory.Boolean);
        target.CilMethodBody.LocalVariables.Add(nativeLocal);
        target.CilMethodBody.LocalVariables.Add(resultLocal);
        // The try region starts here, so the state lookup, creation and call are all covered by
        // the finally block.
        var tryStart = restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg_0);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, getter);
        // The cast converts Get's return type to the native enum type before it is stored.
        InteropEventDebuggerFields.EmitOwnedCast(target.CilMethodBody, imports,
            getter.Signature.ReturnType, nativeLocal.VariableType);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, nativeLocal);
        // A non-null state skips creation; otherwise a new native enum object is built with the
        // restored parameterless constructor and handed to Set, so later calls on the same
        // instance reuse it.
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, nativeLocal);
        // The branch target is the start of the transition call, which is created here so the
        // branch can refer to it before it is added.
        var hasState = new CilInstruction(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg_0);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Brtrue, hasState.CreateLabel());
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Newobj,
            importer.ImportMethod(restoredNativeConstructor));
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, nativeLocal);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg_0);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, nativeLocal);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, setter);
        restored.Add(hasState);
        // target.Parameters excludes this, which the hasState instruction already loaded, so the
        // call receives this, the seven arguments and then the native state.
        foreach (var parameter in target.Parameters)
            restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg, parameter);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, nativeLocal);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, importer.ImportMethod(nativeGeneric));
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, resultLocal);
        // The result is returned outside the protected region, so the try block leaves to this
        // load instead of returning directly.
        var @return = new CilInstruction(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, resultLocal);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Leave, @return.CreateLabel());
        // The handler begins here, which also marks the end of the try region.
        var fault = restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg_0);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, keepAlive);
        // Only reference-type parameters are kept alive, since value-type arguments are copies
        // that hold no wrapper to collect.
        foreach (var parameter in target.Parameters.Where(parameter => !parameter.ParameterType.IsValueType))
        {
            restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg, parameter);
            restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, keepAlive);
        }
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, nativeLocal);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, keepAlive);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Endfinally);
        restored.Add(@return);
        restored.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ret);
        // The finally block spans from the handler start up to the final result load, so it runs
        // on both the normal leave and an exception.
        target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = AsmResolver.DotNet.Code.Cil.CilExceptionHandlerType.Finally,
            TryStart = tryStart.CreateLabel(), TryEnd = fault.CreateLabel(),
            HandlerStart = fault.CreateLabel(), HandlerEnd = @return.CreateLabel()
        });
        failure = null;
        return true;
    }

    /// <summary>
    /// All checks come before any change to owner.NewType, so a false return leaves the type and
    /// its mappings as they were.
    /// </summary>
    bool TryRestoreTilemapConstructor(MethodDefinition source, MethodDefinition constructor,
        InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        // The rejection is preset and replaced by the collision reason or by body-pending,
        // depending on how far the method gets.
        entry.Set("signature-rejected", "tilemap-constructor-contract",
            "Tilemap construction requires the original validation body, native fields and empty native default constructor.");
        // The constructor must be a public one-parameter reference constructor declaration with a
        // completely empty body, which this method fills in.
        if (!InteropTilemapConstruction.TryGetNativeDefault(source, owner, imports, resolver,
                out var nativeDefault) || !IsReferenceConstructorDeclaration(constructor)
            || !constructor.IsPublic || constructor.Parameters.Count != 1
            || constructor.Signature.ParameterTypes.Count != 1
            || constructor.CilMethodBody is not { } constructorBody
            || constructorBody.Instructions.Count != 0
            || constructorBody.LocalVariables.Count != 0
            || constructorBody.ExceptionHandlers.Count != 0)
            return false;

        // The source's single parameter type, once imported, must equal the constructor's only
        // parameter, giving instance void(argument).
        var argument = resolver.Resolve(source.Signature.ParameterTypes[0]);
        if (argument is null || !SignatureComparer.Default.Equals(constructor.Signature,
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, argument)))
            return false;

        // Restoring twice would add a duplicate initializer or constructor, or overwrite existing
        // mappings, so any of these makes the attempt fail as a collision.
        if (owner.NewType.Methods.Any(method => method.Name == "__InitializeTilemap_06000017"
                || (method.Name == ".ctor" &&
                    SignatureComparer.Default.Equals(method.Signature, constructor.Signature)))
            || owner.TryGetRestoredBody(source) is not null
            || owner.TryGetRestoredReferenceConstructor(source) is not null)
        {
            entry.Set("signature-rejected", "tilemap-constructor-collision",
                "A constructor, initializer or restored constructor mapping already exists.");
            return false;
        }

        // The initializer is declared as instance void() and gets its single parameter from
        // AddParameter below, copying the constructor parameter's name and attributes (0 when it
        // has no definition).
        var initializer = new MethodDefinition("__InitializeTilemap_06000017",
            MethodAttributes.Family | MethodAttributes.HideBySig,
            MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void))
        {
            CilMethodBody = new CilMethodBody()
        };
        InteropMethodDeclarations.AddParameter(initializer, argument, constructor.Parameters[0].Name,
            constructor.Parameters[0].Definition?.Attributes ?? 0);
        // From here on the constructor and initializer are added to the type and registered, and
        // the method no longer returns false.
        owner.NewType.Methods.Add(constructor);
        owner.NewType.Methods.Add(initializer);
        owner.AddRestoredReferenceConstructor(source, constructor, initializer);
        owner.AddRestoredBody(source, constructor);
        referenceConstructorBodies.Add(constructor, initializer);
        // The source body is queued for translation into the initializer, so the initializer stays
        // empty until the pending bodies are processed.
        pendingBodies.Add((source, initializer, owner, imports, entry));
        entry.Set("body-pending", null, null);

        // The constructor body runs the native default constructor on this, then passes its
        // argument to the initializer, which will hold the translated original body.
        var instructions = constructorBody.Instructions;
        instructions.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg_0);
        instructions.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call,
            imports.Module.DefaultImporter.ImportMethod(nativeDefault));
        instructions.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg_0);
        instructions.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg, constructor.Parameters[0]);
        instructions.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call,
            imports.Module.DefaultImporter.ImportMethod(initializer));
        instructions.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ret);
        return true;
    }

    /// <summary>
    /// Only methods declared on TransitionInterface in UnityEngine.UIElementsModule are claimed.
    /// They are queued rather than restored here, and the method returns true so the entry counts
    /// as handled.
    /// </summary>
    bool TryQueueTransitionAnimation(MethodDefinition source, InteropTypeContext owner,
        InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        if (source.DeclaringModule.Assembly.Name != "UnityEngine.UIElementsModule"
            || source.DeclaringType.FullName != TransitionInterface)
            return false;
        pendingTransitionAnimations.Add((source, owner, imports, resolver, entry));
        entry.Set("body-pending", "transition-animation-forwarder-pending", null);
        return true;
    }

    /// <summary>
    /// The restored and ignored counters are incremented, not reset, so they add to the totals the
    /// caller already holds.
    /// </summary>
    void PrepareTransitionAnimations(ref int restored, ref int ignored)
    {
        // Queued entries are grouped by their Type element, so the implementation lookup runs once
        // for each group.
        foreach (var group in pendingTransitionAnimations.GroupBy(method => method.Type))
        {
            // This result may be null, in which case every entry in the group is counted as
            // ignored.
            var implementations = GetTransitionImplementations(group.First().Original.DeclaringType);
            foreach (var (source, owner, imports, resolver, entry) in group)
            {
                // The rejection is set before the attempt, so an entry with no matching
                // implementation keeps this reason.
                entry.Set("signature-rejected", "transition-animation-source-contract",
                    "Forwarding requires the original non-generic interface and its unique final VisualElement MethodImpls.");
                if (implementations is not null
                    && implementations.TryGetValue(source, out var implementation)
                    && TryRestoreTransitionAnimation(source, implementation, owner, imports, resolver,
                        entry))
                {
                    restored++;
                    continue;
                }
                // Both a failed lookup and a failed restore end here.
                ignored++;
            }
        }
    }
}
