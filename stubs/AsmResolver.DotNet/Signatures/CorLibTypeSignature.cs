// Stand-in for AsmResolver.DotNet (Signatures.CorLibTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A primitive or corlib type written by its element type (void, int, string, object...).</summary>
public partial class CorLibTypeSignature : TypeSignature
{
    internal CorLibTypeSignature(IResolutionScope? scope, ElementType elementType, Utf8String name)
    {
        ElementType = elementType;
        Name = name;
        Type = scope is ModuleDefinition module
            ? module.TopLevelTypes.FirstOrDefault(type => type.Namespace == "System" && type.Name == name)
                ?? (ITypeDefOrRef)new TypeReference(module, module, "System", name)
            : new TypeReference(scope?.ContextModule, scope, "System", name) { IsValueType = IsValueTypeElement(elementType) };
    }

    public ITypeDefOrRef Type { get; }

    public override ElementType ElementType { get; }

    public override string Name { get; }

    public override string Namespace => "System";

    public override IResolutionScope? Scope => Type.Scope;

    public override bool IsValueType => IsValueTypeElement(ElementType);

    public override ModuleDefinition? ContextModule => Type.ContextModule;

    public override ITypeDefOrRef GetUnderlyingTypeDefOrRef() => Type;

    public override ITypeDefOrRef ToTypeDefOrRef() => Type;

    public override TypeSignature InstantiateGenericTypes(GenericContext context) => this;

    public override bool IsImportedInModule(ModuleDefinition module) => Type.IsImportedInModule(module);

    internal static bool IsValueTypeElement(ElementType type) =>
        type is not (ElementType.String or ElementType.Object or ElementType.Class);
}
