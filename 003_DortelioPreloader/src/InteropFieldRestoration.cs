/*
 * Copies fields from the Unity assemblies' types onto the matching generated interop types, so
 * that fields the generated types lack become real fields again. Restore walks every Unity
 * assembly and type that has an interop context, filters each field through skip rules, resolves
 * its type with an InteropUnstripTypeResolver built over that assembly's imports, and appends a
 * public FieldDefinition to the new type. Types that already have a native original only receive
 * static fields that one of four special-case predicates accepts. Types without an original may
 * also receive instance fields, and those fields carry their layout over. The two private
 * predicates accept a static field only after matching exact metadata, signatures and IL use sites
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;

namespace Dortelio.Preloader;

internal static class InteropFieldRestoration
{
    /// <summary>
    /// Mutates the new types in the context in place and logs totals. An instance field whose
    /// storage cannot keep the value layout throws and aborts the whole pass, whereas unresolvable
    /// field types are only logged and counted.
    /// </summary>
    internal static void Restore(InteropRewriteContext context)
    {
        // count tallies fields added; failedCount tallies only fields logged as unsupported, not
        // fields dropped by the skip filters below.
        var count = 0;
        var failedCount = 0;
        foreach (var unityAssembly in context.UnityAssemblies.Assemblies)
        {
            // Unity assemblies with no interop counterpart are ignored without logging.
            var assemblyContext = context.TryGetAssemblyByName(unityAssembly.Name!);
            if (assemblyContext is null)
            {
                continue;
            }

            // One resolver per assembly, built over that assembly's imports, is shared by every
            // field of every type in it.
            var resolver = new InteropUnstripTypeResolver(context, assemblyContext.Imports);

            foreach (var type in unityAssembly.ManifestModule!.GetAllTypes())
            {
                // Types are matched by full name; GetAllTypes also yields nested types, so nested
                // classes are visited too.
                var typeContext = assemblyContext.TryGetTypeByName(type.FullName!);
                if (typeContext is null)
                {
                    continue;
                }

                foreach (var field in type.Fields)
                {
                    // For a type with a native original, a static field is kept only if it is a
                    // literal with a constant, or if one of the four predicates accepts it.
                    // Instance fields fall through here and are dropped by the next check. Fields
                    // of types without an original pass this filter unconditionally. Because of
                    // short-circuiting, a later predicate runs only when every earlier one
                    // returned false.
                    if (typeContext.OriginalType is not null &&
                        field.IsStatic &&
                        (!field.IsLiteral || field.Constant is null) &&
                        !CanRestoreManagedFlag(field, typeContext) &&
                        !CanRestoreUxmlConverterCache(field, typeContext, resolver) &&
                        !InteropTextShaderCache.CanRestoreField(field, typeContext, resolver) &&
                        !InteropOverlayRepaintContract.CanRestoreField(field, typeContext, resolver))
                    {
                        continue;
                    }

                    // Since && binds tighter than ||, the first clause drops instance fields only
                    // on types with an original. Fields with initial RVA data, fields already
                    // mapped to a generated field, and names already present on the new type are
                    // also skipped, so a field is never added twice.
                    if (!field.IsStatic && typeContext.OriginalType is not null ||
                        field.FieldRva is not null ||
                        typeContext.TryGetFieldByUnityAssemblyField(field) is not null ||
                        typeContext.NewType.Fields.Any(existing => existing.Name == field.Name))
                    {
                        continue;
                    }

                    // Thread-static storage is only reproduced for non-literal static fields on
                    // types without an original; every other thread-static field is logged and
                    // counted as a failure.
                    var threadStatic = IsThreadStatic(field);
                    if (threadStatic && (typeContext.OriginalType is not null || !field.IsStatic || field.IsLiteral))
                    {
                        LogUnsupported(field, type);
                        failedCount++;
                        continue;
                    }

                    // Instance fields can only reach this point on types without an original,
                    // because of the check above.
                    var restoringInstanceField = !field.IsStatic && typeContext.OriginalType is null;
                    // The restoration plan decides whether the declaring type's storage is
                    // managed-only; in that case its layout need not be preserved.
                    var managedOnlyStorage = InteropRestorationPlan.For(context)
                        .ContainsManagedOnlyStorage(type.ToTypeSignature());
                    // Types with no original resolve through ResolveFieldStorage, others through
                    // the ordinary Resolve; either may return null.
                    var fieldType = typeContext.OriginalType is null
                        ? resolver.ResolveFieldStorage(field.Signature!.FieldType)
                        : resolver.Resolve(field.Signature!.FieldType);
                    var storageType = InteropRestoredTypeSupport.StorageType(fieldType);
                    // An instance field on a type whose layout matters must map to a value-type
                    // storage type; a reference type or a missing storage type would change the
                    // value layout, so this throws rather than logs. This runs before the null
                    // check below.
                    if (restoringInstanceField && !managedOnlyStorage &&
                        (storageType is not { } storage || !InteropTypeReferences.IsValueType(storage)))
                    {
                        throw new InvalidOperationException(
                            $"Cannot restore instance field {type.FullName}::{field.Name} without changing its value layout.");
                    }

                    // A field whose type cannot be resolved is logged and counted, and the new
                    // type gets no field for it.
                    if (fieldType is null)
                    {
                        LogUnsupported(field, type);
                        failedCount++;
                        continue;
                    }

                    // The access bits are replaced by Public while all other flags stay; for
                    // example, private static becomes public static, and private static readonly
                    // becomes public static readonly.
                    var restoredField = new FieldDefinition(field.Name,
                        (field.Attributes & ~FieldAttributes.FieldAccessMask) | FieldAttributes.Public,
                        fieldType);
                    // The attribute is rebuilt as a reference imported into the target module,
                    // with a parameterless void instance constructor, instead of reusing the
                    // source attribute's constructor.
                    if (threadStatic)
                    {
                        var module = assemblyContext.Imports.Module;
                        var attributeConstructor = new MemberReference(
                            module.DefaultImporter.ImportTypeSignature(typeof(ThreadStaticAttribute))
                                .ToTypeDefOrRef(),
                            ".ctor",
                            MethodSignature.CreateInstance(module.CorLibTypeFactory.Void));
                        restoredField.CustomAttributes.Add(new CustomAttribute(attributeConstructor));
                    }

                    // Literal constants are carried over so that a restored literal keeps its
                    // value.
                    if (field.Constant is not null)
                    {
                        restoredField.Constant = field.Constant;
                    }

                    // Explicit offset and marshalling are copied only when the field lives inside
                    // a value layout that must stay unchanged.
                    if (restoringInstanceField && !managedOnlyStorage)
                    {
                        restoredField.FieldOffset = field.FieldOffset;
                        if (field.MarshalDescriptor is SimpleMarshalDescriptor descriptor)
                        {
                            // ExtraData is cloned so that the source and restored descriptors do
                            // not share one byte array.
                            restoredField.MarshalDescriptor = new SimpleMarshalDescriptor(descriptor.NativeType)
                            {
                                ExtraData = descriptor.ExtraData is null
                                    ? null
                                    : (byte[])descriptor.ExtraData.Clone(),
                            };
                        }
                        else if (storageType!.FullName == typeof(bool).FullName)
                        {
                            // With no source descriptor, bool storage gets one-byte U1
                            // marshalling. storageType is non-null here because the layout check
                            // above throws otherwise.
                            restoredField.MarshalDescriptor =
                                new SimpleMarshalDescriptor(NativeType.U1);
                        }
                    }

                    // Setting the flag from the descriptor keeps HasFieldMarshal and
                    // MarshalDescriptor consistent in both directions.
                    restoredField.HasFieldMarshal = restoredField.MarshalDescriptor is not null;
                    typeContext.NewType.Fields.Add(restoredField);
                    count++;
                }
            }
        }

        // Totals are logged once, after every assembly has been processed.
        InteropGenerationDiagnostics.Log(LogLevel.Info, $"Restored {count} fields");
        InteropGenerationDiagnostics.Log(LogLevel.Info, $"Failed to restore {failedCount} fields");
    }

    /// <summary>
    /// Tests whether any attribute's constructor type is the system ThreadStaticAttribute, using
    /// the shared helper; an attribute without a constructor or declaring type passes null to it.
    /// </summary>
    internal static bool IsThreadStatic(FieldDefinition field) => field.CustomAttributes.Any(attribute =>
        InteropRestoredUnmanagedDelegateSupport.IsSystemType(
            attribute.Constructor?.DeclaringType,
            typeof(ThreadStaticAttribute).FullName!));

    /// <summary>
    /// Accepts one static field: the cached Func&lt;string, T, T&gt; field "&lt;&gt;9__4_0" of the
    /// nested "&lt;&gt;c" class inside four UXML attribute description types, in the
    /// UIElementsModule whose module version id is listed. It returns true only if the field, both
    /// source types, the mapped generated types, the callback method, the singleton and the single
    /// IL site that uses the field all match. Any deviation returns false, so the field stays
    /// skipped.
    /// </summary>
    private static bool CanRestoreUxmlConverterCache(
        FieldDefinition field,
        InteropTypeContext type,
        InteropUnstripTypeResolver resolver)
    {
        // converterType may still be null for a top-level declaring type, and that case is
        // rejected below.
        var callbackType = field.DeclaringType!;
        var converterType = callbackType.DeclaringType!;
        // Shape checks on the field and its two types, plus the native original, which must be
        // this same class, non-generic, in the same assembly and without a field of this name.
        if (field.Name != "<>9__4_0" ||
            callbackType.Name != "<>c" ||
            converterType is null ||
            callbackType.DeclaringModule!.Assembly!.Name != "UnityEngine.UIElementsModule" ||
            callbackType.DeclaringModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb") ||
            field.Attributes != (FieldAttributes.Public | FieldAttributes.Static) ||
            field.Constant is not null ||
            field.FieldRva is not null ||
            field.MarshalDescriptor is not null ||
            IsThreadStatic(field) ||
            field.Signature is null ||
            field.Signature.HasThis ||
            callbackType.GenericParameters.Count != 0 ||
            callbackType.IsValueType ||
            !callbackType.IsSealed ||
            converterType.GenericParameters.Count != 0 ||
            converterType.DeclaringType is not null ||
            converterType.IsValueType ||
            type.OriginalType?.FullName != callbackType.FullName ||
            type.OriginalType.GenericParameters.Count != 0 ||
            type.OriginalType.IsValueType ||
            type.OriginalType.DeclaringModule!.Assembly!.Name != callbackType.DeclaringModule.Assembly.Name ||
            type.OriginalType.Fields.Any(native => native.Name == field.Name))
        {
            return false;
        }

        // Each converter type maps to a fixed metadata token that the callback method must carry;
        // any other type yields 0 and is rejected.
        var callbackToken = converterType.FullName switch
        {
            "UnityEngine.UIElements.UxmlFloatAttributeDescription" => 100671186,
            "UnityEngine.UIElements.UxmlDoubleAttributeDescription" => 100671195,
            "UnityEngine.UIElements.UxmlLongAttributeDescription" => 100671213,
            "UnityEngine.UIElements.UxmlHash128AttributeDescription" => 100671257,
            _ => 0,
        };

        // The field type must be an mscorlib Func`3 whose first argument is string and whose
        // second and third arguments are equal, that is, Func<string, T, T>.
        if (callbackToken == 0 ||
            field.Signature.FieldType is not GenericInstanceTypeSignature
            {
                IsValueType: false,
                GenericType.FullName: "System.Func`3",
            } cacheType ||
            InteropRestoredTypeSupport.GetAssemblyName(cacheType) != "mscorlib" ||
            cacheType.TypeArguments.Count != 3 ||
            cacheType.TypeArguments[0] is not CorLibTypeSignature
            {
                ElementType: ElementType.String,
            } ||
            !SignatureComparer.Default.Equals(cacheType.TypeArguments[1], cacheType.TypeArguments[2]))
        {
            return false;
        }

        // attribute holds T, the type of value that the converter produces.
        var attribute = cacheType.TypeArguments[1];
        bool parentSpecificProperty;
        // T must fit its converter: float, double, long, or the UnityEngine.Hash128 value type
        // from UnityEngine.CoreModule. For example, UxmlLongAttributeDescription with Func<string,
        // long, long> passes, while Func<string, int, int> fails.
        switch (converterType.FullName)
        {
            case "UnityEngine.UIElements.UxmlFloatAttributeDescription":
                parentSpecificProperty = attribute is CorLibTypeSignature
                {
                    ElementType: ElementType.R4,
                };
                break;
            case "UnityEngine.UIElements.UxmlDoubleAttributeDescription":
                parentSpecificProperty = attribute is CorLibTypeSignature
                {
                    ElementType: ElementType.R8,
                };
                break;
            case "UnityEngine.UIElements.UxmlLongAttributeDescription":
                parentSpecificProperty = attribute is CorLibTypeSignature
                {
                    ElementType: ElementType.I8,
                };
                break;
            case "UnityEngine.UIElements.UxmlHash128AttributeDescription":
                parentSpecificProperty = attribute is TypeDefOrRefSignature
                    {
                        IsValueType: true,
                    } &&
                    attribute.FullName == "UnityEngine.Hash128" &&
                    InteropRestoredTypeSupport.GetAssemblyName(attribute) == "UnityEngine.CoreModule";
                break;
            default:
                return false;
        }

        // Looks up the generated converter type and the generated counterpart of mscorlib's
        // Func`3.
        var global = type.AssemblyContext!.GlobalContext;
        var converterContext = type.AssemblyContext.TryGetTypeByName(converterType.FullName!);
        var systemFunc = global.TryGetTypeByName("mscorlib", typeof(Func<,,>).FullName!);

        // Confirms the generated side mirrors the source. The callback class is nested in the
        // converter on both sides, the resolver maps both source types to those new types, and
        // Func`3 maps to Il2CppSystem.Func`3, which can store a native delegate. The plan also
        // must not reject the cache type's identity, and the resolved field type must be that Func
        // over (string, resolved T, resolved T).
        if (!parentSpecificProperty ||
            converterContext?.OriginalType?.FullName != converterType.FullName ||
            converterContext.OriginalType.DeclaringType is not null ||
            converterContext.OriginalType.GenericParameters.Count != 0 ||
            converterContext.OriginalType.IsValueType ||
            type.OriginalType.DeclaringType != converterContext.OriginalType ||
            type.NewType.DeclaringType != converterContext.NewType ||
            type.NewType.GenericParameters.Count != 0 ||
            converterContext.NewType.GenericParameters.Count != 0 ||
            resolver.ResolveRaw(callbackType.ToTypeSignature(), true)?.Resolve() != type.NewType ||
            resolver.ResolveRaw(converterType.ToTypeSignature(), true)?.Resolve() !=
            converterContext.NewType ||
            systemFunc?.OriginalType is null ||
            systemFunc.OriginalType.FullName != typeof(Func<,,>).FullName ||
            systemFunc.OriginalType.DeclaringModule!.Assembly!.Name != "mscorlib" ||
            systemFunc.NewType.FullName != "Il2CppSystem.Func`3" ||
            !InteropDelegateContracts.CanStoreNativeDelegate(cacheType.GenericType.Resolve()!, systemFunc.NewType) ||
            InteropRestorationPlan.For(global).GetNativeIdentityRejection(cacheType) is not null ||
            resolver.Resolve(cacheType) is not
                GenericInstanceTypeSignature restoredCacheType ||
            restoredCacheType.IsValueType ||
            restoredCacheType.GenericType.Resolve() != systemFunc.NewType ||
            restoredCacheType.TypeArguments.Count != 3 ||
            restoredCacheType.TypeArguments[0] is not CorLibTypeSignature
            {
                ElementType: ElementType.String,
            } ||
            !SignatureComparer.Default.Equals(restoredCacheType.TypeArguments[1],
                resolver.Resolve(attribute)) ||
            !SignatureComparer.Default.Equals(restoredCacheType.TypeArguments[1],
                restoredCacheType.TypeArguments[2]))
        {
            return false;
        }

        // Instantiates the generated Invoke with the resolved type arguments and requires (string,
        // T) returning T. Single throws if the generated Func has no Invoke method or more than
        // one.
        var invoke = systemFunc.NewType.Methods.Single(method => method.Name == "Invoke")
            .Signature!.InstantiateGenericTypes(GenericContext.FromType(restoredCacheType));
        if (invoke.ParameterTypes.Count != 2 ||
            !SignatureComparer.Default.Equals(invoke.ParameterTypes[0],
                restoredCacheType.TypeArguments[0]) ||
            !SignatureComparer.Default.Equals(invoke.ParameterTypes[1],
                restoredCacheType.TypeArguments[1]) ||
            !SignatureComparer.Default.Equals(invoke.ReturnType,
                restoredCacheType.TypeArguments[2]))
        {
            return false;
        }

        // The callback is found by the token chosen above and must be the instance method
        // "<TryGetValueFromBag>b__4_0" with a body, taking (string, T) and returning T.
        var callback = callbackType.Methods.SingleOrDefault(method =>
            method.MetadataToken.ToInt32() == callbackToken);
        if (callback is null ||
            callback.Name != "<TryGetValueFromBag>b__4_0" ||
            callback.IsStatic ||
            callback.IsConstructor ||
            callback.IsAbstract ||
            callback.IsPInvokeImpl ||
            callback.CilMethodBody is null ||
            callback.GenericParameters.Count != 0 ||
            callback.Signature!.GenericParameterCount != 0 ||
            !InteropDelegateContracts.HasStandardConvention(callback.Signature) ||
            !callback.Signature.HasThis ||
            callback.Signature.ParameterTypes.Count != 2 ||
            !SignatureComparer.Default.Equals(callback.Signature.ParameterTypes[0],
                cacheType.TypeArguments[0]) ||
            !SignatureComparer.Default.Equals(callback.Signature.ParameterTypes[1], attribute) ||
            !SignatureComparer.Default.Equals(callback.Signature.ReturnType, attribute))
        {
            return false;
        }

        // "<>9" is the instance the delegate binds to. It must be static readonly of the callback
        // type and mapped to a static native field whose type is the original class, and the new
        // type must not already have a field with that name.
        var singleton = callbackType.Fields.SingleOrDefault(candidate => candidate.Name == "<>9");
        var nativeSingleton = singleton is null ? null : type.TryGetFieldByUnityAssemblyField(singleton);
        if (singleton is not
                {
                    IsStatic: true,
                    IsInitOnly: true,
                    IsLiteral: false,
                } ||
            !SignatureComparer.Default.Equals(singleton.Signature?.FieldType,
                callbackType.ToTypeSignature()) ||
            nativeSingleton is null ||
            !nativeSingleton.OriginalField.IsStatic ||
            nativeSingleton.OriginalField.Signature!.FieldType.Resolve() != type.OriginalType ||
            type.NewType.Fields.Any(candidate => candidate.Name == singleton.Name))
        {
            return false;
        }

        // The generated type must expose the native singleton as a static, parameterless property
        // getter that returns the new type.
        var getter = type.NewType.Properties
            .SingleOrDefault(property => property.Name == nativeSingleton.UnmangledName)
            ?.GetMethod;
        if (getter is null ||
            !getter.IsStatic ||
            getter.Signature!.ParameterTypes.Count != 0 ||
            !SignatureComparer.Default.Equals(getter.Signature.ReturnType,
                type.NewType.ToTypeSignature()))
        {
            return false;
        }

        // Scans every method of every type in the converter's module for references to this field;
        // the loop variable named module holds each type.
        var hasSequence = false;
        foreach (var module in converterType.DeclaringModule!.GetAllTypes())
        foreach (var method in module.Methods)
        {
            var body = method.CilMethodBody;
            if (body is null)
            {
                continue;
            }

            for (var index = 0; index < body.Instructions.Count; index++)
            {
                // References to other fields are ignored, and so are same-named fields on other
                // types unless they resolve to this field.
                if (body.Instructions[index].Operand is not IFieldDescriptor descriptor ||
                    descriptor.Name != field.Name)
                {
                    continue;
                }

                if (descriptor.DeclaringType?.FullName != callbackType.FullName &&
                    descriptor.Resolve() != field)
                {
                    continue;
                }

                // The first reference must sit in the converter's own instance
                // TryGetValueFromBag(IUxmlAttributes, CreationContext, ref T) returning bool,
                // which has no generated counterpart, and must start the exact cache sequence. A
                // second reference anywhere, or a reference in any other method, rejects the
                // field.
                if (hasSequence || module != converterType || method.Name != "TryGetValueFromBag" ||
                    method.IsStatic || method.IsConstructor || method.IsAbstract ||
                    method.IsPInvokeImpl || method.GenericParameters.Count != 0 ||
                    method.Signature!.GenericParameterCount != 0 ||
                    !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
                    !method.Signature.HasThis ||
                    method.Signature.ReturnType is not CorLibTypeSignature
                    {
                        ElementType: ElementType.Boolean,
                    } ||
                    method.Signature.ParameterTypes.Count != 3 ||
                    method.Signature.ParameterTypes[0].FullName !=
                    "UnityEngine.UIElements.IUxmlAttributes" ||
                    method.Signature.ParameterTypes[0].Resolve()?.DeclaringModule !=
                    converterType.DeclaringModule ||
                    method.Signature.ParameterTypes[1].FullName !=
                    "UnityEngine.UIElements.CreationContext" ||
                    method.Signature.ParameterTypes[1].Resolve()?.DeclaringModule !=
                    converterType.DeclaringModule ||
                    method.Signature.ParameterTypes[2] is not ByReferenceTypeSignature reference ||
                    !SignatureComparer.Default.Equals(reference.BaseType, attribute) ||
                    converterContext.TryGetMethodByUnityAssemblyMethod(method) is not null ||
                    !HasUxmlConverterCacheSequence(body, index, field, singleton, callback))
                {
                    return false;
                }

                // Adding 8 makes the loop continue at index + 9; without it, the stsfld at index +
                // 8 would count as a second reference and reject the field.
                hasSequence = true;
                index += 8;
            }
        }

        // Returns false when no method references the field at all.
        return hasSequence;
    }

    /// <summary>
    /// Matches the lazy cache pattern at index: ldsfld field, dup, brtrue to index + 9, pop, ldsfld
    /// singleton, ldftn callback, newobj Func constructor, dup, stsfld field, so a delegate is on
    /// the stack at index + 9. Bodies with exception handlers, or with any branch landing inside
    /// the sequence, are rejected.
    /// </summary>
    private static bool HasUxmlConverterCacheSequence(
        CilMethodBody body,
        int index,
        FieldDefinition field,
        FieldDefinition singleton,
        MethodDefinition callback)
    {
        // An operand matches when it resolves to the expected field and its signature and
        // declaring type both compare equal to the expected ones.
        bool MatchesField(object? operand, FieldDefinition expected)
        {
            return operand is IFieldDescriptor descriptor &&
                   descriptor.Resolve() == expected &&
                   SignatureComparer.Default.Equals(descriptor.Signature,
                       expected.Signature) &&
                   SignatureComparer.Default.Equals(descriptor.DeclaringType?.ToTypeSignature(),
                       expected.DeclaringType!.ToTypeSignature());
        }

        var code = body.Instructions;
        // code[index + 9] must exist because it is the branch target; with index 5, for example,
        // the body needs at least 15 instructions. The newobj constructor's declaring type must
        // equal the field's Func type.
        if (body.ExceptionHandlers.Count != 0 || index + 9 >= code.Count ||
            code[index].OpCode.Code != CilCode.Ldsfld ||
            !MatchesField(code[index].Operand, field) ||
            code[index + 1].OpCode.Code != CilCode.Dup ||
            code[index + 2].OpCode.Code is not (CilCode.Brtrue or CilCode.Brtrue_S) ||
            code[index + 2].Operand is not CilInstructionLabel label ||
            label.Instruction != code[index + 9] ||
            code[index + 3].OpCode.Code != CilCode.Pop ||
            code[index + 4].OpCode.Code != CilCode.Ldsfld ||
            !MatchesField(code[index + 4].Operand, singleton) ||
            code[index + 5].OpCode.Code != CilCode.Ldftn ||
            code[index + 5].Operand is not IMethodDescriptor callbackMethod ||
            callbackMethod is MethodSpecification ||
            callbackMethod.Resolve() != callback ||
            !SignatureComparer.Default.Equals(callbackMethod.Signature, callback.Signature) ||
            !SignatureComparer.Default.Equals(callbackMethod.DeclaringType!.ToTypeSignature(),
                callback.DeclaringType!.ToTypeSignature()) ||
            code[index + 6].OpCode.Code != CilCode.Newobj ||
            code[index + 6].Operand is not IMethodDescriptor constructor ||
            constructor is MethodSpecification ||
            constructor.Name != ".ctor" ||
            !SignatureComparer.Default.Equals(constructor.DeclaringType?.ToTypeSignature(),
                field.Signature!.FieldType))
        {
            return false;
        }

        // The constructor must resolve to an instance constructor on the generic Func definition
        // with an equal signature. The cast holds because the caller already required a generic
        // instance field type.
        var constructorBody = constructor.Resolve();
        if (constructorBody is null ||
            !constructorBody.IsConstructor ||
            constructorBody.IsStatic ||
            constructorBody.DeclaringType !=
            ((GenericInstanceTypeSignature)field.Signature!.FieldType).GenericType.Resolve() ||
            !SignatureComparer.Default.Equals(constructor.Signature,
                constructorBody.Signature) ||
            code[index + 7].OpCode.Code != CilCode.Dup ||
            code[index + 8].OpCode.Code != CilCode.Stsfld ||
            !MatchesField(code[index + 8].Operand, field))
        {
            return false;
        }

        // A branch or switch anywhere in the body that lands on index + 1 through index + 8 would
        // enter the sequence with an unexpected stack, so the match fails; targets at index or at
        // index + 9 are allowed.
        foreach (var instruction in code)
        {
            if (instruction.Operand is ICilLabel operandLabel &&
                JumpsIntoRecognizedInitializer(operandLabel))
            {
                return false;
            }

            if (instruction.Operand is IReadOnlyList<ICilLabel> labels &&
                labels.Any(JumpsIntoRecognizedInitializer))
            {
                return false;
            }
        }

        return true;

        // Labels that are not instruction labels, and labels pointing outside this body, count as
        // jumping in, so any unknown target rejects the match.
        bool JumpsIntoRecognizedInitializer(ICilLabel label)
        {
            if (label is not CilInstructionLabel
                {
                    Instruction: { } target,
                })
            {
                return true;
            }

            var targetIndex = code.IndexOf(target);
            return targetIndex < 0 || targetIndex > index && targetIndex <= index + 8;
        }
    }

    /// <summary>
    /// Accepts listed private static bool fields on UnityEngine.Physics2D and
    /// UnityEngine.UIElements.MouseCaptureController, each only for its listed assembly name and
    /// module version id. The native original must lack the field, and every use inside the
    /// declaring type must be a plain load or store in a static method with no generated
    /// counterpart.
    /// </summary>
    private static bool CanRestoreManagedFlag(FieldDefinition field, InteropTypeContext type)
    {
        var declaringType = field.DeclaringType!;
        var restoresCachedFlag = declaringType.FullName switch
        {
            "UnityEngine.Physics2D" when declaringType.DeclaringModule!.Assembly!.Name
                    == "UnityEngine.Physics2DModule" &&
                declaringType.DeclaringModule.Mvid ==
                new Guid("32c35538-d8d0-4678-8be2-093f5a93ba33") =>
                field.Name?.Value
                    is "<alwaysShowColliders>k__BackingField"
                        or "<showCollidersFilled>k__BackingField"
                        or "<showColliderSleep>k__BackingField"
                        or "<showColliderContacts>k__BackingField",
            "UnityEngine.UIElements.MouseCaptureController"
                when declaringType.DeclaringModule!.Assembly!.Name
                        == "UnityEngine.UIElementsModule" &&
                    declaringType.DeclaringModule.Mvid ==
                    new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb") =>
                field.Name?.Value is "m_IsMouseCapturedWarningEmitted" or "m_ReleaseMouseWarningEmitted",
            _ => false,
        };
        // Beyond the name match, the field must be a mutable, non-literal private static bool with
        // no constant, initial data, marshalling or ThreadStatic attribute. Its declaring type
        // must be a top-level, non-generic class whose native original has the same name and
        // assembly but no field of this name.
        if (!restoresCachedFlag ||
            !field.IsPrivate ||
            !field.IsStatic ||
            field.IsLiteral ||
            field.IsInitOnly ||
            field.Constant is not null ||
            field.FieldRva is not null ||
            field.MarshalDescriptor is not null ||
            field.Signature!.FieldType is not CorLibTypeSignature
            {
                ElementType: ElementType.Boolean,
            } ||
            declaringType.GenericParameters.Count != 0 ||
            declaringType.IsValueType ||
            declaringType.DeclaringType is not null ||
            type.OriginalType!.FullName != declaringType.FullName ||
            type.OriginalType.GenericParameters.Count != 0 ||
            type.OriginalType.DeclaringModule!.Assembly!.Name !=
            declaringType.DeclaringModule!.Assembly!.Name ||
            type.OriginalType.Fields.Any(native => native.Name == field.Name) ||
            field.CustomAttributes.Any(attribute =>
                attribute.Constructor?.DeclaringType?.FullName == typeof(ThreadStaticAttribute).FullName))
        {
            return false;
        }

        // Only methods of the declaring type are scanned, and references are matched by field name
        // and declaring type full name.
        var hasLegacySequence = false;
        foreach (var method in declaringType.Methods)
        {
            var body = method.CilMethodBody;
            if (body is null)
            {
                continue;
            }

            foreach (var instruction in body.Instructions)
            {
                if (instruction.Operand is not IFieldDescriptor descriptor ||
                    descriptor.Name != field.Name ||
                    descriptor.DeclaringType?.FullName != declaringType.FullName)
                {
                    continue;
                }

                // For example, a static, non-generic, non-constructor accessor that uses ldsfld or
                // stsfld on the flag and has no generated method passes. The same load in the
                // static constructor or an instance method, or an ldsflda, returns false at once.
                if (method.IsStatic &&
                    !method.IsConstructor &&
                    method.Signature!.GenericParameterCount == 0 &&
                    instruction.OpCode.Code is CilCode.Ldsfld or CilCode.Stsfld &&
                    type.TryGetMethodByUnityAssemblyMethod(method) is null)
                {
                    hasLegacySequence = true;
                    continue;
                }

                return false;
            }
        }

        // At least one qualifying use is required, so a field that is never referenced is not
        // restored.
        return hasLegacySequence;
    }

    private static void LogUnsupported(FieldDefinition field, TypeDefinition type)
    {
        try
        {
            // The message dereferences field.Signature while formatting, so an exception can come
            // from building the text as well as from logging.
            InteropGenerationDiagnostics.Log(LogLevel.Debug,
                $"Field {field} on type {type.FullName} has unsupported type {field.Signature!.FieldType}, the type will be unusable");
        }
        catch
        {
            // ignore logging failure during generation.
        }
    }
}
