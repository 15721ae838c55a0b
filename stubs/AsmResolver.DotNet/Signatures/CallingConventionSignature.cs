// Stand-in for AsmResolver.DotNet (Signatures.CallingConventionSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public abstract partial class CallingConventionSignature : ExtendableBlobSignature, IImportable
{
    protected CallingConventionSignature(CallingConventionAttributes attributes) => Attributes = attributes;

    public CallingConventionAttributes Attributes { get; set; }

    public CallingConventionAttributes CallingConvention
    {
        get => Attributes & CallingConventionAttributes.CallingConventionMask;
        set => Attributes = (Attributes & ~CallingConventionAttributes.CallingConventionMask) | value;
    }

    public bool HasThis
    {
        get => (Attributes & CallingConventionAttributes.HasThis) != 0;
        set => Attributes = value ? Attributes | CallingConventionAttributes.HasThis : Attributes & ~CallingConventionAttributes.HasThis;
    }

    public bool ExplicitThis
    {
        get => (Attributes & CallingConventionAttributes.ExplicitThis) != 0;
        set => Attributes = value ? Attributes | CallingConventionAttributes.ExplicitThis : Attributes & ~CallingConventionAttributes.ExplicitThis;
    }

    public bool IsGeneric
    {
        get => (Attributes & CallingConventionAttributes.Generic) != 0;
        set => Attributes = value ? Attributes | CallingConventionAttributes.Generic : Attributes & ~CallingConventionAttributes.Generic;
    }

    public abstract bool IsImportedInModule(ModuleDefinition module);

    public abstract IImportable ImportWith(ReferenceImporter importer);
}
