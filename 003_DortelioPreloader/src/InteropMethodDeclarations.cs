using AsmResolver.DotNet;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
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
        var definition = new ParameterDefinition((ushort)(method.Signature!.ParameterTypes.Count + 1), name, attributes);
        method.Signature.ParameterTypes.Add(type);
        method.ParameterDefinitions.Add(definition);
        method.Parameters.PullUpdatesFromMethodSignature();
        return method.Parameters.Single(parameter => parameter.Definition == definition);
    }

    /// <summary>A single-dimension array parameter marked with ParamArrayAttribute.</summary>
    internal static bool IsParamsArray(Parameter parameter) =>
        parameter.ParameterType is SzArrayTypeSignature
        && parameter.Definition?.CustomAttributes.Any(attribute =>
            attribute.Constructor?.DeclaringType?.FullName == typeof(ParamArrayAttribute).FullName) == true;
}
