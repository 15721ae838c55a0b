/*
 * Restores selected managed members onto rewritten interop types by checking source metadata
 * against the rewritten counterparts. TryRestoreParticleTriggers picks out one internal-call
 * method by module, owner, name, MVID and token. It then checks the method's four parameters and
 * its three-field data struct, and confirms that each source type resolves to the expected
 * rewritten type context. If every check passes, it emits a public static stub that forwards to
 * InteropParticleTriggerSupport.Get and records the outcome on the restoration entry.
 * RestoreOverlayEvents rebuilds one event from restored accessors and an existing delegate field,
 * and TryGetOverlayStaticGetter finds a static property getter standing in for a static field.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Signatures;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using AsmResolver.PE.DotNet.Cil;

namespace Dortelio.Preloader;

sealed internal partial class InteropMethodRestoration
{
    /// <summary>
    /// Finds the static getter that replaces the original static field `name` on the rewritten
    /// type, and succeeds only when that getter takes no arguments and returns exactly `value`.
    /// </summary>
    private static bool TryGetOverlayStaticGetter(
        InteropTypeContext? owner,
        string name,
        TypeSignature value,
        out MethodDefinition? getter)
    {
        getter = null;
        // A null owner fails the first test through the null-conditional. Generic or value-type
        // owners are refused, and so is a rewritten type that still has a field named `name`,
        // since the getter is then not the field's replacement.
        if (owner?.OriginalType is null || owner.ClassPointerFieldRef is null
            || owner.NewType.GenericParameters.Count != 0
            || owner.OriginalType.IsValueType || owner.NewType.IsValueType
            || owner.NewType.Fields.Any(e => e.Name == name))
        {
            return false;
        }

        // SingleOrDefault throws rather than returning false if two field contexts share the
        // original name.
        InteropFieldContext? field = owner.Fields.SingleOrDefault(
            candidate => candidate.OriginalField.Name == name);
        // Only static, non-constant fields that have a native pointer field qualify; literal
        // fields keep their constant value and have no getter.
        if (field?.PointerField is null
            || !field.OriginalField.IsStatic
            || field.OriginalField.IsLiteral)
        {
            return false;
        }

        // The property is looked up by the field's unmangled name, so the getter name can differ
        // from `name`.
        getter = owner.NewType.Properties
            .SingleOrDefault(property => property.Name == field.UnmangledName)?.GetMethod;
        // The signature must equal a parameterless static method returning `value`, for example
        // `static int get_X()` when `value` is int32.
        return getter is not null
            && getter.IsStatic
            && !getter.IsAbstract
            && getter.CilMethodBody is not null
            && getter.DeclaringType == owner.NewType
            && getter.GenericParameters.Count == 0
            && InteropDelegateContracts.HasStandardConvention(getter.Signature)
            && SignatureComparer.Default.Equals(
                getter.Signature,
                MethodSignature.CreateStatic(value));
    }

    /// <summary>
    /// Rebuilds the PlayerUpdateCanvases event on the rewritten UIElementsRuntimeUtility type from
    /// accessor methods that were already restored and from the type's PlayerUpdateCanvasesDelegate
    /// field.
    /// </summary>
    private static void RestoreOverlayEvents(
        TypeDefinition source,
        InteropTypeContext? owner,
        InteropRuntimeReferences imports)
    {
        // A null owner makes the pattern test fail, so the method returns without touching
        // anything.
        if (source.DeclaringModule!.Assembly!.Name != "UnityEngine.UIElementsModule"
            || source.FullName != "UnityEngine.UIElements.UIElementsRuntimeUtility"
            || owner?.NewType.Fields.SingleOrDefault(e => e.Name == "PlayerUpdateCanvasesDelegate")
                is not { } playerUpdateCanvasesDelegate)
        {
            return;
        }

        foreach (EventDefinition sourceEvent in source.Events.Where(
                         e => e.Name == "PlayerUpdateCanvases"))
        {
            if (sourceEvent.AddMethod is null || sourceEvent.RemoveMethod is null)
                continue;

            // An accessor is taken from the restored managed methods first, then from the restored
            // bodies; if neither has it, the event is skipped.
            MethodDefinition? add = owner.TryGetRestoredManagedMethod(sourceEvent.AddMethod)
                                    ?? owner.TryGetRestoredBody(sourceEvent.AddMethod);
            MethodDefinition? remove = owner.TryGetRestoredManagedMethod(sourceEvent.RemoveMethod)
                                       ?? owner.TryGetRestoredBody(sourceEvent.RemoveMethod);
            // Both accessors must be static on the rewritten type and shaped as `void
            // (DelegateFieldType)` with matching signatures, and the source event must have no
            // special flags. An event of the same name already on the type also causes a skip, so
            // a second call adds nothing.
            if (add is null || remove is null
                || add.DeclaringType != owner.NewType
                || remove.DeclaringType != owner.NewType
                || !add.IsStatic
                || !remove.IsStatic
                || sourceEvent.Attributes != EventAttributes.None
                || !SignatureComparer.Default.Equals(
                    add.Signature,
                    MethodSignature.CreateStatic(
                        imports.Module!.CorLibTypeFactory.Void,
                        playerUpdateCanvasesDelegate.Signature!.FieldType))
                || !SignatureComparer.Default.Equals(add.Signature, remove.Signature)
                || owner.NewType.Events.Any(e => e.Name == sourceEvent.Name))
            {
                continue;
            }

            if (sourceEvent.Name == playerUpdateCanvasesDelegate.Name)
            {
                playerUpdateCanvasesDelegate.IsPrivate = true;
                add.IsPrivate = true;
                remove.IsPrivate = true;
            }

            // The event's handler type comes from the delegate field's type, so the event and its
            // add/remove methods agree on one delegate type.
            owner.NewType.Events.Add(new EventDefinition(
                sourceEvent.Name,
                sourceEvent.Attributes,
                playerUpdateCanvasesDelegate.Signature!.FieldType.ToTypeDefOrRef())
            {
                AddMethod = add,
                RemoveMethod = remove,
            });
        }
    }

    /// <summary>
    /// Handles only GetTriggerParticlesWithData on the particle-trigger owner. A false result means
    /// the method is not this one; true means it is handled here, whether or not a stub was
    /// emitted.
    /// </summary>
    private static bool TryRestoreParticleTriggers(
        MethodDefinition source,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver,
        InteropRestorationEntry entry)
    {
        if (source.DeclaringModule!.Assembly!.Name != ParticleTriggerModule
            || source.DeclaringType!.FullName != ParticleTriggerOwner
            || source.Name != "GetTriggerParticlesWithData")
        {
            return false;
        }

        // The rejection reason is recorded first, so every early exit below leaves it in place;
        // only full success overwrites it.
        entry.Set(
            "signature-rejected",
            "particle-trigger-contract",
            "Trigger data requires the matched ref declaration, native ParticleSystem, "
            + "Particle, Component and List identities, and exact CLR array fields.");

        TypeDefinition sourceOwner = source.DeclaringType;
        // The contract is pinned to one module build by MVID and one method token; 0x06 in the top
        // byte is the MethodDef table. Any other build falls through to the final return true with
        // the rejection recorded.
        const string expectedMvid = "52e8710d-a92a-4058-ab10-8e8ad4535ab4";
        // Source checks: static internal call with no body, int32 result, four unpinned
        // parameters, a plain non-nested class owner deriving from System.Object with no overloads
        // of this name, and an owner context that resolves to the rewritten type in the imports
        // module.
        if (source.DeclaringModule.Mvid == new Guid(expectedMvid)
            && source.MetadataToken.ToInt32() == (0x06 << 24) + 1790
            && source.Attributes == (MethodAttributes.Assembly
                                      | MethodAttributes.HideBySig
                                      | MethodAttributes.Static)
            && source.ImplAttributes == MethodImplAttributes.InternalCall
            && !source.HasMethodBody
            && source.GenericParameters.Count == 0
            && InteropDelegateContracts.HasStandardConvention(source.Signature)
            && !source.Signature!.HasThis
            && source.Signature.GenericParameterCount == 0
            && source.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.I4 }
            && source.Parameters.Count == 4
            && source.Signature.ParameterTypes.Count == 4
            && source.Parameters.All(parameter => parameter.ParameterType is not PinnedTypeSignature)
            && !sourceOwner.IsValueType
            && !sourceOwner.IsInterface
            && !sourceOwner.IsAbstract
            && !sourceOwner.IsSealed
            && sourceOwner.GenericParameters.Count == 0
            && sourceOwner.DeclaringType is null
            && sourceOwner.BaseType?.FullName == "System.Object"
            && sourceOwner.Methods.Count(method => method.Name == source.Name) == 1
            && HasParticleTriggerNativeReference(
                owner,
                ParticleTriggerModule,
                ParticleTriggerOwner,
                ParticleTriggerOwner,
                0)
            && owner.NewType.DeclaringModule == imports.Module!
            && imports.Module.Assembly!.Name == ParticleTriggerModule
            && resolver.ResolveRaw(sourceOwner.ToTypeSignature(), true)?.Resolve() == owner.NewType
            && source.Signature.ParameterTypes[0] is TypeDefOrRefSignature
                {
                    // Parameter 0 must resolve to the top-level particle system class in the same
                    // module.
                    IsValueType: false
                } sourceTarget
            && sourceTarget.Resolve() is { } targetType
            && targetType.FullName == ParticleTriggerSystem
            && targetType.DeclaringModule == source.DeclaringModule
            && targetType.DeclaringType is null
            && !targetType.IsValueType
            && !targetType.IsInterface
            && targetType.GenericParameters.Count == 0
            && source.Signature.ParameterTypes[1]
                is CorLibTypeSignature { ElementType: ElementType.I4 }
            && source.Signature.ParameterTypes[2] is GenericInstanceTypeSignature
                {
                    // Parameter 2 must be List<T> from netstandard or mscorlib, where T is the
                    // value type Particle nested in the particle system.
                    IsValueType: false,
                    GenericType.FullName: "System.Collections.Generic.List`1",
                    TypeArguments.Count: 1
                } sourceList
            && InteropRestoredTypeSupport.GetAssemblyName(sourceList)
               is "netstandard" or "mscorlib"
            && sourceList.TypeArguments[0]
                is TypeDefOrRefSignature { IsValueType: true } sourceParticle
            && sourceParticle.Resolve() is { } particleType
            && particleType.FullName == ParticleTriggerSystem + "+Particle"
            && particleType.DeclaringType == targetType
            && particleType.IsValueType
            && !particleType.IsEnum
            && particleType.GenericParameters.Count == 0
            && source.Signature.ParameterTypes[3] is ByReferenceTypeSignature
                {
                    // Parameter 3 is passed by reference and must point to the data struct nested
                    // in the particle system, whose three fields HasParticleTriggerFields checks
                    // in source mode.
                    BaseType: TypeDefOrRefSignature { IsValueType: true } sourceData
                }
            && sourceData.Resolve() is { } dataType
            && dataType.DeclaringType == targetType
            && HasParticleTriggerFields(dataType, true))
        {
            IList<FieldDefinition> sourceFields = dataType.Fields;
            // Field order is fixed by HasParticleTriggerFields: index 0 must be Component[] from
            // UnityEngine.CoreModule, and the particle system must derive from that Component.
            // Indices 1 and 2 must be int32 arrays.
            if (sourceFields[0].Signature!.FieldType is SzArrayTypeSignature
                    {
                        BaseType: TypeDefOrRefSignature
                        {
                            IsValueType: false,
                            FullName: "UnityEngine.Component"
                        } sourceComponent
                    }
                && InteropRestoredTypeSupport.GetAssemblyName(sourceComponent) == "UnityEngine.CoreModule"
                && sourceComponent.Resolve() is { } sourceComponentType
                && sourceComponentType.FullName == "UnityEngine.Component"
                && !sourceComponentType.IsValueType
                && !sourceComponentType.IsInterface
                && sourceComponentType.DeclaringModule!.Assembly!.Name == "UnityEngine.CoreModule"
                && sourceComponentType.GenericParameters.Count == 0
                && sourceComponentType.DeclaringType is null
                && targetType.BaseType?.Resolve() == sourceComponentType
                && sourceFields[1].Signature!.FieldType
                    is SzArrayTypeSignature
                    {
                        BaseType: CorLibTypeSignature { ElementType: ElementType.I4 }
                    }
                && sourceFields[2].Signature!.FieldType
                    is SzArrayTypeSignature
                    {
                        BaseType: CorLibTypeSignature { ElementType: ElementType.I4 }
                    })
            {
                // The list context is looked up under mscorlib even when the source list came from
                // netstandard, because the registry holds one context for List`1.
                InteropRewriteContext registry = owner.AssemblyContext.GlobalContext;
                InteropTypeContext? system = registry.TryGetTypeByName(
                    ParticleTriggerModule, targetType.FullName);
                InteropTypeContext? particle = registry.TryGetTypeByName(
                    ParticleTriggerModule, particleType.FullName);
                InteropTypeContext? component = registry.TryGetTypeByName(
                    "UnityEngine.CoreModule", sourceComponentType.FullName);
                InteropTypeContext? list = registry.TryGetTypeByName(
                    "mscorlib", sourceList.GenericType.FullName);
                InteropTypeContext? adapter = owner.AssemblyContext.TryGetTypeByName(
                    ParticleTriggerData);
                // Rewrite-side checks: the system, Component and List`1 contexts must map to their
                // rewritten native types, and base types must agree on both the original and the
                // rewritten side. Particle must be a blittable struct nested under the system. The
                // adapter must be a synthetic struct, with no original type and no class pointer,
                // nested in the rewritten system and matching the public auto-layout shape.
                if (HasParticleTriggerNativeReference(
                        system,
                        ParticleTriggerModule,
                        targetType.FullName,
                        ParticleTriggerSystem,
                        0)
                    && system!.NewType.DeclaringModule == imports.Module!
                    && resolver.ResolveRaw(sourceTarget, true)?.Resolve() == system.NewType
                    && HasParticleTriggerNativeReference(
                        component,
                        "UnityEngine.CoreModule",
                        sourceComponentType.FullName,
                        "UnityEngine.Component",
                        0)
                    && resolver.ResolveRaw(sourceComponent, true)?.Resolve() == component!.NewType
                    && ReferenceEquals(
                        ((ITypeDescriptor?)system.OriginalType.BaseType)?.Resolve(),
                        component.OriginalType)
                    && ReferenceEquals(
                        ((ITypeDescriptor?)system.NewType.BaseType)?.Resolve(),
                        component.NewType)
                    && HasParticleTriggerNativeReference(
                        list,
                        "mscorlib",
                        sourceList.GenericType.FullName,
                        "Il2CppSystem.Collections.Generic.List`1",
                        1)
                    && resolver.ResolveRaw(sourceList.GenericType.ToTypeSignature(), true)?.Resolve() == list!.NewType
                    && particle?.OriginalType is not null
                    && particle.ClassPointerFieldRef is not null
                    && particle.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.BlittableStruct
                    && particle.OriginalType.FullName == particleType.FullName
                    && particle.OriginalType.IsValueType
                    && !particle.OriginalType.IsEnum
                    && particle.OriginalType.GenericParameters.Count == 0
                    && particle.OriginalType.DeclaringType == system.OriginalType
                    && particle.NewType.FullName == particleType.FullName
                    && particle.NewType.IsValueType
                    && !particle.NewType.IsEnum
                    && particle.NewType.GenericParameters.Count == 0
                    && particle.NewType.DeclaringType == system.NewType
                    && resolver.ResolveRaw(sourceParticle, true)?.Resolve() == particle.NewType
                    && adapter is not null
                    && adapter.OriginalType is null
                    && adapter.ClassPointerFieldRef is null
                    && adapter.NewType.DeclaringType == system.NewType
                    && adapter.NewType.DeclaringModule == imports.Module!
                    && HasParticleTriggerFields(adapter.NewType, false)
                    && resolver.ResolveRaw(sourceData, true)?.Resolve() == adapter.NewType)
                {
                    // Types are resolved again with Resolve, not ResolveRaw, to get the signatures
                    // the stub will expose.
                    TypeSignature? resolvedParticle = resolver.Resolve(sourceParticle);
                    TypeSignature? resolvedComponent = resolver.Resolve(sourceComponent);
                    TypeSignature? returnType = resolver.Resolve(
                        source.Signature.ReturnType);
                    TypeSignature?[] parameters = source.Signature.ParameterTypes
                        .Select(parameter => resolver.Resolve(parameter)).ToArray();
                    // After rewriting, parameter 2 must be the rewritten List`1 instantiated over
                    // the resolved Particle type, or no stub is built.
                    if (resolvedParticle is not null
                        && resolvedComponent is not null
                        && returnType is not null
                        && parameters.All(parameter => parameter is not null)
                        && parameters[2] is GenericInstanceTypeSignature
                        {
                            IsValueType: false
                        } rewrittenList
                        && rewrittenList.GenericType.Resolve() == list.NewType
                        && rewrittenList.TypeArguments.Count == 1
                        && SignatureComparer.Default.Equals(
                            rewrittenList.TypeArguments[0],
                            resolvedParticle))
                    {
                        // Expected adapter field types in order: a reference array of the resolved
                        // Component and two struct arrays of int32, matching colliders,
                        // colliderIndices and particleStartIndices.
                        ITypeDefOrRef referenceArray =
                            imports.Il2CppReferenceArray!.ToTypeDefOrRef();
                        ITypeDefOrRef structArray =
                            imports.Il2CppStructArray!.ToTypeDefOrRef();
                        TypeSignature[] adapterFields =
                        {
                            new GenericInstanceTypeSignature(
                                referenceArray,
                                false,
                                resolvedComponent),
                            new GenericInstanceTypeSignature(
                                structArray,
                                false,
                                imports.Module!.CorLibTypeFactory.Int32),
                            new GenericInstanceTypeSignature(
                                structArray,
                                false,
                                imports.Module!.CorLibTypeFactory.Int32),
                        };
                        IList<FieldDefinition> fields = adapter.NewType.Fields;
                        // Each source field, once resolved, and each adapter field must both equal
                        // the expected type at the same index. A mismatch stops with the rejection
                        // still recorded.
                        for (int i = 0; i < adapterFields.Length; i++)
                        {
                            if (!SignatureComparer.Default.Equals(
                                    resolver.Resolve(sourceFields[i].Signature!.FieldType),
                                    adapterFields[i])
                                || !SignatureComparer.Default.Equals(
                                    fields[i].Signature!.FieldType,
                                    adapterFields[i]))
                            {
                                return true;
                            }
                        }

                        MethodSignature signature = MethodSignature.CreateStatic(
                            returnType,
                            parameters!);
                        // An existing method with the same name and signature ends the work here;
                        // the entry keeps the rejection reason and no duplicate is added.
                        if (owner.NewType.Methods.Any(method => method.Name == source.Name
                                && SignatureComparer.Default.Equals(method.Signature, signature)))
                        {
                            return true;
                        }

                        // The method starts with a parameterless signature, and AddParameter
                        // appends each parameter. ImplAttributes is cleared so the stub is an
                        // ordinary IL method, not an internal call.
                        var restored = new MethodDefinition(
                            source.Name,
                            MethodAttributes.Public
                                | MethodAttributes.Static
                                | MethodAttributes.HideBySig,
                            MethodSignature.CreateStatic(returnType))
                        {
                            ImplAttributes = 0,
                            CilMethodBody = new CilMethodBody(),
                        };
                        // Parameter names and attributes are copied from the source method by
                        // position.
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            InteropMethodDeclarations.AddParameter(
                                restored,
                                parameters[i]!,
                                source.Parameters[i].Name,
                                source.Parameters[i].Definition!.Attributes);
                        }
                        CilInstructionCollection instructions =
                            restored.CilMethodBody!.Instructions;
                        // The first three arguments are passed through unchanged: system, int32
                        // and list.
                        instructions.Add(CilOpCodes.Ldarg_0);
                        instructions.Add(CilOpCodes.Ldarg_1);
                        instructions.Add(CilOpCodes.Ldarg_2);
                        // For the by-ref data argument, the address of each adapter field is
                        // pushed in field order. Get therefore receives six arguments: three
                        // values followed by three field references.
                        foreach (FieldDefinition localField in fields)
                        {
                            instructions.Add(CilOpCodes.Ldarg_3);
                            instructions.Add(CilOpCodes.Ldflda, localField);
                        }
                        // Get is imported from the running assembly and instantiated over the
                        // resolved Particle and Component types.
                        MethodSpecification adapterGet =
                            imports.Module!.DefaultImporter
                                .ImportMethod(typeof(InteropParticleTriggerSupport)
                                    .GetMethod(nameof(InteropParticleTriggerSupport.Get))!)
                                .MakeGenericInstanceMethod(resolvedParticle, resolvedComponent);
                        instructions.Add(CilOpCodes.Call, adapterGet);
                        instructions.Add(CilOpCodes.Ret);

                        owner.NewType.Methods.Add(restored);
                        // Records the source-to-restored pairing on the owner context, the same
                        // mapping TryGetRestoredManagedMethod reads.
                        owner.AddRestoredManagedMethod(source, restored);
                        entry.Set(
                            "native-particle-trigger-adapter",
                            null,
                            "Protected native ref array marshalling through ColliderData fields; "
                            + "no native struct identity or layout copy.");
                        return true;
                    }
                }
            }
        }

        // Every failed check lands here and still returns true, so the method counts as handled
        // and the entry keeps the rejection reason.
        return true;
    }

    /// <summary>
    /// Checks that a type context links an original class named `sourceName` in `assembly` to a
    /// rewritten class named `targetName`. Both must be top-level, non-interface reference types
    /// with `arity` generic parameters, and the rewritten one must live in its assembly context's
    /// manifest module.
    /// </summary>
    private static bool HasParticleTriggerNativeReference(
        InteropTypeContext? type,
        string assembly,
        string sourceName,
        string targetName,
        int arity)
    {
        // A null context, a missing original type or a missing class pointer field makes the
        // result false.
        return type?.OriginalType is not null
               && type.ClassPointerFieldRef is not null
               && type.OriginalType.FullName == sourceName
               && type.OriginalType.DeclaringModule!.Assembly!.Name == assembly
               && !type.OriginalType.IsValueType
               && !type.OriginalType.IsInterface
               && type.OriginalType.GenericParameters.Count == arity
               && type.OriginalType.DeclaringType is null
               && type.NewType.FullName == targetName
               && !type.NewType.IsValueType
               && !type.NewType.IsInterface
               && type.NewType.GenericParameters.Count == arity
               && type.NewType.DeclaringType is null
               && type.NewType.DeclaringModule == type.AssemblyContext.NewAssembly!.ManifestModule;
    }

    /// <summary>
    /// Validates the three-field trigger data struct. `source` true checks the original layout;
    /// false checks the rewritten adapter.
    /// </summary>
    private static bool HasParticleTriggerFields(TypeDefinition type, bool source)
    {
        // Both variants must be a public nested sealed struct with exactly three fields and no
        // explicit class layout. The original must use sequential layout and the adapter auto
        // layout.
        if (type.FullName != ParticleTriggerData || !type.IsValueType || type.IsEnum
            || !type.IsNestedPublic || !type.IsSealed || type.GenericParameters.Count != 0
            || type.BaseType?.FullName != "System.ValueType" || type.Fields.Count != 3
            || !(source ? type.IsSequentialLayout : type.IsAutoLayout)
            || type.ClassLayout is not null)
        {
            return false;
        }

        string[] expectedNames =
        {
            "colliders", "colliderIndices", "particleStartIndices"
        };
        // Fields are matched by position, so reordering the fields makes the check fail even when
        // the names exist.
        for (int i = 0; i < expectedNames.Length; i++)
        {
            FieldDefinition field = type.Fields[i];
            // The original fields must be assembly-level access and the adapter fields public,
            // with no explicit offset, marshalling or RVA. For the original, each token must be
            // Field table (0x04) row 105 + i, so the three rows must be consecutive.
            if (field.Name != expectedNames[i]
                || field.Attributes != (source
                    ? FieldAttributes.Assembly
                    : FieldAttributes.Public)
                || field.Signature is null
                || field.FieldOffset is not null
                || field.HasFieldMarshal
                || field.MarshalDescriptor is not null
                || field.FieldRva is not null
                || source && field.MetadataToken.ToInt32() != (0x04 << 24) + 105 + i)
            {
                return false;
            }
        }

        return true;
    }
}
