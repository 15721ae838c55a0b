// Stand-in for AsmResolver.DotNet (Signatures.TypeDefOrRefSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A class or value type named by a TypeDef or TypeRef.</summary>
public partial class TypeDefOrRefSignature : TypeSignature
{
    public TypeDefOrRefSignature(ITypeDefOrRef type) : this(type, type.IsValueType)
    {
    }

    public TypeDefOrRefSignature(ITypeDefOrRef type, bool isValueType)
    {
        Type = type;
        IsValueType = isValueType;
    }

    public ITypeDefOrRef Type { get; set; }

    public override ElementType ElementType => IsValueType ? ElementType.ValueType : ElementType.Class;

    public override string? Name => Type.Name;

    public override string? Namespace => Type.Namespace;

    public override string FullName => Type.FullName;

    public override IResolutionScope? Scope => Type.Scope;

    public override bool IsValueType { get; }

    public override ModuleDefinition? ContextModule => Type.ContextModule;

    public override ITypeDefOrRef GetUnderlyingTypeDefOrRef() => Type;

    public override ITypeDefOrRef ToTypeDefOrRef() => Type;

    public override TypeSignature InstantiateGenericTypes(GenericContext context) => this;

    public override bool IsImportedInModule(ModuleDefinition module) => Type.IsImportedInModule(module);
}
