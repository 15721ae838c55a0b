/*
 * Recognizes the SharedStatic`1 storage type from UnityEngine.CoreModule and redirects its members
 * to NativeSharedMemory. TryDescribeFactoryCall checks a call to GetOrCreate and reports the
 * storage instance type and the method's type arguments. TryFillBody rewrites the bodies of
 * get_Data and GetOrCreate on the generated type. Both use IsFactoryDefinition and HasStorageField
 * to require the resolved definition to have one exact shape. On any mismatch they return false,
 * leaving outputs null and bodies unchanged.
 */
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal static class InteropSharedStaticSupport
{
    /// <summary>
    /// The "/" marks SharedStatic`1 as nested inside BurstLike, the form FullName uses for nested
    /// types.
    /// </summary>
    private const string StorageName = "Unity.Collections.LowLevel.Unsafe.BurstLike/SharedStatic`1";

    /// <summary>
    /// Accepts only a static, standard-convention generic instance of GetOrCreate with one or two
    /// type arguments and a single int parameter, declared on a one-argument SharedStatic instance.
    /// For example, SharedStatic&lt;float&gt;.GetOrCreate&lt;A&gt;(int) yields storage
    /// SharedStatic&lt;float&gt; and contexts [A].
    /// </summary>
    internal static bool TryDescribeFactoryCall(
        IMethodDescriptor method,
        out GenericInstanceTypeSignature? storage,
        out TypeSignature[]? contexts)
    {
        storage = null;
        contexts = null;
        if (method is not MethodSpecification specification ||
            method.Name != "GetOrCreate" ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            method.Signature!.HasThis)
        {
            return false;
        }

        var arity = method.Signature!.GenericParameterCount;
        if (arity != 1 && arity != 2)
        {
            return false;
        }

        if (specification.Signature!.TypeArguments.Count != method.Signature.GenericParameterCount ||
            method.Signature.ParameterTypes.Count != 1 ||
            method.Signature.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.I4 })
        {
            return false;
        }

        if (method.DeclaringType?.ToTypeSignature() is not GenericInstanceTypeSignature instanceType ||
            instanceType.GenericType.FullName != StorageName ||
            instanceType.TypeArguments.Count != 1 ||
            InteropRestoredTypeSupport.GetAssemblyName(instanceType) != "UnityEngine.CoreModule")
        {
            return false;
        }

        // Resolve returns null when the defining assembly cannot be loaded, which rejects the call
        // as well.
        var definition = specification.Method?.Resolve();
        if (definition is null ||
            !IsFactoryDefinition(definition) ||
            !HasStorageField(definition.DeclaringType!) ||
            !SignatureComparer.Default.Equals(
                method.Signature.ReturnType.InstantiateGenericTypes(
                    GenericContext.FromType(instanceType)),
                instanceType))
        {
            return false;
        }

        storage = instanceType;
        contexts = specification.Signature.TypeArguments.ToArray();
        return true;
    }

    /// <summary>
    /// Requires the exact factory shape: a static method in UnityEngine.CoreModule with one or two
    /// unconstrained, non-variant type parameters and one int32 parameter. It must return
    /// SharedStatic&lt;!0&gt;, where !0 is the type's own first generic parameter.
    /// </summary>
    private static bool IsFactoryDefinition(MethodDefinition method) =>
        method.DeclaringModule!.Assembly!.Name == "UnityEngine.CoreModule" &&
        method.DeclaringType!.FullName == StorageName &&
        method.Name == "GetOrCreate" &&
        method.IsStatic &&
        !method.Signature!.HasThis &&
        InteropDelegateContracts.HasStandardConvention(method.Signature) &&
        method.Signature.GenericParameterCount is 1 or 2 &&
        method.GenericParameters.Count == method.Signature.GenericParameterCount &&
        method.GenericParameters.All(
            parameter =>
                parameter.Attributes == GenericParameterAttributes.NonVariant &&
                parameter.Constraints.Count == 0) &&
        method.Signature.ParameterTypes.Count == 1 &&
        method.Signature.ParameterTypes[0] is CorLibTypeSignature
        {
            ElementType: ElementType.I4,
        } &&
        method.Signature.ReturnType is GenericInstanceTypeSignature
        {
            GenericType.FullName: StorageName,
            TypeArguments.Count: 1,
        } returned &&
        returned.TypeArguments[0] is GenericParameterSignature
        {
            ParameterType: GenericParameterType.Type,
            Index: 0,
        };

    /// <summary>
    /// Static fields are ignored; the type must have exactly one instance field, named _buffer and
    /// typed void*.
    /// </summary>
    private static bool HasStorageField(TypeDefinition type)
    {
        var fields = type.Fields.Where(field => !field.IsStatic).ToArray();
        if (fields.Length != 1 || fields[0].Name != "_buffer")
        {
            return false;
        }

        return fields[0].Signature!.FieldType is PointerTypeSignature
        {
            BaseType: CorLibTypeSignature { ElementType: ElementType.Void },
        };
    }

    /// <summary>
    /// Works only on storage-type members whose generated type is a reference type with one generic
    /// parameter. It handles two shapes: an instance get_Data returning ref !0 with no arguments,
    /// or a factory whose target is static with the same arity and returns the self-substituted
    /// type.
    /// </summary>
    internal static bool TryFillBody(
        MethodDefinition original,
        MethodDefinition target,
        InteropTypeContext type,
        InteropRuntimeReferences imports)
    {
        if (original.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule" ||
            original.DeclaringType!.FullName != StorageName ||
            type.OriginalType is null ||
            type.NewType.IsValueType ||
            type.NewType.GenericParameters.Count != 1 ||
            !InteropDelegateContracts.HasStandardConvention(original.Signature) ||
            !InteropDelegateContracts.HasStandardConvention(target.Signature) ||
            !HasStorageField(original.DeclaringType))
        {
            return false;
        }

        var access =
            original.Name == "get_Data" &&
            !original.IsStatic &&
            original.Signature!.HasThis &&
            target.Signature!.HasThis &&
            original.Signature.GenericParameterCount == 0 &&
            target.Signature.GenericParameterCount == 0 &&
            original.Signature.ParameterTypes.Count == 0 &&
            target.Signature.ParameterTypes.Count == 0 &&
            original.Signature.ReturnType is ByReferenceTypeSignature
            {
                BaseType: GenericParameterSignature
                {
                    ParameterType: GenericParameterType.Type,
                    Index: 0,
                },
            } &&
            target.Signature.ReturnType is ByReferenceTypeSignature
            {
                BaseType: GenericParameterSignature
                {
                    ParameterType: GenericParameterType.Type,
                    Index: 0,
                },
            };

        var arity = original.Signature!.GenericParameterCount;
        var factory =
            IsFactoryDefinition(original) &&
            !target.Signature!.HasThis &&
            target.Signature.GenericParameterCount == arity &&
            target.GenericParameters.Count == arity &&
            target.Signature.ParameterTypes.Count == 1 &&
            target.Signature.ParameterTypes[0] is CorLibTypeSignature { ElementType: ElementType.I4 } &&
            SignatureComparer.Default.Equals(
                target.Signature.ReturnType,
                type.SelfSubstitutedRef!.ToTypeSignature());
        if (!access && !factory)
        {
            return false;
        }

        var body = target.CilMethodBody!;
        // Instructions, locals and exception handlers are all cleared, so nothing left over can
        // refer to the removed code.
        body.Instructions.Clear();
        body.LocalVariables.Clear();
        body.ExceptionHandlers.Clear();
        var instructions = body.Instructions;
        var importer = imports.Module.DefaultImporter;
        // Both generated calls are instantiated with the generated type over its own parameter and
        // with that parameter itself as !0.
        var valueType = type.SelfSubstitutedRef!.ToTypeSignature();
        var parameter = new GenericParameterSignature(
            imports.Module,
            GenericParameterType.Type,
            0);
        if (access)
        {
            // For get_Data, this is passed to GetSharedStaticValue, and its result becomes the
            // method's return value.
            instructions.Add(CilOpCodes.Ldarg_0);
            var method = (IMethodDefOrRef)importer.ImportMethod(
                typeof(NativeSharedMemory).GetMethod(
                    nameof(NativeSharedMemory.GetSharedStaticValue))!);
            instructions.Add(CilOpCodes.Call, method.MakeGenericInstanceMethod(valueType, parameter));
        }
        else
        {
            var getHash = (IMethodDefOrRef)importer.ImportMethod(
                typeof(NativeSharedMemory).GetMethod(
                    nameof(NativeSharedMemory.GetNativeContextHash))!);
            // Pushes one context hash per method type parameter, taken from !!0 and !!1 in order.
            for (var index = 0; index < arity; index++)
            {
                var context = new GenericParameterSignature(
                    imports.Module,
                    GenericParameterType.Method,
                    index);
                instructions.Add(CilOpCodes.Call, getHash.MakeGenericInstanceMethod(context));
            }
            // With a single type parameter, 0L stands in for the second hash, so
            // CreateSharedStatic always receives two hashes followed by the int argument.
            if (arity == 1)
            {
                instructions.Add(CilOpCodes.Ldc_I8, 0L);
            }
            instructions.Add(CilOpCodes.Ldarg_0);
            var create = (IMethodDefOrRef)importer.ImportMethod(
                typeof(NativeSharedMemory).GetMethod(
                    nameof(NativeSharedMemory.CreateSharedStatic))!);
            instructions.Add(CilOpCodes.Call, create.MakeGenericInstanceMethod(valueType, parameter));
        }
        instructions.Add(CilOpCodes.Ret);
        return true;
    }
}
