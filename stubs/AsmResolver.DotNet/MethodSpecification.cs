// Stand-in for AsmResolver.DotNet (MethodSpecification): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A generic method with its type arguments.</summary>
public partial class MethodSpecification : MetadataMember, IMethodDescriptor, IHasCustomAttribute
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public MethodSpecification(IMethodDefOrRef? method, GenericInstanceMethodSignature? signature)
        : base(new MetadataToken(TableIndex.MethodSpec, 0))
    {
        Method = method;
        Signature = signature;
    }

    public IMethodDefOrRef? Method { get; set; }

    /// <summary>The type arguments.</summary>
    public GenericInstanceMethodSignature? Signature { get; set; }

    MethodSignature? IMethodDescriptor.Signature => Method?.Signature;

    public string? Name => Method?.Name;

    public ITypeDescriptor? DeclaringType => Method?.DeclaringType;

    public ModuleDefinition? ContextModule => Method?.ContextModule;

    public ModuleDefinition? Module => ContextModule;

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public string FullName => TypeNameBuilder.GetMethodFullName(Name, DeclaringType, Method?.Signature,
        Signature?.TypeArguments.Select(argument => argument.FullName).ToArray() ?? Array.Empty<string>());

    public override string ToString() => FullName;

    public MethodDefinition? Resolve() => Method?.Resolve();

    IMemberDefinition? IMemberDescriptor.Resolve() => Resolve();

    public bool IsImportedInModule(ModuleDefinition module) =>
        (Method?.IsImportedInModule(module) ?? false) && (Signature?.TypeArguments.All(argument => argument.IsImportedInModule(module)) ?? true);

    public MethodSpecification ImportWith(ReferenceImporter importer) => (MethodSpecification)importer.ImportMethod(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);
}
