// Stand-in for AsmResolver.DotNet (AssemblyDescriptor): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>What an assembly definition and an assembly reference share: the identity.</summary>
public abstract partial class AssemblyDescriptor : MetadataMember, IHasCustomAttribute, IFullNameProvider, IResolutionScope
{
    private readonly List<CustomAttribute> _customAttributes = new();

    protected AssemblyDescriptor(MetadataToken token, Utf8String? name, Version version) : base(token)
    {
        Name = name;
        Version = version;
    }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public Version Version { get; set; }

    public AssemblyAttributes Attributes { get; set; }

    public Utf8String? Culture { get; set; }

    public bool HasPublicKey
    {
        get => (Attributes & AssemblyAttributes.PublicKey) != 0;
        set => Attributes = value ? Attributes | AssemblyAttributes.PublicKey : Attributes & ~AssemblyAttributes.PublicKey;
    }

    public bool IsCorLib => KnownCorLibs.IsCorLibName(Name);

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public virtual string FullName
    {
        get
        {
            var culture = Utf8String.IsNullOrEmpty(Culture) ? "neutral" : Culture!.Value;
            var token = GetPublicKeyToken();
            var tokenText = token is { Length: > 0 } ? Convert.ToHexString(token).ToLowerInvariant() : "null";
            return $"{Name}, Version={Version}, Culture={culture}, PublicKeyToken={tokenText}";
        }
    }

    public abstract ModuleDefinition? ContextModule { get; }

    public abstract byte[]? GetPublicKeyToken();

    public abstract AssemblyDefinition? Resolve();

    AssemblyDescriptor? IResolutionScope.GetAssembly() => this;

    public AssemblyReference ToAssemblyReference() => new(this);

    public override string ToString() => FullName;
}
