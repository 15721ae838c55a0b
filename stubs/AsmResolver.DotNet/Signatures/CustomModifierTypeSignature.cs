// Stand-in for AsmResolver.DotNet (Signatures.CustomModifierTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A type with a modreq or modopt.</summary>
public partial class CustomModifierTypeSignature : TypeSpecificationSignature
{
    public CustomModifierTypeSignature(ITypeDefOrRef modifierType, bool isRequired, TypeSignature baseType) : base(baseType)
    {
        ModifierType = modifierType;
        IsRequired = isRequired;
    }

    public ITypeDefOrRef ModifierType { get; set; }

    public bool IsRequired { get; set; }

    public override ElementType ElementType => IsRequired ? ElementType.CModReqD : ElementType.CModOpt;

    public override bool IsValueType => BaseType.IsValueType;

    protected override string Suffix => $" {(IsRequired ? "modreq" : "modopt")}({ModifierType.FullName})";

    public override TypeSignature StripModifiers() => BaseType.StripModifiers();

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new CustomModifierTypeSignature(ModifierType, IsRequired, BaseType.InstantiateGenericTypes(context));

    public override bool IsImportedInModule(ModuleDefinition module) =>
        ModifierType.IsImportedInModule(module) && BaseType.IsImportedInModule(module);
}
