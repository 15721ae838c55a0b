// Stand-in for AsmResolver.DotNet (AssemblyDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using System.Security.Cryptography;
using AsmResolver.Collections;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>An assembly: its identity and its modules. Reading and writing go through Mono.Cecil.</summary>
public partial class AssemblyDefinition : AssemblyDescriptor, IDisposable
{
    public AssemblyDefinition(Utf8String? name, Version version) : base(new MetadataToken(TableIndex.Assembly, 1), name, version)
    {
        Modules = new OwnedCollection<AssemblyDefinition, ModuleDefinition>(this);
    }

    public IList<ModuleDefinition> Modules { get; }

    public ModuleDefinition? ManifestModule => Modules.Count > 0 ? Modules[0] : null;

    public override ModuleDefinition? ContextModule => ManifestModule;

    public byte[]? PublicKey { get; set; }

    public AssemblyHashAlgorithm HashAlgorithm { get; set; } = AssemblyHashAlgorithm.Sha1;

    public override byte[]? GetPublicKeyToken() => PublicKey is { Length: > 0 } ? ComputePublicKeyToken(PublicKey) : null;

    internal static byte[] ComputePublicKeyToken(byte[] publicKey)
    {
        var hash = SHA1.HashData(publicKey);
        var token = new byte[8];
        for (var i = 0; i < 8; i++) token[i] = hash[hash.Length - 1 - i];
        return token;
    }

    public override AssemblyDefinition Resolve() => this;

    public static AssemblyDefinition FromFile(string filePath) => CecilModuleReader.ReadAssembly(filePath, null);

    public static AssemblyDefinition FromBytes(byte[] buffer) => CecilModuleReader.ReadAssembly(null, buffer);

    public static AssemblyDefinition FromStream(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return FromBytes(copy.ToArray());
    }

    /// <summary>Writes the manifest module (the one module Cecil writes) to a file.</summary>
    public void Write(string filePath) => RequireManifest().Write(filePath);

    public void Write(Stream stream) => RequireManifest().Write(stream);

    private ModuleDefinition RequireManifest() =>
        ManifestModule ?? throw new InvalidOperationException("The assembly has no manifest module.");

    public void Dispose()
    {
    }
}
