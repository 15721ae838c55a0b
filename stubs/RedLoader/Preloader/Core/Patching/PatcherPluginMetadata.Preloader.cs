// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.PatcherPluginMetadata): a patcher type found in an assembly.
using RedLoader.Bootstrap;

namespace RedLoader.Preloader.Core.Patching;

public partial class PatcherPluginMetadata : ICacheable
{
    public string TypeName { get; set; } = "";

    public void Save(BinaryWriter bw) => bw.Write(TypeName);

    public void Load(BinaryReader br) => TypeName = br.ReadString();
}
