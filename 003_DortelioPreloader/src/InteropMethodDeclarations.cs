using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// Builds parameter lists of generated methods, keeping the signature and the parameter
/// definitions in step.
/// </summary>
internal static class InteropMethodDeclarations
{
    /// <summary>
    /// Appends one parameter to the method's signature with a matching definition (sequence
    /// numbers start at 1) and returns it.
    /// </summary>
    internal static Parameter AddParameter(
        MethodDefinition method,
        TypeSignature type,
        string? name,
        ParameterAttributes attributes = 0)
    {
        // The sequence number is taken before the type is added, so with two existing parameters
        // the new one gets 3. Sequence 0 is the return value.
        var definition = new ParameterDefinition((ushort)(method.Signature!.ParameterTypes.Count + 1), name, attributes);
        method.Signature.ParameterTypes.Add(type);
        method.ParameterDefinitions.Add(definition);
        // The parameter list is rebuilt from the signature. This must follow both adds, and Single
        // throws unless exactly one parameter holds the new definition.
        method.Parameters.PullUpdatesFromMethodSignature();
        return method.Parameters.Single(parameter => parameter.Definition == definition);
    }

    /// <summary>A single-dimension array parameter marked with ParamArrayAttribute.</summary>
    internal static bool IsParamsArray(Parameter parameter) =>
        parameter.ParameterType is SzArrayTypeSignature
        && parameter.Definition?.CustomAttributes.Any(attribute =>
            attribute.Constructor?.DeclaringType?.FullName == typeof(ParamArrayAttribute).FullName) == true;

    /// <summary>
    /// A restored method whose source ends in a params array that became an Il2Cpp array wrapper
    /// gets an overload taking the CLR params array; it converts the array through the wrapper's
    /// implicit operator and calls the restored method. Null when no overload is needed or its
    /// signature is already taken.
    /// </summary>
    internal static MethodDefinition? CreateParamsOverload(MethodDefinition original, MethodDefinition method,
        InteropRuntimeReferences imports, Func<TypeSignature, TypeSignature?> resolve)
    {
        // The original and restored methods must agree on staticness and parameter count.
        // Constructors and abstract methods never get an overload.
        if (original.Parameters.Count == 0 || original.IsStatic != method.IsStatic || method.IsAbstract || method.IsConstructor
            || method.Parameters.Count != original.Parameters.Count || !IsParamsArray(original.Parameters[^1]))
            return null;
        var wrapper = method.Parameters[^1].ParameterType;
        var element = resolve(((SzArrayTypeSignature)original.Parameters[^1].ParameterType).BaseType);
        var isString = SignatureComparer.Default.Equals(wrapper, imports.Il2CppStringArray);
        // A wrapper that is already a CLR array needs no conversion. Only the string array and the
        // one-argument struct and reference array wrappers are accepted.
        if (element is null || wrapper is SzArrayTypeSignature
            || !isString && (wrapper is not GenericInstanceTypeSignature { TypeArguments.Count: 1 } instance
                || !SignatureComparer.Default.Equals(instance.GenericType, imports.Il2CppStructArray.ToTypeDefOrRef())
                    && !SignatureComparer.Default.Equals(instance.GenericType, imports.Il2CppReferenceArray.ToTypeDefOrRef())))
            return null;
        // Only the last parameter changes, so (int, Il2CppStructArray<float>) becomes (int,
        // float[]).
        var parameters = method.Signature!.ParameterTypes.Take(method.Parameters.Count - 1).Append(element.MakeSzArrayType()).ToArray();
        var signature = method.IsStatic
            ? MethodSignature.CreateStatic(method.Signature.ReturnType, method.Signature.GenericParameterCount, parameters)
            : MethodSignature.CreateInstance(method.Signature.ReturnType, method.Signature.GenericParameterCount, parameters);
        // An existing method with this name and signature would make the overload a duplicate
        // member.
        if (method.DeclaringType?.Methods.Any(candidate => candidate.Name == method.Name
                && SignatureComparer.Default.Equals(candidate.Signature, signature)) == true)
            return null;
        // These flags are cleared so the overload is a plain non-virtual method with a body, even
        // when the target is virtual or final.
        var overload = new MethodDefinition(method.Name, method.Attributes
                & ~(MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.NewSlot | MethodAttributes.Final),
            method.IsStatic ? MethodSignature.CreateStatic(method.Signature.ReturnType, method.Signature.GenericParameterCount)
                : MethodSignature.CreateInstance(method.Signature.ReturnType, method.Signature.GenericParameterCount))
        {
            CilMethodBody = new CilMethodBody()
        };
        foreach (var parameter in method.Parameters.Take(method.Parameters.Count - 1))
            AddParameter(overload, parameter.ParameterType, parameter.Name, parameter.Definition?.Attributes ?? 0);
        var last = AddParameter(overload, element.MakeSzArrayType(), method.Parameters[^1].Name, 0);
        var paramArray = (ICustomAttributeType)imports.Module.DefaultImporter.ImportMethod(typeof(ParamArrayAttribute).GetConstructor(Type.EmptyTypes)!);
        last.Definition!.CustomAttributes.Add(new CustomAttribute(paramArray));
        IMethodDescriptor target = method;
        // A generic target is called through its own method type parameters, !!0 to !!n, which the
        // overload declares under the same names.
        if (method.GenericParameters.Count != 0)
        {
            foreach (var generic in method.GenericParameters)
                overload.GenericParameters.Add(new GenericParameter(generic.Name, generic.Attributes));
            target = method.MakeGenericInstanceMethod(method.GenericParameters
                .Select((_, index) => (TypeSignature)new GenericParameterSignature(GenericParameterType.Method, index)).ToArray());
        }
        // op_Implicit(T[]) of the wrapper, declared on its open form for the generic wrappers.
        var open = new GenericParameterSignature(GenericParameterType.Type, 0);
        // The string wrapper's operator is referenced with concrete types. On a generic wrapper,
        // the member reference carries the declared signature !0[] to Wrapper<!0>, not the
        // instantiated one.
        var convert = isString
            ? new MemberReference(wrapper.ToTypeDefOrRef(), "op_Implicit", MethodSignature.CreateStatic(wrapper, element.MakeSzArrayType()))
            : new MemberReference(wrapper.ToTypeDefOrRef(), "op_Implicit", MethodSignature.CreateStatic(
                new GenericInstanceTypeSignature(((GenericInstanceTypeSignature)wrapper).GenericType, false, open), open.MakeSzArrayType()));
        var instructions = overload.CilMethodBody.Instructions;
        // For an instance method the target's this is pushed before any argument.
        if (!method.IsStatic)
            instructions.Add(CilOpCodes.Ldarg_0);
        // The CLR array is loaded last, so the conversion call replaces it on the stack with the
        // wrapper the target expects.
        foreach (var parameter in overload.Parameters)
            instructions.Add(CilOpCodes.Ldarg, parameter);
        instructions.Add(CilOpCodes.Call, convert);
        instructions.Add(CilOpCodes.Call, target);
        instructions.Add(CilOpCodes.Ret);
        return overload;
    }
}
