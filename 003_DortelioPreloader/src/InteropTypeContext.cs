using AsmResolver.DotNet;

namespace Dortelio.Preloader;

/// <summary>
/// One generated interop type and the original type it wraps (null for types restored from the
/// Unity assemblies), with its member contexts and the members later passes restore into it.
/// </summary>
internal sealed class InteropTypeContext
{
    private readonly List<InteropMethodContext> methods = new();
    private readonly List<InteropFieldContext> fields = new();
    private readonly Dictionary<MethodDefinition, InteropMethodContext> methodsByOriginal = new();
    private readonly Dictionary<MethodDefinition, MethodDefinition> restoredManagedMethods = new();
    private readonly Dictionary<MethodDefinition, MethodDefinition> restoredBodies = new();
    private readonly Dictionary<MethodDefinition, (MethodDefinition Constructor, MethodDefinition? Initializer)> restoredReferenceConstructors = new();
    private readonly Dictionary<MethodDefinition, MethodDefinition> restoredValueConstructors = new();
    private readonly Dictionary<MethodDefinition, InteropInternalCallContext> restoredInternalCalls = new();

    internal InteropTypeContext(InteropAssemblyContext assemblyContext, TypeDefinition? originalType, TypeDefinition newType)
    {
        AssemblyContext = assemblyContext;
        OriginalType = originalType;
        NewType = newType;
        SelfSubstitutedRef = newType;
    }

    internal enum TypeSpecifics
    {
        NotComputed,
        Computing,
        ReferenceType,
        BlittableStruct,
        NonBlittableStruct,
        Unsupported,
    }

    internal InteropAssemblyContext AssemblyContext { get; }

    internal TypeDefinition? OriginalType { get; }

    internal TypeDefinition NewType { get; }

    /// <summary>
    /// The new type as seen from inside itself: the type for a plain type, its instance over its
    /// own generic parameters for a generic one.
    /// </summary>
    internal ITypeDefOrRef SelfSubstitutedRef { get; set; }

    internal IFieldDescriptor? ClassPointerFieldRef { get; set; }

    internal TypeSpecifics ComputedTypeSpecifics { get; set; }

    internal IEnumerable<InteropMethodContext> Methods => methods;

    internal IEnumerable<InteropFieldContext> Fields => fields;

    internal Dictionary<(MethodDefinition, string), MethodDefinition?>? ScopedReferenceMethods { get; set; }

    internal void AddMethod(InteropMethodContext method)
    {
        methods.Add(method);
        if (method.OriginalMethod is not null)
            methodsByOriginal[method.OriginalMethod] = method;
    }

    internal void AddField(InteropFieldContext field) => fields.Add(field);

    internal InteropMethodContext? TryGetMethodByOldMethod(MethodDefinition method) =>
        methodsByOriginal.TryGetValue(method, out var context) ? context : null;

    /// <summary>
    /// Matches a method of the unstripped Unity type to the generated one by name and parameter
    /// type names, since the two come from different assemblies.
    /// </summary>
    internal InteropMethodContext? TryGetMethodByUnityAssemblyMethod(MethodDefinition method) =>
        methods.FirstOrDefault(candidate => candidate.OriginalMethod is { } original
            && original.Name == method.Name
            && original.Parameters.Count == method.Parameters.Count
            && original.Parameters.Zip(method.Parameters).All(pair =>
                pair.First.ParameterType.FullName == pair.Second.ParameterType.FullName));

    internal InteropFieldContext? TryGetFieldByUnityAssemblyField(FieldDefinition field) =>
        fields.FirstOrDefault(candidate => candidate.OriginalField.Name == field.Name);

    internal void AddRestoredManagedMethod(MethodDefinition source, MethodDefinition target) =>
        restoredManagedMethods[source] = target;

    internal MethodDefinition? TryGetRestoredManagedMethod(MethodDefinition source) =>
        restoredManagedMethods.GetValueOrDefault(source);

    internal void AddRestoredBody(MethodDefinition source, MethodDefinition target) => restoredBodies[source] = target;

    internal MethodDefinition? TryGetRestoredBody(MethodDefinition source) => restoredBodies.GetValueOrDefault(source);

    internal void AddRestoredReferenceConstructor(MethodDefinition source, MethodDefinition constructor, MethodDefinition? initializer = null) =>
        restoredReferenceConstructors[source] = (constructor, initializer);

    internal MethodDefinition? TryGetRestoredReferenceConstructor(MethodDefinition source) =>
        restoredReferenceConstructors.TryGetValue(source, out var restored) ? restored.Constructor : null;

    internal MethodDefinition? TryGetRestoredReferenceInitializer(MethodDefinition source) =>
        restoredReferenceConstructors.TryGetValue(source, out var restored) ? restored.Initializer : null;

    internal void AddRestoredValueConstructor(MethodDefinition source, MethodDefinition factory) =>
        restoredValueConstructors[source] = factory;

    internal MethodDefinition? TryGetRestoredValueConstructor(MethodDefinition source) =>
        restoredValueConstructors.GetValueOrDefault(source);

    internal void AddRestoredInternalCall(MethodDefinition original, MethodDefinition target, FieldDefinition delegateField,
        TypeDefinition delegateType, HashSet<int>? nativeValueReferences) =>
        restoredInternalCalls[original] = new(original, target, delegateField, delegateType, this, nativeValueReferences);

    internal InteropInternalCallContext? TryGetRestoredInternalCall(MethodDefinition original) =>
        restoredInternalCalls.GetValueOrDefault(original);
}
