// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.PatcherPluginMetadata): only the members Dortelio calls.
using BepInEx.Bootstrap;

namespace BepInEx.Preloader.Core.Patching;

/// <summary>A patcher type found in an assembly, as kept in the type cache.</summary>
public partial class PatcherPluginMetadata : ICacheable
{
    public string TypeName { get; set; } = "";

    public void Save(BinaryWriter bw) => bw.Write(TypeName);

    public void Load(BinaryReader br) => TypeName = br.ReadString();
}
