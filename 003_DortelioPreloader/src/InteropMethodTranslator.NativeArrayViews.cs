/*
 * Rewrites calls on Unity's native array APIs so they target members of InteropNativeArrayStorage,
 * placed on the array type that the resolver maps each array to. Each TryTranslate method returns
 * false when a call is not its concern, so other translators can try it. Once a call matches, it
 * returns true with either a replacement call appended to body or a failure instruction from
 * FailInstruction. All three paths build a MemberReference on the resolved array type from the
 * name and signature of a storage method imported through the module's DefaultImporter. Matching
 * and shape checks rely on the shared context, resolver, imports and body of the translator.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MethodImplAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes;
using GenericParameterAttributes = AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes;

namespace Dortelio.Preloader
{
    internal sealed partial class InteropMethodTranslator
    {
        /// <summary>
        /// Accepts only a non-generic, non-enum value type with explicit layout whose exactly two
        /// instance fields are jobGroup as a ulong at offset 0 and version as an int at offset 8. A
        /// third field, a shifted offset or a different integer width all give false.
        /// </summary>
        private static bool HasStorageJobHandleLayout(TypeSignature signature)
        {
            if (!IsStorageJobHandle(signature))
            {
                return false;
            }

            TypeDefinition definition = signature.Resolve();
            if (definition?.IsValueType != true || definition.IsEnum
                || !definition.IsExplicitLayout || definition.GenericParameters.Count != 0)
            {
                return false;
            }

            FieldDefinition[] fields = definition.Fields.Where(field => !field.IsStatic).ToArray();
            if (fields.Length != 2)
            {
                return false;
            }

            return fields.Any(field => field.Name == "jobGroup" && field.FieldOffset == 0
                       && field.Signature?.FieldType is CorLibTypeSignature
                           { ElementType: ElementType.U8 }) &&
                   fields.Any(field => field.Name == "version" && field.FieldOffset == 8
                       && field.Signature?.FieldType is CorLibTypeSignature
                           { ElementType: ElementType.I4 });
        }

        private TypeSignature ResolveStorageCallType(TypeSignature source)
        {
            // Both allocation enums travel as their Int32 value in storage calls, so they bypass
            // the resolver; every other type goes through resolver.Resolve.
            if (InteropNativeArrayLowering.IsAllocationEnum(source, "Unity.Collections.Allocator") ||
                InteropNativeArrayLowering.IsAllocationEnum(source, "Unity.Collections.NativeArrayOptions"))
            {
                return imports.Module.CorLibTypeFactory.Int32;
            }

            return resolver.Resolve(source);
        }

        /// <summary>
        /// Returns true so the caller treats the call as handled and does not fall back to
        /// translating it as a native call.
        /// </summary>
        private bool RejectNativeArrayMethod(out CilInstruction translated)
        {
            translated = FailInstruction("native-array-storage-method-unavailable",
                "The closed array operation has no matching CLR storage signature. Native fallback is not valid for a stripped element.");
            return true;
        }

        /// <summary>
        /// Handles generic NativeArrayUnsafeUtility helpers from UnityEngine.CoreModule with one
        /// type argument, covering ConvertExistingDataToNativeArray and three pointer getters.
        /// </summary>
        private bool TryTranslateNativeArrayPointer(CilOpCode code, IMethodDescriptor method,
            out CilInstruction translated)
        {
            translated = null;
            if (method is not MethodSpecification instantiation ||
                instantiation.Signature.TypeArguments.Count != 1 ||
                method.DeclaringType?.FullName != "Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility" ||
                InteropRestoredTypeSupport.GetAssemblyName(method.DeclaringType.ToTypeSignature()) != "UnityEngine.CoreModule")
            {
                return false;
            }

            MethodDefinition definition = method.Resolve();
            // An unresolvable definition leaves the call to other translators rather than failing
            // it.
            if (definition is null)
            {
                return false;
            }

            // Method type parameters are substituted first, so a signature such as NativeArray<T>
            // becomes the closed array type used for the element lookup.
            GenericContext substitution = GenericContext.FromMethod(method);
            TypeSignature[] parameters = method.Signature.ParameterTypes.Select(parameter =>
                parameter.InstantiateGenericTypes(substitution)).ToArray();
            TypeSignature returnType = method.Signature.ReturnType.InstantiateGenericTypes(substitution);
            bool converts = method.Name == "ConvertExistingDataToNativeArray";
            // The conversion returns the array, while the pointer getters take it as their only
            // parameter.
            TypeSignature array = converts ? returnType : parameters.FirstOrDefault();
            // False here means the type is not an array this lowering manages. From here on the
            // call belongs to this path and mismatches are rejected rather than ignored.
            if (!InteropNativeArrayLowering.TryGetElement(context, array, out TypeSignature elementType, out bool badElement))
            {
                return false;
            }

            // A callvirt, an instance or non-public definition, a non-default convention or a
            // malformed element all fail the call instead of passing it on.
            if (code.Code != CilCode.Call || !definition.IsPublic || !definition.IsStatic ||
                !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
                method.Signature.HasThis || method.Signature.GenericParameterCount != 1 || badElement)
            {
                return RejectNativeArrayMethod(out translated);
            }

            GenericInstanceTypeSignature arraySignature = resolver.Resolve(array) as GenericInstanceTypeSignature;
            if (arraySignature is null)
            {
                return RejectNativeArrayMethod(out translated);
            }

            IMethodDescriptor storageMethod;
            if (converts)
            {
                // The conversion must keep its (void*, int, Allocator) shape, because the
                // arguments already on the stack are consumed unchanged by FromExistingData.
                if (parameters.Length != 3 || !IsStorageVoidPointer(parameters[0]) ||
                    parameters[1] is not CorLibTypeSignature { ElementType: ElementType.I4 } ||
                    !InteropNativeArrayLowering.IsAllocationEnum(parameters[2], "Unity.Collections.Allocator"))
                {
                    return RejectNativeArrayMethod(out translated);
                }

                storageMethod = imports.Module.DefaultImporter.ImportMethod(
                    typeof(InteropNativeArrayStorage<>).GetMethod("FromExistingData")!);
                // The call is emitted against the resolved array type, so FromExistingData binds
                // to that closed generic instance instead of the open storage type.
                translated = body.Add(CilOpCodes.Call,
                    new MemberReference(arraySignature.ToTypeDefOrRef(),
                        storageMethod.Name, storageMethod.Signature));
                return true;
            }

            if ((string)method.Name is not ("GetUnsafePtr" or "GetUnsafeReadOnlyPtr" or "GetUnsafeBufferPointerWithoutChecks")
                || parameters.Length != 1 || !IsStorageVoidPointer(returnType))
            {
                return RejectNativeArrayMethod(out translated);
            }

            // The array argument is spilled to a local and its address loaded, because
            // GetUnsafePtr is called as an instance method on that address. The translated
            // instruction is the stloc that starts this sequence.
            CilLocalVariable instance = AddArrayLocal(arraySignature);
            translated = body.Add(CilOpCodes.Stloc, instance);
            body.Add(CilOpCodes.Ldloca, instance);
            storageMethod = imports.Module.DefaultImporter.ImportMethod(
                typeof(InteropNativeArrayStorage<>).GetMethod("GetUnsafePtr")!);
            body.Add(CilOpCodes.Call,
                new MemberReference(arraySignature.ToTypeDefOrRef(),
                    storageMethod.Name, storageMethod.Signature));
            // Converts the returned value to native unsigned int, matching the void* the original
            // call produced.
            body.Add(CilOpCodes.Conv_U);
            return true;
        }

        private static bool IsStorageVoidPointer(TypeSignature type)
        {
            return type is PointerTypeSignature { BaseType: CorLibTypeSignature { ElementType: ElementType.Void } };
        }

        private bool TryTranslateNativeArrayValue(CilOpCode code, IMethodDescriptor method,
            out CilInstruction translated)
        {
            translated = null;
            // Only ReinterpretLoad or ReinterpretStore instantiated with one type argument
            // qualifies; any other name or shape yields null and the call is not handled here.
            MethodSpecification instantiation = (string)method.Name is "ReinterpretLoad" or "ReinterpretStore" &&
                method is MethodSpecification { Signature.TypeArguments.Count: 1 } value ? value : null;
            // The declaring type must be a well-formed managed array and the type argument must
            // have a native value wrapper; proxyType is that wrapper.
            if (instantiation is null || !InteropNativeArrayLowering.TryGetElement(
                    context, method.DeclaringType?.ToTypeSignature(), out _, out bool malformed) || malformed ||
                !TryGetNativeValueWrapper(instantiation.Signature.TypeArguments[0], out TypeSignature proxyType))
            {
                return false;
            }

            MethodDefinition definition = method.Resolve();
            MethodSignature signature = method.Signature;
            bool store = method.Name == "ReinterpretStore";
            // Load takes only an int index, while store takes the index plus the value, so the
            // expected parameter count is 2 for store and 1 for load. The type argument must also
            // carry no native identity rejection.
            if (code.Code == CilCode.Call && definition is { IsPublic: true, IsStatic: false, IsAbstract: false, IsPInvokeImpl: false } &&
                definition.HasMethodBody && definition.ImplAttributes == MethodImplAttributes.IL &&
                InteropDelegateContracts.HasStandardConvention(signature) && signature.HasThis &&
                signature.GenericParameterCount == 1 && definition.GenericParameters.Count == 1 &&
                signature.ParameterTypes.Count == (store ? 2 : 1) &&
                signature.ParameterTypes[0] is CorLibTypeSignature { ElementType: ElementType.I4 } &&
                InteropRestorationPlan.For(context).GetNativeIdentityRejection(
                    instantiation.Signature.TypeArguments[0]) is null)
            {
                GenericContext substitution = GenericContext.FromMethod(method);
                GenericInstanceTypeSignature arraySignature = resolver.Resolve(
                    method.DeclaringType.ToTypeSignature()) as GenericInstanceTypeSignature;
                TypeSignature returnType = resolver.Resolve(signature.ReturnType.InstantiateGenericTypes(substitution));
                TypeSignature[] parameters = signature.ParameterTypes.Select(parameter =>
                    resolver.Resolve(parameter.InstantiateGenericTypes(substitution))).ToArray();
                // Any resolution that yields null drops through to the rejection below, as does a
                // proxy signature mismatch.
                if (arraySignature is not null && returnType is not null && !parameters.Any(parameter => parameter is null))
                {
                    Type proxyMethodType = typeof(InteropNativeArrayStorage<>);
                    // DeclaredOnly with Instance and Public limits the lookup to the instance
                    // proxy declared on the storage type itself.
                    MethodInfo proxyDefinition = proxyMethodType.GetMethod(store
                        ? "ReinterpretStoreProxy"
                        : "ReinterpretLoadProxy",
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    IMethodDescriptor proxyImport = imports.Module.DefaultImporter.ImportMethod(proxyDefinition);
                    // The proxy is instantiated with the wrapper type, not the original type
                    // argument, so values cross as their proxy form.
                    IMethodDescriptor proxyMethod = new MemberReference(arraySignature.ToTypeDefOrRef(),
                        proxyImport.Name, proxyImport.Signature).MakeGenericInstanceMethod(proxyType);
                    if (MatchesSubstitutedCallSignature(proxyMethod, returnType, parameters))
                    {
                        translated = body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(proxyMethod));
                        return true;
                    }
                }
            }

            return RejectNativeArrayValue(out translated);
        }

        private bool RejectNativeArrayValue(out CilInstruction translated)
        {
            translated = FailInstruction("native-array-value-contract",
                "This array value operation has no exact native value-proxy and byte-storage contract.");
            return true;
        }

        /// <summary>
        /// Handles Reinterpret&lt;U&gt; on NativeArray`1 or its ReadOnly view from
        /// UnityEngine.CoreModule when exactly one of owner and result is a managed array.
        /// </summary>
        private bool TryTranslateNativeArrayView(CilOpCode code, IMethodDescriptor method,
            out CilInstruction translated)
        {
            translated = null;
            if (method.Name != "Reinterpret" || method is not MethodSpecification { Signature.TypeArguments.Count: 1 } instantiation ||
                method.Signature is null)
            {
                return false;
            }

            TypeSignature owner = method.DeclaringType?.ToTypeSignature();
            if (owner is not GenericInstanceTypeSignature array || array.GenericType.FullName is not (
                    "Unity.Collections.NativeArray`1" or "Unity.Collections.NativeArray`1+ReadOnly") ||
                InteropRestoredTypeSupport.GetAssemblyName(owner) != "UnityEngine.CoreModule")
            {
                return false;
            }

            GenericContext substitution = GenericContext.FromMethod(method);
            TypeSignature returnType = method.Signature.ReturnType.InstantiateGenericTypes(substitution);
            bool ownerArray = InteropNativeArrayLowering.TryGetElement(
                context, owner, out _, out bool ownerBad);
            bool returnArray = InteropNativeArrayLowering.TryGetElement(
                context, returnType, out _, out bool returnBad);
            // Both sides managed or both native means no mixed reinterpretation is needed, so the
            // call is left to other code.
            if (ownerArray == returnArray)
            {
                return false;
            }

            // The result must be a one-argument generic whose argument equals U. For example,
            // NativeArray<int>.Reinterpret<float> must return NativeArray<float>.
            bool read = returnType is GenericInstanceTypeSignature
            {
                TypeArguments.Count: 1,
            } result && SignatureComparer.Default.Equals(result.TypeArguments[0],
                instantiation.Signature.TypeArguments[0]);
            // The flag reported for the managed side selects the ReadOnly storage type and is
            // passed as readOnly when checking the native side. With it set, Reinterpret may take
            // no parameter; otherwise it may take at most one int.
            bool badArray = ownerArray ? ownerBad : returnBad;
            MethodDefinition definition = method.Resolve();
            MethodSignature signature = method.Signature;
            if (code.Code != CilCode.Call || definition is not {
                    IsPublic: true,
                    IsStatic: false,
                    IsAbstract: false,
                    IsPInvokeImpl: false,
                    HasMethodBody: true,
                    ImplAttributes: MethodImplAttributes.IL,
                }
                || !signature.HasThis
                || !InteropDelegateContracts.HasStandardConvention(signature)
                || signature.GenericParameterCount != 1 || definition.GenericParameters.Count != 1 ||
                 signature.ParameterTypes.Count > (badArray ? 0 : 1) ||
                 signature.ParameterTypes.Any(parameter => parameter is not CorLibTypeSignature
                     { ElementType: ElementType.I4 }) || !read ||
                !TryResolveNativeArrayView(ownerArray ? returnType : owner, badArray,
                    out TypeSignature proxyType, out TypeSignature elementType, out bool valueProxy))
            {
                return RejectNativeArrayView(out translated);
            }
            GenericInstanceTypeSignature resolvedArray = resolver.Resolve(ownerArray ? owner : returnType)
                as GenericInstanceTypeSignature;
            TypeSignature resolvedReturn = resolver.Resolve(returnType);
            if (resolvedArray is null || resolvedReturn is null)
            {
                return RejectNativeArrayView(out translated);
            }
            List<TypeSignature> operands = signature.ParameterTypes
                .Select(parameter => resolver.Resolve(parameter)).ToList();
            // When the owner is the native side, the storage method is static and receives the
            // native view as an explicit first argument of proxyType.
            if (!ownerArray)
            {
                operands.Insert(0, proxyType);
            }
            if (operands.Any(parameter => parameter is null))
            {
                return RejectNativeArrayView(out translated);
            }

            Type owningType = badArray ? typeof(InteropNativeArrayStorage<>.ReadOnly)
                : typeof(InteropNativeArrayStorage<>);
            // Value-proxy elements use the Proxy variants. ToNative runs from a managed owner to a
            // native result, and FromNative runs the other way.
            string key = valueProxy ? ownerArray ? "ReinterpretProxyToNative" : "ReinterpretProxyFromNative"
                : ownerArray ? "ReinterpretToNative" : "ReinterpretFromNative";
            IMethodDescriptor selected = null;
            foreach (MethodInfo definitionCandidate in owningType.GetMethods(BindingFlags.Public |
                         BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(
                         candidate => candidate.Name == key && candidate.GetGenericArguments().Length == 2))
            {
                // A managed owner needs an instance candidate and a native owner needs a static
                // one, so the other kind is skipped.
                if (definitionCandidate.IsStatic == ownerArray)
                {
                    continue;
                }
                IMethodDescriptor import = imports.Module.DefaultImporter.ImportMethod(definitionCandidate);
                IMethodDescriptor candidateMethod = new MemberReference(
                    resolvedArray.ToTypeDefOrRef(), import.Name, import.Signature)
                    .MakeGenericInstanceMethod(elementType, proxyType);
                if (!MatchesSubstitutedCallSignature(candidateMethod, resolvedReturn, operands))
                {
                    continue;
                }
                // A second candidate matching the substituted signature makes the choice
                // ambiguous, so the call fails instead of binding arbitrarily.
                if (selected is not null)
                {
                    return RejectNativeArrayView(out translated);
                }
                selected = candidateMethod;
            }

            if (selected is null)
            {
                return RejectNativeArrayView(out translated);
            }

            translated = body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(selected));
            return true;
        }

        /// <summary>
        /// Checks the native side of a reinterpretation. It must be a value-type NativeArray`1 or
        /// its ReadOnly view from CoreModule with array layout, no identity rejection and a native
        /// value wrapper, which is returned in array.
        /// </summary>
        private bool TryResolveNativeArrayView(TypeSignature source, bool readOnly,
            out TypeSignature array, out TypeSignature element, out bool valueProxy)
        {
            array = null;
            element = null;
            valueProxy = false;

            if (source is not GenericInstanceTypeSignature { IsValueType: true, TypeArguments.Count: 1 } instance ||
                instance.GenericType.FullName != (readOnly
                    ? "Unity.Collections.NativeArray`1+ReadOnly" : "Unity.Collections.NativeArray`1") ||
                InteropRestoredTypeSupport.GetAssemblyName(source) != "UnityEngine.CoreModule" ||
                !InteropNativeArrayLowering.HasArrayLayout(instance.GenericType.Resolve(), readOnly) ||
                InteropRestorationPlan.For(context).GetNativeIdentityRejection(source) is not null ||
                !TryGetNativeValueWrapper(source, out array))
            {
                return false;
            }

            element = resolver.Resolve(instance.TypeArguments[0]);
            // An element type with its own wrapper is accepted only when resolution yields exactly
            // that wrapper, and that match sets valueProxy.
            if (TryGetNativeValueWrapper(instance.TypeArguments[0], out TypeSignature wrapper))
            {
                valueProxy = SignatureComparer.Default.Equals(element, wrapper);
                return valueProxy;
            }

            // An element without a wrapper must resolve and satisfy the struct and new()
            // constraints.
            return element is not null && SatisfiesSpecialConstraints(element,
                GenericParameterAttributes.NotNullableValueTypeConstraint |
                GenericParameterAttributes.DefaultConstructorConstraint);
        }

        /// <summary>
        /// Used for every mismatch after a call is identified as a mixed reinterpretation, so it
        /// always reports the call as handled.
        /// </summary>
        private bool RejectNativeArrayView(out CilInstruction translated)
        {
            translated = FailInstruction("native-array-view-contract",
                "This mixed array reinterpretation has no exact native element, descriptor or CLR value contract.");
            return true;
        }
    }
}
