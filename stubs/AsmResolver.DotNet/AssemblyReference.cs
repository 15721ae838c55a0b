// Stand-in for AsmResolver.DotNet (AssemblyReference): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class AssemblyReference : AssemblyDescriptor, IImportable, IOwnedCollectionElement<ModuleDefinition>
{
    public AssemblyReference(Utf8String? name, Version version) : base(new MetadataToken(TableIndex.AssemblyRef, 0), name, version)
    {
    }

    public AssemblyReference(Utf8String? name, Version version, bool publicKey, byte[]? publicKeyOrToken)
        : this(name, version)
    {
        HasPublicKey = publicKey;
        PublicKeyOrToken = publicKeyOrToken;
    }

    public AssemblyReference(AssemblyDescriptor descriptor) : this(descriptor.Name, descriptor.Version)
    {
        Culture = descriptor.Culture;
        Attributes = descriptor.Attributes & ~AssemblyAttributes.PublicKey;
        PublicKeyOrToken = descriptor.GetPublicKeyToken();
    }

    public ModuleDefinition? Module { get; private set; }

    ModuleDefinition? IOwnedCollectionElement<ModuleDefinition>.Owner { get => Module; set => Module = value; }

    public override ModuleDefinition? ContextModule => Module;

    public byte[]? PublicKeyOrToken { get; set; }

    public override byte[]? GetPublicKeyToken() => HasPublicKey && PublicKeyOrToken is { Length: > 0 }
        ? AssemblyDefinition.ComputePublicKeyToken(PublicKeyOrToken)
        : PublicKeyOrToken;

    public override AssemblyDefinition? Resolve() => Module?.MetadataResolver.AssemblyResolver.Resolve(this);

    public bool IsImportedInModule(ModuleDefinition module) => Module == module;

    public AssemblyReference ImportWith(ReferenceImporter importer) => importer.ImportScope(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);
}
